namespace SelvaRen
{
	/// <summary>
	/// Error codes used by error handling functions.
	/// </summary>
	public class ErrorCodes
	{

		/// <summary>
		/// Win32 ERROR_SUCCESS. Registry APIs return it directly, so it is compared against their
		/// return values.
		/// </summary>
		public const int NotAnError = 0;

		// Windows error codes taken from WinError.h

		// Windows standard error codes.
		public const int FileNotFound = 2;
		/// <summary>
		/// The constants from here on are Win32 system error codes and are compared directly
		/// against GetLastWin32Error values.
		/// </summary>
		public const int AccessDenied = 5;
		public const int InvalidHandle = 6;
		public const int CannotWrite = 29;
		public const int CannotRead = 30;
		public const int DeviceNotFunctioning = 31;
		public const int FileInUse = 32;
		public const int InvalidPassword = 86;
		public const int InvalidParameter = 87;
		public const int CallNotImplemented = 120;
		public const int InsufficientBuffer = 122;
		public const int ModuleNotFound = 126;
		public const int ProcedureNotFound = 127;
		public const int Busy = 170;
		public const int AlreadyExists = 183;
		public const int BadExeFormat = 193;
		public const int NoData = 232;
		public const int PipeConnected = 535;
		public const int PipeListening = 536;
		public const int IOPending = 997;
		public const int NoAccess = 998;
		public const int PossibleDeadlock = 1131;
		public const int NoAssociatedApp = 1155;
		public const int CancelledByUser = 1223;
		public const int UnknownRevision = 1305;
		public const int NoneMapped = 1332;
		public const int InvalidHWnd = 1400;
		/// <summary>
		/// An HRESULT stored as a signed int, so it is negative.
		/// </summary>
		public const int ChangedThreadMode = -2147417850;

		// The following are the MIVITIX error codes (FAC_BITONAL)
		// unknown image type
		public const int UnknownImageType = unchecked((int)0x02000001);
		// unrecognised file format
		public const int UnrecognisedFileFormat = unchecked((int)0x02000002);
		// Unable to locate an IFD in TIFF file
		public const int IfdNotFound = unchecked((int)0x02000003);
		// Bad file data
		public const int BadFileData = unchecked((int)0x02000004);
		// Unsupported image type
		public const int UnsupportedImageType = unchecked((int)0x02000005);
		// Bad image data
		public const int BadImageData = unchecked((int)0x02000006);
		// No image open
		public const int NoImage = unchecked((int)0x02000007);
		// Some error in a common dialog
		public const int CommonDialog = unchecked((int)0x02000008);
		// "Something smelly has happened, your guess is as good as mine"
		public const int UnexpectedError = unchecked((int)0x02000009);
		// SendMessage error.
		public const int SendMessage = unchecked((int)0x0200000a);
		// Unable to get bookmark data.
		public const int BookmarkData = unchecked((int)0x0200000b);
		// Unknown bookmark type.
		public const int BookmarkType = unchecked((int)0x0200000c);
		// Image layer count error. This is only caused by a bug in the code (ie: an invalid layer number was
		// specified by some code).
		public const int LayerCount = unchecked((int)0x0200000d);
		// Printer page size failure - something odd happened while attempting to set the printer page size.
		public const int PrintPageSize = unchecked((int)0x0200000e);
		// No scale unit was found in the image - not strictly an error but may require action by the programmer.
		public const int ScaleUnitNotFoundTrapezeError = unchecked((int)0x0200000f);
		// Images did not match by type or load parameters.
		public const int ImageMismatch = unchecked((int)0x02000010);
		// No image is open.
		public const int NoDocumentOpen = unchecked((int)0x02000011);
		// Number out of the range of rational (using unsigned short) was sent to setrational.
		public const int RationalRange = unchecked((int)0x02000012);
		// The image opened is not the correct type.
		public const int InvalidImageType = unchecked((int)0x02000013);
		// The image cannot provide its physical resolution.
		public const int NoPhysicalResolution = unchecked((int)0x02000014);
		// No default printer could be determined.
		public const int NoDefaultPrinter = unchecked((int)0x02000015);
		// There is no physical scale defined for the image.
		public const int NoPhysicalScale = unchecked((int)0x02000016);
		// Attempt to set an impossible image resolution.
		public const int InvalidResolution = unchecked((int)0x02000017);
		// Attempt to set an impossible image scale.
		public const int InvalidScale = unchecked((int)0x02000018);
		//	The image cannot be saved at this time.
		public const int CallDisabled = unchecked((int)0x02000019);
		//	The bookmark cannot be added to the parent chosen.
		public const int InvalidBookmarkParent = unchecked((int)0x0200001A);
		//	Attempt to save the image an inappropriate image type.
		public const int FileType = unchecked((int)0x0200001B);
		//	Printed by a printer with an old version of the driver, which was faulty.
		public const int OldPrinterDriver = unchecked((int)0x0200001C);
		//	The requested image type cannot be printed with this version of Trapeze.
		public const int UnlicensedImageType = unchecked((int)0x0200001D);
		//	This kind of metafile is not supported by Trapeze.
		public const int UnsupportedMetaFilePict = unchecked((int)0x0200001E);
		//	Generic http error.
		public const int HttpError = unchecked((int)0x0200001F);
		//	Invalid URL.
		public const int InvalidUrl = unchecked((int)0x02000020);
		//	ODMA error.
		public const int OdmaError = unchecked((int)0x02000021);
		//	Generic TWAIN driver error.
		public const int TwainError = unchecked((int)0x02000022);
		//	Error from the ms61.dll, usually associated with CALS group 4.
		public const int ms61Error = unchecked((int)0x02000023);
		//	Generic thunk error, usually lets us know that the 32 bit code did something wrong, generic solution is a reboot...
		public const int ThunkError = unchecked((int)0x02000024);
		//	Format of the annotation data is not correct.
		public const int BadAnnotationData = unchecked((int)0x02000025);
		// invalid annotation type.
		public const int AnnotationType = unchecked((int)0x02000026);
		// Ottp generic error.
		public const int OttpError = unchecked((int)0x02000027);
		// Trapeze cannot provide this service.
		public const int UnlicensedOperation = unchecked((int)0x02000028);
		// Trapeze cannot create an image of this type, though it can handle them.
		public const int UnlicensedFileType = unchecked((int)0x02000029);
		// The encryption libraries could not be contacted to check or generate the codes.
		public const int EncryptionUnavailable = unchecked((int)0x0200002A);
		// The typereader threw a spanner in the works.
		public const int TypeReaderError = unchecked((int)0x0200002B);
		// The thumbnail is too large for this purpose.
		public const int ThumbnailTooLarge = unchecked((int)0x0200002C);
		// The image is too large to be saved in this format, or the function requested.
		public const int ImageTooLarge = unchecked((int)0x0200002D);
		// The server returned an error to some http method command that signifies the client method request was not
		// the correct method for the service requested - almost certainly a bug in mivitixHttp or any code called by oclhttp
		public const int HttpMethodNotAllowed = unchecked((int)0x0200002E);
		// The format of the ocr text is invalid
		public const int BadOcrText = unchecked((int)0x0200002F);
		// The format of the ocr text is invalid
		public const int OcrTextType = unchecked((int)0x02000030);
		// Errors from the feature recognition library.
		public const int OcrDrsError = unchecked((int)0x02000031);
		// Attempted to use OLE when Trapeze was initialized with bOleInit false.
		public const int OleNotInitialized = unchecked((int)0x02000032);
		// Safe mode is active.
		public const int SafeMode = unchecked((int)0x02000033);
	} // ErrorCodes class.

} // SelvaRen namespace.
