/*
 * Describes an ellipse redaction that has not been created yet. The base constructor records the
 * source, the user and a new redaction ID as properties, while EllipseRedactionInfo holds the
 * sequential-layout block made of a size header, flags and the region.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvaRen {
    public class RR_EllipseRedactionAnnotation : RR_Annotation {
        internal EllipseRedactionInfo annotationInfo;
        private const int EllipseRedactionAnnotationType = 3;

        public RR_EllipseRedactionAnnotation(WinRect region, string redactionSource)
         : base(redactionSource, string.Empty) {
            annotationInfo = new EllipseRedactionInfo(region);
            // Stored as the Version property through the format "#########0", whose final 0 forces
            // at least one digit, so 0 becomes "0" and 42 becomes "42".
            Version = 0;
        }

        internal int TypeCode { get { return EllipseRedactionAnnotationType; } }

        private int Version { set { SetProperty(Properties.Version, value.ToString("#########0")); } }

        public override string ToString() {
            return string.Format("Ellipse redaction at {0}, source {1}", annotationInfo.rectangle, Source);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct EllipseRedactionInfo {
        private short size;
        private EllipseRedactionFlags flags;
        internal readonly WinRect rectangle;

        internal EllipseRedactionInfo(WinRect rectangle)
        {
            this = new EllipseRedactionInfo();
            size = (short)Marshal.SizeOf(this);
            flags = 0;
            this.rectangle = rectangle;
        }
    }
}
