/*
 * Defines numeric codes with explicit values for burn-in options, annotation preferences,
 * rotation, resize handles, annotation kinds, image append options and colour depths.
 */
using System;

namespace SelvaRen
{
    /// <summary>
    /// The flag values are powers of two and combine with |: InPlace | RedactionsOnly is 6, and
    /// None (0) means no option is set.
    /// </summary>
    [Flags]
    public enum AnnotationBurnInFlags
    {
        None = 0,
        IncreaseColours = 1,
        InPlace = 2,
        RedactionsOnly = 4,
        IncludeHidden = 8,
    }

    public enum AnnotationPreferenceTypes : short
    {
        Arrow = 89,
        FilledRectangle = 90,
        Highlighter = 91,
        HollowRectangle = 92,
        Line = 93,
        Rectangle = 97,
        Stamp = 99,
        StickyNote = 100,
        StraightLine = 101,
        Text = 102,
        Ellipse = 115,
        FilledEllipse = 116,
        HollowEllipse = 117,
        EllipseRedaction = 118,
        RectangleRedaction = 82,
        LineMeasurement = 168,
    }

    /// <summary>
    /// Each value equals its rotation in degrees; for example, HalfTurn is 180.
    /// </summary>
    public enum AnnotationRotation : short
    {
        None = 0,
        Right = 90,
        HalfTurn = 180,
        Left = 270,
    }

    /// <summary>
    /// Handle codes 1 to 8 run clockwise around the edge, starting at LeftTop. CentreMiddle is 9,
    /// and Rect is 0.
    /// </summary>
    internal enum AnnotationSizeLocation
    {
        Rect = 0,
        LeftTop = 1,
        LeftMiddle = 8,
        LeftBottom = 7,
        CentreTop = 2,
        CentreMiddle = 9,
        CentreBottom = 6,
        RightTop = 3,
        RightMiddle = 4,
        RightBottom = 5,
    }

    public enum AnnotationTypes : byte
    {
        Ellipse = 0,
        ExemptionCodeLine = 1,
        ExemptionCode = 2,
        Line = 3,
        Picture = 4,
        PolylineScribble = 5,
        RectangleText = 6,
        LineMeasurement = 7,
        RecessionPlane = 8,
        PageDelete = 9,
        HorizontalConeOfVision = 10,
        Overlay = 11,
        Point = 12,
        PolylineMeasurement = 13,
        Unknown = 127,
    }

    /// <summary>
    /// A flags type stored in a ushort, so HasOCRText | DestroyDIB is 3.
    /// </summary>
    [Flags]
    internal enum AppendDibFlags : ushort
    {
        None = 0,
        HasOCRText = 1,
        DestroyDIB = 2,
        DestroyOcrText = 4,
    }

    public enum ColourType : byte
    {
        BlackAndWhite = 0,
        Palette2 = 1,
        Grey16 = 2,
        Palette16 = 3,
        Grey256 = 4,
        Palette256 = 5,
        RGB24 = 6,
        Ycbcr24 = 7,
        Other = 8,
        Auto24BitColourPdfToTiff = 8,
        BW2x2DitherPDFToTIFF = 254,
        Auto256GreyPDFToTIFF = 255,
    }

    public enum CompressionColorLevel
    {
        Unknown = 0,
        BlackWhite = 1,
        Color16 = 2,
        Color256 = 3,
        ColorRGB = 4,
        Gray16 = 5,
        Gray256 = 6,
    }
}
