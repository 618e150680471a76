using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SelvaRen
{
	/// <summary>
	/// Specifies which part of the SelvaRen user interface.
	/// </summary>
	public enum Pane : byte
	{
		/// <summary>
		/// Bookmark pane.
		/// </summary>
		Bookmark,

		/// <summary>
		/// Image pane.
		/// </summary>
		Image,

		/// <summary>
		/// Thumbnail pane.
		/// </summary>
		Thumbnail,

		/// <summary>
		/// Whole SelvaRen client window.
		/// </summary>
		Trapeze
	}

	/// <summary>
	/// Specifies a unit of measurement.
	/// </summary>
	public enum Units : short
	{
		/// <summary>
		/// Centimetres.
		/// </summary>
		Centimetre,

		/// <summary>
		/// Inches.
		/// </summary>
		Inch,

		/// <summary>
		/// Dots per inch: resolutions are expressed per inch.
		/// </summary>
		DotsPerInch = Inch,

		/// <summary>
		/// Kilometres.
		/// </summary>
		Kilometre,

		/// <summary>
		/// Metres.
		/// </summary>
		Metre,

		/// <summary>
		/// Miles.
		/// </summary>
		Mile,

		/// <summary>
		/// Millimetres.
		/// </summary>
		Millimetre,

		/// <summary>
		/// No unit of measurement.
		/// </summary>
		None,

		/// <summary>
		/// Unchanged.
		/// </summary>
		Original,

		/// <summary>
		/// Yards.
		/// </summary>
		Yard,

		/// <summary>
		/// Feet.
		/// </summary>
		Foot,

		/// <summary>
		/// Chains.
		/// </summary>
		Chain,

		/// <summary>
		/// Rods.
		/// </summary>
		Rod,

		/// <summary>
		/// Furlongs.
		/// </summary>
		Furlong,

		/// <summary>
		/// Links.
		/// </summary>
		Link,

		/// <summary>
		/// Micrometres.
		/// </summary>
		Micrometre,

		/// <summary>
		/// Decimetres.
		/// </summary>
		Decimetre,

		/// <summary>
		/// Dekameters.
		/// </summary>
		Dekametre,

		/// <summary>
		/// Points (1/72 of an Inch).</summary>
		Point
	}

	/// <summary>
	/// Specifies a unit of measurement for lengths on a page.
	/// </summary>
	public enum MeasurementUnits : byte
	{
		/// <summary>
		/// Centimetres.
		/// </summary>
		Cm,

		/// <summary>
		/// Inches.
		/// </summary>
		Inch
	}

	/// <summary>
	/// Specifies the units of the resolution fields in the PageInfo, ImageInfo, and Image structures.
	/// </summary>
	public enum ResolutionUnits : byte
	{			
		/// <summary>
		/// Thousandths of an inch (UK).
		/// </summary>
		ThousandthsOfInch = 4,

		/// <summary>
		/// Hundredths of a millimetre (European).
		/// </summary>
		HundredthsOfMm = 8
	}

	/// <summary>
	/// Specifies what action to perform to show the context menu for an exemption code.
	/// </summary>
	public enum ExemptionCodeActions: byte
	{
		/// <summary>
		///	Show the AddExemptionCode menu.
		/// </summary>
		ShowAddMenu,
		
		/// <summary>
		/// Use the last attached exemption code.
		/// </summary>
		FromSettings,
		
		/// <summary>
		///	Show the SelectExemptionCodeDialog dialog.
		/// </summary>
		ShowDialog,

        /// <summary>
        /// Use the last attached or recalled exemption code only.
        /// </summary>
        MostRecent,

        /// <summary>
        /// There are no exemption codes available.
        /// </summary>
        NoExemptionCodes
	}

	/// <summary>
	/// Specifies the type of compression used for a named dataset in PDF document.
	/// </summary>
	public enum CompressionMethod : byte
	{
		/// <summary>
		/// Members have no explicit values, so each one's number is its position: None is 0 and
		/// Jpeg2000 is 12. PDFPageDataInfo holds this type in a sequential-layout field, so
		/// inserting or reordering members changes what every stored value means. New methods
		/// belong after Jpeg2000.
		/// </summary>
		None,
		PackBits,
		G4,
		/// <summary>
		/// Unknown is 3, in the middle of the list rather than at the end. Appending new members
		/// after Jpeg2000 leaves it at 3.
		/// </summary>
		Unknown,
		G3,
		LZW,
		Jpeg6,
		Jpeg7,
		Ccitt1DW,
		Thunderscan,
		Ccitt1D,
		Jbig2,
		Jpeg2000
	}
	
	/// <summary>
	/// Access rights.
	/// </summary>
	[Flags]
	public enum GenericRights : uint
	{
		/// <summary>
		/// Share read rights.
		/// </summary>
		ShareRead	= 4,

		/// <summary>
		/// Read rights.
		/// </summary>
		Read		= 2147483648,

		/// <summary>
		/// Write rights.
		/// </summary>
		Write		= 1073741824,

		/// <summary>
		/// Read/Write rights.
		/// </summary>
		ReadWrite	= 3221225472,

		/// <summary>
		/// Execute rights.
		/// </summary>
		Execute		= 536870912,

		/// <summary>
		/// All (read/write/execute) rights.
		/// </summary>
		All			= 268435456,

	}

	/// <summary>
	/// Specifies the style of a picture annotation.
	/// </summary>
	internal enum PictureAnnotationStyle : short
	{
		/// <summary>
		/// Each value is a single bit from 1 to 32, so styles combine with |. For example,
		/// Transparent | Fit is 3. The next free bit is 64.
		/// </summary>
		Transparent	= 1,
		Fit			= 2,
		Negative	= 4,
		Blob		= 8,			
		ExemptionCodes	= 16,			
		CreationTime	= 32,
	}

	/// <summary>
	/// Specifies the style of the border of a RetangleAnnotation.
	/// </summary>
	public enum RectangleAnnotationBorderStyle: short
	{
		/// <summary>
		/// No border
		/// </summary>
		None,
		/// <summary>
		/// Straight line border
		/// </summary>
		Line,
		/// <summary>
		/// Border looks like a sticky note.
		/// </summary>
		StickyNote,
		/// <summary>
		/// Border looks like it has been raised from the surface of the image.
		/// </summary>
		Raised,
		/// <summary>
		/// Border looks like it has been cast onto the surface of the image.
		/// </summary>
		Shadow,
		/// <summary>
		/// Border looks like it has been recessed into to the surface of the image.
		/// </summary>
		Sunken
	}

	/// <summary>
	/// Specifies the font style of the text in a RetangleAnnotation.
	/// </summary>
	public enum RectangleAnnotationFontStyle: byte
	{
		/// <summary>
		/// Normal
		/// </summary>
		Normal		= 0x00,
		/// <summary>
		/// Bold
		/// </summary>
		Bold		= 0x01,
		/// <summary>
		/// Italic
		/// </summary>
		Italic		= 0x02,
		/// <summary>
		/// Strikeout
		/// </summary>
		Strikeout	= 0x04,
		/// <summary>
		/// Underline
		/// </summary>
		Underline	= 0x08,
		/// <summary>
		/// Hidden but visible in the thumbnail window.
		/// </summary>
		Hidden		= 0x10,
		/// <summary>
		/// Center the text in the rectangle in both the X and Y direction.
		/// </summary>
		Center		= 0x20,
		/// <summary>
		/// Center the text in the rectangle in vertfical direction.
		/// </summary>
		VCenter		= 0x40,
		/// <summary>
		/// Right justify the text in the rectangle.
		/// </summary>
		Right		= 0x80
	}

	[Flags()]
	internal enum RectangleRedactionFlags: int
	{
		/// <summary>
		/// These values differ from the like-named PictureAnnotationStyle members (Blob 8,
		/// ExemptionCodes 16, CreationTime 32), so a value of one type cannot be cast to the other
		/// and keep its meaning.
		/// </summary>
		Blob		= 0x00000001,
		ExemptionCodes	= 0x00000002,
		CreationTime = 0x00000004
	}

	/// <summary>
	/// Flags of an ellipse redaction; none are defined, so it is always 0.
	/// </summary>
	[Flags()]
	internal enum EllipseRedactionFlags: int
	{
	}


	/// <summary>
	/// Flags to control scanning of one or more pages
	/// </summary>
	[Flags()]
	internal enum ScanPagesFlags : int
	{
		/// <summary>
		/// doNotScan
		/// </summary>
        DoNotScan = 0x00000001,

		/// <summary>
		/// noScanDialog
		/// </summary>
		NoScanDialog = 0x00000002,

		/// <summary>
		/// Taken with the two members above, the bits 0x1 through 0x10000 are all in use with no
		/// gaps. The declaration order is not numeric: NoTwain (0x100) and UseCallbackScanning
		/// (0x200) appear further down. Check every value before adding a member; the next free bit
		/// is 0x00020000.
		/// </summary>
		NoFirstPageQuery = 0x00000004,
		NoContinueDialog = 0x00000008,
		ForceJobSeparation = 0x00000010,
		NoDuplex = 0x00000020,
		NoFunctionSheets = 0x00000040,
		NoMS61 = 0x00000080,
		NoCancel = 0x00000400,
		JobSeparationDefaultsToSoftware = 0x00000800,
		NoBarcodes = 0x00001000,
		NoTwain = 0x00000100,
		NoWIA = 0x00002000,
		UseCallbackScanning = 0x00000200,
		CanAdjustResolution = 0x00004000,
		NoProgressDialogForMS61 = 0x00008000,
		ReturnCancelError = 0x00010000,
	}

	/// <summary>
	/// Flags returned by ScannedPageCallback via DS_PageFlags.
	/// </summary>
	internal enum ScannedPageFlags: int
	{
		/// <summary>
		/// These are single bits, so a page can carry several at once. For example, 0x5 is
		/// IsJobSeparator together with DelegateDetectsBarcodes. Test each bit with &amp; rather
		/// than with ==.
		/// </summary>
		IsJobSeparator = 0x00000001,
		DelegateDetectsJobSeparators = 0x00000002,
		DelegateDetectsBarcodes = 0x00000004,
		AdjustResolutionOfPreviousPage = 0x00000008
	}

	/// <summary>
	/// Specifies the method to use when saving changes to the current document.
	/// </summary>
	public enum TrimSaveMethods: int
	{
		/// <summary>
		/// Save/SaveAs
		/// </summary>
		Default = 0,
		/// <summary>
		/// Trapeze will display AskWhenSaving dialog.
		/// </summary>
		AskWhenSaving = 101,
		/// <summary>
		/// Create a new record.
		/// </summary>
		NewRecord = 102,
		/// <summary>
		/// Create a new revision of an existing record.
		/// </summary>
		NewRevisionOfExistingRecord = 103,
		/// <summary>
		/// Replace the current revision of the Current
		/// record. The revision replaced is the record for
		/// which the current record is a version. Currently
		/// this option causes /OTNEW/# option to be used.
		/// </summary>
		ReplaceRevisionOfExistingRecord = 104,
		/// <summary>
		/// Attach a rendition to an existing record.
		/// </summary>
		AttachToExistingRecord = 105,
		/// <summary>
		///	Attach a rendition to an existing record. In addition, put
		///	this record (the attached doc) into the same position in
		///	the EDRMS hierarchy has the record it is attached to.
		/// </summary>
		AttachRenditionToExistingRecord = 106,
		/// <summary>
		/// Open the TrimSaveDlg dialog box.
		/// </summary>
		RenditionWithOptions = 107,
		/// <summary>
		/// Create a new revision of the <b>Current</b> record.
		/// </summary>
		NewRevisionOfCurrentRecord = 108,
		/// <summary>
		/// Replace the <b>current revision</b> of the <b>Current</b>
		/// record. The revision replaced is the record for which the <b>current record</b> is a version.
		/// </summary>
		ReplaceRevisionOfCurrentRecord = 109,
		/// <summary>
		/// Attach a new rendtion of the saved document to the Current record.
		/// </summary>
		AttachNewRendtionToCurrentRecord = 110,
	}

	/// <summary>
	/// Version of PDF page that contains imaged data (ie. not just text).
	/// </summary>
	public enum PDFPageQualities: int
	{
		/// <summary>
		/// File timestamp is earlier than version (or doesn't exist).
		/// </summary>
		Valid = 0x00,
		/// <summary>
		/// Dodgy file (ie it doesn't compare in size between old and new versions).
		/// </summary>
		Dodgy = 0x01,
		/// <summary>
		/// File timestamp is later than version.
		/// </summary>
		Broken = 0x02,
	}

	/// <summary>
	/// Specifies the type of document currently loaded/
	/// </summary>
	public enum DocumentTypes : short
	{
		/// <summary>
		/// Don't know.
		/// </summary>
		Unknown = 8,

		/// <summary>
		/// BMP Image
		/// </summary>
		BMP = 0,

		/// <summary>
		/// GIF Image
		/// FoxIt (aka I-Net)
		/// </summary>
		GIF = 1,

		/// <summary>
		/// JPEG Image
		/// </summary>
		JPEG = 2,

		/// <summary>
		/// MIVITIX's TIFF format with annotations.
		/// </summary>
		OTTP = 3,

		/// <summary>
		/// PCX Image
		/// </summary>
		PCX = 4,

		/// <summary>
		/// PNG Image
		/// </summary>
		PNG = 5,

		/// <summary>
		/// TIFF Image
		/// </summary>
		TIFF = 6,

		/// <summary>
		/// Trapeze Object (No Data)
		/// </summary>
		Trapeze = 7,

		/// <summary>
		/// Portable Document Format
		/// </summary>
		PDF = 9,

		/// <summary>
		/// DICOM Medical Imaging Standard
		/// </summary>
		DICOM = 10,

		/// <summary>
		/// Icon
		/// </summary>
		Icon = 11,

		/// <summary>
		/// Cursor
		/// </summary>
		Cursor = 12,

		/// <summary>
		/// CCD Image (Compund Document Format) Bitmap Raster CCITT Group 4 Compressed.
		/// </summary>
		CALS = 13,

		/// <summary>
		/// PBM Image
		/// </summary>
		PNM = 14,

		/// <summary>
		/// AutoDesk Raster Image
		/// </summary>
		RXF = 15,

		/// <summary>
		/// Joint Bi-Level Image Group
		/// </summary>
		JBIG2 = 16,

		/// <summary>
		/// CorelDraw
		/// </summary>
		RRPDF = 17,

		/// <summary>
		/// Drawing Exchange Format
		/// </summary>
		DWG = 18,

		/// <summary>
		/// Drawing Exchange Format
		/// </summary>
		DXF = 19,

		/// <summary>
		/// HD Photo Format
		/// </summary>
		HDP = 20,

		/// <summary>
		/// TGA Image
		/// </summary>
		TGA = 21,

		/// <summary>
		/// MDI Image
		/// </summary>
		MDI = 22,

		/// <summary>
		/// Designer's Web Format
		/// </summary>
		DWF = 23,

		/// <summary>
		/// Fingerprint cards
		/// </summary>
		WSQ = 24,

		/// <summary>
		/// Fax format
		/// </summary>
		IHead = 25,

		/// <summary>
		/// Autodesk MicroStation
		/// </summary>
		DGN = 26,

            /// <summary>
            /// Trapeze Go Viewer Format
            /// </summary>
            TrapezeGo = 27,

		/// <summary>
		/// No document currently open.
		/// </summary>
		NoCurrentDocument = -1
	}

	/// <summary>
	/// Specifies the capabilities of a given document type.
	/// </summary>
	public enum DocumentTypeCapabilities : int
	{
		/// <summary>
		/// Every bit set: what Trapeze returns when it fails to get the capabilities.
		/// </summary>
		AllBits = -1,

		/// <summary>
		/// Can be opened by Trapeze
		/// </summary>
		Open	= 0x00000001,

		/// <summary>
		/// May be scanned and then stored in the workgroup share disk
		/// </summary>
		Annotate = 0x00000002,
			
		/// <summary>
		/// May be viewed by the redaction enables Viewer
		/// </summary>
		Redact	= 0x00000004,
	}

	/// <summary>
	/// The flags mfdConfig.dStyles.
	/// </summary>
	[Flags()]
	internal enum WindowStyle : uint
	{
		// From WinUser.h
		Overlapped	= 0x00000000,
		/// <summary>
		/// 0x80000000 does not fit in an int. This is why the enum's underlying type is uint.
		/// </summary>
		Popup		= 0x80000000,
		Child		= 0x40000000,
		Minimize	= 0x20000000,
		Visible		= 0x10000000,
		Disabled	= 0x08000000,
		ClipSiblings= 0x04000000,
		ClipChildren= 0x02000000,
		Maximize	= 0x01000000,
		/// <summary>
		/// Caption is 0x00C00000, which equals Border (0x00800000) | DialogFrame (0x00400000). A
		/// test such as (style &amp; Caption) != 0 is therefore also true when only one of those
		/// two bits is set. Compare against Caption with == to require both.
		/// </summary>
		Caption		= 0x00C00000,
		Border		= 0x00800000,
		DialogFrame	= 0x00400000,
		VScroll		= 0x00200000,
		HScroll		= 0x00100000,
		SystemMenu	= 0x00080000,
		ThickFrame	= 0x00040000,
		Group		= 0x00020000,
		TabStop		= 0x00010000,

		// SelvaRen Specific styles
		PlugIn		= 0x00000001,
		/// <summary>
		/// The SelvaRen styles use bits 0x1 through 0x800 with no gaps, all below TabStop
		/// (0x10000). This keeps them clear of every Win32 value listed above. The next free
		/// SelvaRen bit is 0x1000.
		/// </summary>
		NewThread	= 0x00000002,
		FillParent	= 0x00000004,
		NoAnnotate	= 0x00000008,
		NoRedact	= 0x00000010,
		NoPageModify = 0x00000020,
		NoToolbarCustomize = 0x00000040,
		OwnTooltips	= 0x00000080,
		Trim		= 0x00000100,
		NoBookmarks		= 0x00000200,
		Unicode		= 0x00000400,
		NoDragDrop		= 0x00000800,
	}

	/// <summary>
	/// An Application driver type.
	/// </summary>
	public enum ScannerDriverTypes
	{
		/// <summary>
		///	MIVITIX ISIS driver.
		/// </summary>
		Isis,

		/// <summary>
		///	TWAIN32 driver.
		/// </summary>
		Twain,

		/// <summary>
		///	Windows Driver.
		/// </summary>
		Wia,

		/// <summary>
		///	MIVITIX MFD link.
		/// </summary>
		MfdLink,

		/// <summary>
		///	Unknown driver
		/// </summary>
		Unknown,
	}

	/// <summary>
	/// Each member is one bit from 0x1 to 0x100, so several members can be selected at once with |.
	/// OldType (0x10) and Type (0x100) are separate bits, and setting one does not set the other.
	/// </summary>
	[Flags()]
	internal enum MenuItemMembers
	{
		State		= 0x00000001,
		ID			= 0x00000002,
		SubMenu		= 0x00000004,
		Checkmarks	= 0x00000008,
		OldType		= 0x00000010,
		Data		= 0x00000020,
		String		= 0x00000040,
		Bitmap		= 0x00000080,
		Type		= 0x00000100,
	}

	[Flags()]
	internal enum MenuItemType
	{
		/// <summary>
		/// String is 0, so (type &amp; String) is always 0. Detect a string item by the absence of
		/// the Bitmap, OwnerDraw and Separator bits instead.
		/// </summary>
		String		= 0x00000000,
		Bitmap		= 0x00000004,
		OwnerDraw	= 0x00000100,
		Separator	= 0x00000800,
	}

	[Flags()]
	internal enum MenuItemState
	{
		/// <summary>
		/// Checked is the single bit 0x8. Test it with &amp;, because other state bits may be set
		/// alongside it.
		/// </summary>
		Checked		= 0x00000008,
	}

	/// <summary>
	/// OCR Output type
	/// </summary>
	public enum OcrFormats: byte
	{
		/// <summary>
		/// Plain text
		/// </summary>
		PlainText,

		/// <summary>
		/// Structured binary
		/// </summary>
		Blob
	}

	/// <summary>
	/// OCR work flag.
	/// </summary>
	[Flags()]
	public enum OcrFlags : ushort
	{
		/// <summary>
		/// No flags.
		/// </summary>
		None = 0,
	}
}
