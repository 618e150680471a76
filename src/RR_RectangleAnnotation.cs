/*
 * Builds a plain rectangle annotation with text, a back colour, a border and font settings.
 * RR_RectangleAnnotation keeps the text in the base class for the Text property and also copies it
 * into RectangleAnnotationInfo, the sequential-layout struct that forms the unmanaged block. The
 * constructor fills that struct with defaults, and SetBorder, SetFont and BackColour overwrite its
 * fields in place. Only some of the struct's fields have accessors.
 */
using System;
using System.Runtime.InteropServices;


namespace SelvaRen {
    public class RR_RectangleAnnotation : RR_Annotation {
        internal RectangleAnnotationInfo annotationInfo;
        private const int RectangleAnnotationType = 0;

        /// <summary>
        /// The text is stored twice, once in the base class for Text and once in the struct for
        /// marshalling, and a later change to one copy does not reach the other.
        /// </summary>
        public RR_RectangleAnnotation(WinRect region, string source, string text)
         : base(source, text)
        {
            annotationInfo = new RectangleAnnotationInfo(region, text);
        }

        /// <summary>
        /// Back colour of the rectangle.
        /// </summary>
        /// <value>
        /// The back colour.
        /// </value>
        public TrapezeColour BackColour {
            // annotationInfo is a field, not a property, so these assignments change the stored
            // struct rather than a copy.
            get { return annotationInfo.BackColour; }
            set { annotationInfo.BackColour = value; }
        }

        /// <summary>
        /// Sets the rectangle's border.
        /// </summary>
        /// <param name="style">Determines if border is visible, and what style it is.</param>
        /// <param name="width">Thickness of the border in image pixels. Zero for no border.</param>
        /// <param name="colour">Border colour.</param>
        public void SetBorder(RectangleAnnotationBorderStyle style, ushort width, TrapezeColour colour) {
            // The enum is cast to short to fit borderStyle. The struct's defaults are no border,
            // width 0 and black.
            annotationInfo.BorderWidth = width;
            annotationInfo.BorderStyle = (short)style;
            annotationInfo.BorderColour = colour;
        }

        /// <summary>
        /// Sets the rectangle's text properties.
        /// </summary>
        /// <param name="name">The font name.</param>
        /// <param name="size">The font size.</param>
        /// <param name="style">The font style.</param>
        /// <param name="colour">The font color.</param>
        public void SetFont(string name, short size, RectangleAnnotationFontStyle style, TrapezeColour colour) {
            // The style enum is cast to byte and replaces the whole fontStyle byte, including the
            // default of 16 set by the constructor. fontCharacterSet stays 0.
            annotationInfo.FontName = name;
            annotationInfo.FontSize = size;
            annotationInfo.FontStyle = (byte)style;
            annotationInfo.FontColour = colour;
        }

        internal int TypeCode { get { return RectangleAnnotationType; } }

        public override string ToString() {
            return string.Format("Rectangle annotation at {0}, source {1}", annotationInfo.Rectangle, Source);
        }
    }


#pragma warning disable 649 // Field is never assigned to
    /// <summary>
    /// Field order and types define the unmanaged layout, so moving, removing or resizing a field
    /// changes every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RectangleAnnotationInfo {
        private short size;
        private short borderStyle;
        private ushort borderWidth;
        private TrapezeColour borderColour;
        private byte fontCharacterSet;
        private byte fontStyle;
        private short fontSize;
        private TrapezeColour fontColour;

        /// <summary>
        /// Both string fields marshal as pointers to null-terminated ANSI copies, and a null value
        /// becomes a null pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        private string fontName;

        private WinRect rectangle;
        private TrapezeColour backColour;

        [MarshalAs(UnmanagedType.LPStr)]
        private string text;

        /// <summary>
        /// Flags are held as bytes rather than bool because bool marshals by default as a four-byte
        /// value.
        /// </summary>
        private byte redaction;

        private int backStyle;
        private TrapezeColour backColour2;
        private AnnotationSizeLocation sizeLocation;
        private int locationBorder;
        private TrapezeColour displayBackColour;
        private byte rotateWithImage;
        private AnnotationRotation rotation;
        private int flags;
        private IntPtr exemptionCodes;
        private IntPtr createTime;
        private int imageWidth;
        private int imageHeight;
        private IntPtr imageResolution;
        /// <summary>
        /// Under the layout's default ANSI character set, char marshals as a single byte.
        /// </summary>
        private char newPageCharacter;

        internal RectangleAnnotationInfo(WinRect rectangle, string text) {
            // Zeroing first lets Marshal.SizeOf(this) run before the other fields are assigned. It
            // also leaves the pointers, the image size and locationBorder at zero.
            this = new RectangleAnnotationInfo();
            size = (short)Marshal.SizeOf(this);
            borderStyle = 0; // No border
            borderWidth = 0;
            borderColour = TrapezeColour.Black;
            fontCharacterSet = 0;
            fontStyle = 16; // Centered
            fontSize = 10;
            fontColour = TrapezeColour.NoColour;
            fontName = null;
            this.rectangle = rectangle;
            backColour = TrapezeColour.Black;
            this.text = text;
            redaction = 0; // No redaction
            backStyle = 0;
            sizeLocation = AnnotationSizeLocation.Rect;
            displayBackColour = TrapezeColour.NoColour;
            rotateWithImage = 1; // Rotate with image
            rotation = AnnotationRotation.None; // No rotation (default)
            flags = 0;
        }

        internal string Text {
            get { return text; }
            set { text = value; }
        }

        internal WinRect Rectangle {
            get { return rectangle; }
            set { rectangle = value; }
        }

        internal short BorderStyle {
            get { return borderStyle; }
            set { borderStyle = value; }
        }

        internal ushort BorderWidth {
            get { return borderWidth; }
            set { borderWidth = value; }
        }

        internal TrapezeColour BorderColour {
            get { return borderColour; }
            set { borderColour = value; }
        }

        internal short FontSize {
            get { return fontSize; }
            set { fontSize = value; }
        }

        internal byte FontStyle {
            get { return fontStyle; }
            set { fontStyle = value; }
        }

        internal TrapezeColour FontColour {
            get { return fontColour; }
            set { fontColour = value; }
        }

        /// <summary>
        /// This property is write-only, like SizeLocation, and nothing here reads either field
        /// back.
        /// </summary>
        internal string FontName { set { fontName = value; } }

        internal TrapezeColour BackColour {
            get { return backColour; }
            set { backColour = value; }
        }

        internal AnnotationSizeLocation SizeLocation { set { sizeLocation = value; } }

        internal int LocationBorder {
            get { return locationBorder; }
            set { locationBorder = value; }
        }

        /// <summary>
        /// Any non-zero byte reads as true, and writes store exactly 1 or 0.
        /// </summary>
        internal bool RotateWithImage {
            get { return rotateWithImage != 0; }
            set { rotateWithImage = value ? (byte)1 : (byte)0; }
        }

        internal AnnotationRotation Rotation {
            get { return rotation; }
            set { rotation = value; }
        }
    }
#pragma warning restore 649
}
