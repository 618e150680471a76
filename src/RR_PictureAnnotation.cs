/*
 * Builds a picture annotation from a region, a source, an image file path and an image index, with
 * optional transparent, fit and negative styles and a rotation. RR_PictureAnnotation passes these
 * values to PictureAnnotationInfo, a sequential-layout struct whose field order forms its
 * unmanaged block, and the base class adds the source, user and redaction ID properties. The
 * public rotation enum maps to a private orientation code in both directions. Disposing the
 * annotation frees the struct's exemptionCodes memory once.
 */
using System;
using System.Runtime.InteropServices;


namespace SelvaRen {
    public class RR_PictureAnnotation : RR_Annotation, IDisposable {
        internal PictureAnnotationInfo annotationInfo;
        private const int PictureAnnotationType = 1;
        private bool disposed = false;

        /// <summary>
        /// Chains with every style set to false, and the six-argument struct constructor reached
        /// from there sets the orientation to Normal, which maps back to AnnotationRotation.None.
        /// </summary>
        public RR_PictureAnnotation(WinRect region, string source, string filePath, int imageNo)
         : this (region, source, filePath, imageNo, false, false, false) {
        }

        public RR_PictureAnnotation(WinRect region, string source, string filePath, int imageNo, bool transparent, bool fit, bool negative)
         : base(source, string.Empty) {
            annotationInfo = new PictureAnnotationInfo(region, filePath, imageNo,
             transparent, fit, negative);
        }

        /// <summary>
        /// Any AnnotationRotation other than None, Right, HalfTurn or Left makes the struct
        /// constructor throw ArgumentOutOfRangeException, so no annotation is built.
        /// </summary>
        public RR_PictureAnnotation(WinRect region, string source, string filePath, int imageNo, bool transparent, bool fit, bool negative, AnnotationRotation rotation)
            : base(source, string.Empty) {
            annotationInfo = new PictureAnnotationInfo(region, filePath, imageNo,
                transparent, fit, negative, rotation);
        }

        internal int TypeCode { get { return PictureAnnotationType; } }

        private int Version { set { SetProperty(Properties.Version, value.ToString("#########0")); } }

        public override string ToString() {
            return string.Format("Picture annotation at {0}, source {1}", annotationInfo.Rectangle, Source);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RR_PictureAnnotation() {
            Dispose(false);
        }

        /// <summary>
        /// Only an explicit Dispose call reaches the struct. From the finalizer, disposing is
        /// false, so only the flag is set. The flag keeps the struct's FreeHGlobal from running a
        /// second time through this object.
        /// </summary>
        private void Dispose(bool disposing) {
            if (disposed) {
                return;
            }

            if (disposing) {
                annotationInfo.Dispose();
            }

            disposed = true;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PictureAnnotationInfo {

        /// <summary>
        /// The short underlying type fixes this field at two bytes in the sequential layout.
        /// </summary>
        private enum PictureAnnotationOrientation : short {
            Normal = 1,
            Rotate180 = 3,
            Rotate90 = 6,
            Rotate270 = 8
        }

        /// <summary>
        /// Field order and types define the unmanaged layout, so reordering or retyping any field
        /// shifts every offset after it.
        /// </summary>
        private short size;
        private PictureAnnotationStyle style;
        private PictureAnnotationOrientation orientation;
        private WinRect rectangle;

        /// <summary>
        /// Marshals as a pointer to a null-terminated ANSI copy of the path.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        private string filePath;

        private int imageNo;

        private IntPtr hBlob;
        private int blobSize;
        private IntPtr exemptionCodes;
        private IntPtr creationTime;

        internal PictureAnnotationInfo(WinRect rectangle, string filePath, int imageNo, bool transparent, bool fit, bool negative, AnnotationRotation rotation) {
            // Zeroing the whole struct first meets the rule that every field must be assigned
            // before this is used, which both Marshal.SizeOf(this) and the instance conversion
            // call below need. It also leaves hBlob, blobSize, exemptionCodes and creationTime at
            // zero.
            this = new PictureAnnotationInfo();
            // Records the marshalled byte size of the struct, not its managed size.
            size = (short)Marshal.SizeOf(this);
            this.rectangle = rectangle;
            this.orientation = ConvertRotationToOrientation(rotation);
            this.filePath = filePath;
            this.imageNo = imageNo;
            // For example, transparent with negative gives Transparent | Negative (0x0005).
            style = 0;
            if (transparent) {
                style |= PictureAnnotationStyle.Transparent;
            }
            if (fit) {
                style |= PictureAnnotationStyle.Fit;
            }
            if (negative) {
                style |= PictureAnnotationStyle.Negative;
            }
        }

        /// <summary>
        /// Builds the style the same way as the constructor above: each true argument ORs its flag
        /// onto zero.
        /// </summary>
        internal PictureAnnotationInfo(WinRect rectangle, string filePath, int imageNo, bool transparent, bool fit, bool negative)
        {
            this = new PictureAnnotationInfo();
            size = (short)Marshal.SizeOf(this);
            this.rectangle = rectangle;
            orientation = PictureAnnotationOrientation.Normal;
            this.filePath = filePath;
            this.imageNo = imageNo;
            style = 0;
            if (transparent) {
                style |= PictureAnnotationStyle.Transparent;
            }
            if (fit) {
                style |= PictureAnnotationStyle.Fit;
            }
            if (negative) {
                style |= PictureAnnotationStyle.Negative;
            }
        }

        public WinRect Rectangle {
            get { return rectangle; }
            set { rectangle = value; }
        }

        /// <summary>
        /// The property round-trips through the two conversions: setting Right stores Rotate90, and
        /// reading it back gives Right.
        /// </summary>
        public AnnotationRotation Rotation {
            get { return ConvertOrientationToRotation(orientation); }
            set { orientation = ConvertRotationToOrientation(value); }
        }

        /// <summary>
        /// A default-initialised struct holds 0 here, which matches no case, so the getter throws.
        /// </summary>
        private AnnotationRotation ConvertOrientationToRotation(PictureAnnotationOrientation orientation) {
            switch (orientation) {
                case PictureAnnotationOrientation.Normal:
                    return AnnotationRotation.None;

                case PictureAnnotationOrientation.Rotate90:
                    return AnnotationRotation.Right;

                case PictureAnnotationOrientation.Rotate180:
                    return AnnotationRotation.HalfTurn;

                case PictureAnnotationOrientation.Rotate270:
                    return AnnotationRotation.Left;

                default:
                    throw new ArgumentOutOfRangeException("Not a valid orientation for picture annotations.");
            }
        }

        private PictureAnnotationOrientation ConvertRotationToOrientation(AnnotationRotation rotation) {
            switch(rotation) {
                case AnnotationRotation.None:
                    return PictureAnnotationOrientation.Normal;

                case AnnotationRotation.Right:
                    return PictureAnnotationOrientation.Rotate90;

                case AnnotationRotation.HalfTurn:
                    return PictureAnnotationOrientation.Rotate180;

                case AnnotationRotation.Left:
                    return PictureAnnotationOrientation.Rotate270;

                default:
                    throw new ArgumentOutOfRangeException("Not a valid annotation rotation.");
            }
        }

        /// <summary>
        /// Frees exemptionCodes only when it is non-zero. The pointer is not reset afterwards, and
        /// both constructors leave it at zero.
        /// </summary>
        public void Dispose() {
            if (exemptionCodes != IntPtr.Zero) {
                Marshal.FreeHGlobal(exemptionCodes);
            }
        }
    }
}
