/*
 * Builds a rectangle redaction that can carry exemption codes. The constructor clones the given
 * TrapezeExemptionCodes. When the caller's count is non-zero, RectangleRedactionInfo copies that
 * clone into unmanaged memory, stores the pointer and sets the ExemptionCodes flag. Disposal
 * releases both the clone and that memory, once per instance through the disposed flag.
 */
using System;
using System.Runtime.InteropServices;


namespace SelvaRen {
    public class RR_RectangleRedactionAnnotation : RR_Annotation, IDisposable {
        internal RectangleRedactionInfo annotationInfo;
        internal TrapezeExemptionCodes tpzExemptionCodes;

        private const int RectangleRedactionAnnotationType = 2;
        private int exemptionCodeCount;

        private bool disposed = false;

        public RR_RectangleRedactionAnnotation(WinRect region, string redactionSource, TrapezeExemptionCodes tpzExemptionCodes, int exemptionCodeCount, string text)
            : base(redactionSource, text)
        {
            // This field itself is later passed by ref to the struct, so the struct marshals this
            // clone and not the caller's collection.
            this.tpzExemptionCodes = tpzExemptionCodes.Clone();
            this.exemptionCodeCount = exemptionCodeCount;

            // The choice follows the caller's count, not the content of the codes. With a count of
            // 0, no memory is allocated and the flag stays clear even if codes were passed.
            if (exemptionCodeCount == 0) {
                annotationInfo = new RectangleRedactionInfo(region);
            }
            else {
                annotationInfo = new RectangleRedactionInfo(region, ref this.tpzExemptionCodes);
            }

            Version = 0;
        }

        public RR_RectangleRedactionAnnotation(WinRect region, string redactionSource, TrapezeExemptionCodes tpzExemptionCodes, int exemptionCodeCount)
            : this(region, redactionSource, tpzExemptionCodes, exemptionCodeCount, string.Empty) {
        }

        internal int TypeCode { get { return RectangleRedactionAnnotationType; } }

        private int Version { set { SetProperty(Properties.Version, value.ToString("#########0")); } }

        /// <summary>
        /// Reads the caller's count as well, so it agrees with the flag set in the constructor.
        /// </summary>
        internal bool HasExemptionCodes { get { return exemptionCodeCount > 0; } }

        public override string ToString() {
            return string.Format("Redaction at {0}, source {1} with {2} exemption code(s)",
             annotationInfo.rectangle, Source, this.exemptionCodeCount);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RR_RectangleRedactionAnnotation() {
            Dispose(false);
        }

        private void Dispose(bool disposing) {
            if (disposed) {
                return;
            }

            // Both hold unmanaged memory only, so the finalizer frees them too.
            this.tpzExemptionCodes.Dispose();
            this.annotationInfo.Dispose();

            disposed = true;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RectangleRedactionInfo : IDisposable {

        private short size;

        internal readonly WinRect rectangle;
        private TrapezeColour displayBackColour;
        private RectangleRedactionFlags flags;
        private IntPtr hBlob;
        private int blobSize;
        private IntPtr pTrapezeExemptionCodes;
        private IntPtr creationTime;

        internal RectangleRedactionInfo(WinRect rectangle) {
            this = new RectangleRedactionInfo();
            size = (short)Marshal.SizeOf(this);
            this.rectangle = rectangle;
            displayBackColour = TrapezeColour.NoColour;
        }

        internal RectangleRedactionInfo(WinRect rectangle, ref TrapezeExemptionCodes tpzExemptionCodes) : this(rectangle) {
            // Allocates the marshalled size of the codes and copies them in. fDeleteOld is false
            // because the block is new and holds nothing to release. Dispose frees the block.
            pTrapezeExemptionCodes = Marshal.AllocHGlobal(Marshal.SizeOf(tpzExemptionCodes));
            Marshal.StructureToPtr(tpzExemptionCodes, pTrapezeExemptionCodes, false);
            flags |= RectangleRedactionFlags.ExemptionCodes;
        }

        public void Dispose() {
            // The pointer stays zero when no codes were given, so freeing a redaction without
            // codes releases nothing.
            if (pTrapezeExemptionCodes != IntPtr.Zero) {
                Marshal.FreeHGlobal(pTrapezeExemptionCodes);
            }
        }
    }
}
