using System;
using System.Text;

namespace SelvaRen {

    /// <summary>
    /// Provides features for opening a PDF document.
    /// </summary>
    public class PDFDocument : IDisposable {
        /// <summary>
        /// This handle is replaced when Compact closes and reopens the file, so it must not be
        /// cached outside this object.
        /// </summary>
        private TrapezePDF trapezePDF;
        private string fileName;
        private bool createdWithTrapeze;
        /// <summary>
        /// This holds the full path, while fileName keeps only the name for display.
        /// </summary>
        private string _filePath;	// for recreating PDF handle, e.g. after compaction
        private GenericRights _access;	// for recreating PDF handle, e.g. after compaction
        private string _password;       // ditto
        /// <summary>
        /// Ensures that "Dispose" behaviour only occurs once for each document.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Trapeze error codes checked by this class.
        /// </summary>
        private const int NoError = ErrorCodes.NotAnError;
        /// <summary>
        /// These values are compared with the library's last error code, so they must match the
        /// library's numbering.
        /// </summary>
        private const int PasswordRequiredError = ErrorCodes.InvalidPassword;
        private const int NotImplementedError = ErrorCodes.CallNotImplemented;
        private const int InvalidFormatClassError = ErrorCodes.UnrecognisedFileFormat;
        private const int PageRenderingFailedError = 33554436;
        private const int LibraryNotInitializedError = 33554437;

        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "OpenTrapezePDF", SetLastError = true)]
        private static extern TrapezePDF OpenTrapezePDF(string fileName, GenericRights access);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "CreateTrapezePDF", SetLastError = true)]
        private static extern TrapezePDF CreateTrapezePDF(string fileName, string srcFileName);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "AppendTrapezePDFPage", SetLastError = true)]
        private static extern bool AppendTrapezePDFPage(TrapezePDF pdf, string fileName, int pageNo);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "InsertTrapezePDFPage", SetLastError = true)]
        private static extern bool InsertTrapezePDFPage(TrapezePDF pdf, int pageNo, ref InsertPageInfo insertPageInfo);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "DeleteTrapezePDFPage", SetLastError = true)]
        private static extern bool DeleteTrapezePDFPage(TrapezePDF pdf, int pageNo);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "CloseTrapezePDF", SetLastError = true)]
        private static extern bool CloseTrapezePDF(TrapezePDF document);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "SaveTrapezePDF", SetLastError = true)]
        private static extern bool SaveTrapezePDF(TrapezePDF document);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "GetTrapezePDFPageCount", SetLastError = true)]
        private static extern int GetTrapezePDFPageCount(TrapezePDF trapezePDF);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "SetTrapezePDFOptions", SetLastError = true)]
        private static extern bool SetTrapezePDFOptions(ref PdfOptionInfo options);
        /// <summary>
        /// These overloads bind to the same native entry point, and only the type passed by ref
        /// differs. The PageOptions flags decide which structure the library writes, so flags and
        /// overload must be chosen together.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "GetTrapezePDFPageData", SetLastError = true)]
        private static extern TrapezeOcrText GetTrapezePDFPageData(TrapezePDF pdfDocument, int pageNum, PageOptions flags, ref OcrTextSize size);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "GetTrapezePDFPageData", SetLastError = true)]
        private static extern IntPtr GetTrapezePDFPageData(TrapezePDF pdfDocument, int pageNum, PageOptions flags, ref PageDataSize size);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "GetTrapezePDFPageData", SetLastError = true)]
        private static extern IntPtr GetTrapezePDFPageData(TrapezePDF pdfDocument, int pageNum, PageOptions flags, ref PDFPageDataResolution pdfPageDataResolution);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "GetTrapezePDFPageData", SetLastError = true)]
        private static extern IntPtr GetTrapezePDFPageData(TrapezePDF pdfDocument, int pageNum, PageOptions flags, ref DibSize size);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "GetTrapezePDFPageData", SetLastError = true)]
        private static extern IntPtr GetTrapezePDFPageData(TrapezePDF pdfDocument, int pageNum, PageOptions flags, ref bool value);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "GetTrapezePDFPageData", SetLastError = true)]
        private static extern IntPtr GetTrapezePDFPageData(TrapezePDF pdfDocument, int pageNum, PageOptions flags, ref AnnotationsInfo info);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "SetTrapezePDFPageData", SetLastError = true)]
        private static extern bool SetTrapezePDFPageData(TrapezePDF pdfDocument, int pageNum, IntPtr hData, int size);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "SetTrapezePDFPageAnnotations", SetLastError = true)]
        private static extern bool SetTrapezePDFPageAnnotations(TrapezePDF pdfDocument, int pageNum, TrapezeAnnotations annotations, int annotationsSize);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "SetTrapezePDFPageAnnotations", SetLastError = true)]
        private static extern bool SetTrapezePDFPageAnnotations(TrapezePDF pdfDocument, int pageNum, IntPtr mustBeNull, int notUsed);
        [System.Runtime.InteropServices.DllImport("Trapeze.dll", EntryPoint = "CompactTrapezePDF", SetLastError = true)]
        private static extern bool CompactTrapezePDF(ref PdfCompactInfo compactInfo);

        /// <summary>
        /// Structure used when inserting a page.
        /// </summary>
        private struct InsertPageInfo
        {
            /// <summary>
            /// Size of this structure.
            /// </summary>
            private short size;
            /// <summary>
            /// Insert page flags.
            /// </summary>
            private InsertPageFlags flags;
            /// <summary>
            /// For now, just use a DIB and a data size.
            /// </summary>
            private IntPtr hData;
            /// <summary>
            /// Size of data referenced by hData in bytes.
            /// </summary>
            private int dataSize;
            /// <summary>
            /// Width of the image loaded into the PDF object, in thousandths of an inch.
            /// </summary>
            private int widthThou;
            /// <summary>
            /// Height of the image loaded into the PDF object, in thousandths of an inch.
            /// </summary>
            private int heightThou;
            /// <summary>
            /// Number of degrees rotation clockwise, so must be 0, 90, 180 or 270.
            /// </summary>
            private short rotation;
            /// <summary>
            /// If flags do contain compressed and data to be loaded has a compression type,
            /// compression should be a member of "ColourType".
            ///  If flags do not contain compressed, always set compression to Raw (0).
            /// </summary>
            private short compression;
            // The next five members are required for loading raw data (JPEG2000, JBIG2, PNG).
            private int imageWidth;
            private int imageHeight;
            private InsertPageColourSpaces colourSpace;
            private byte bitCount;
            private IntPtr colourMap;
            /// <summary>
            /// Constructs a new InsertPageInfo.
            /// </summary>
            /// <param hDib>Handle to the data being inserted.</param>
            /// <param width>The physical width if the data in hDib.</param>
            /// <param height>The physical height if the data in hDib.</param>
            /// <param rotation>The rotation to apply when reading the PDF.</param>
            /// <param compression>The compression used by the data in hDib.</param>
            public InsertPageInfo(WinHandle hDib, double width, double height, AnnotationRotation rotation, CompressionMethod compression) {
                // Assigning a new value to this zeroes every field before any is set, which a
                // struct constructor needs so that all fields are assigned.
                this = new InsertPageInfo();
                // Marshal.SizeOf is taken after the zeroing assignment so the library receives the
                // marshalled size of the structure. Fields not set here stay zero, which leaves
                // the raw-data members unused for DIB input.
                this.size = (short)System.Runtime.InteropServices.Marshal.SizeOf(this);
                this.flags = InsertPageFlags.Dib;
                this.hData = hDib.Handle;
                // Physical size is stored in thousandths of an inch and rounded. For example, 8.5
                // inches becomes 8500, and 11.0003 inches becomes 11000.
                this.widthThou = (int)Math.Round(width * 1000.0);
                this.heightThou = (int)Math.Round(height * 1000.0);
                this.rotation = (short)rotation;
                // The compression value is narrowed to a byte before it is stored in a short
                // field. Enum values above 255 would be cut down.
                this.compression = (byte)compression;
            }
        }

        /// <summary>
        /// Additional data on where to insert a page.
        /// </summary>
        private enum InsertPageFlags : short {
            Compressed = 0x0001,	// the inserted data is compressed using the extra parameters defined in the structure.
            Dib = 0x0002			// inserted data is in a device-independent bitmap.
        }
        /// <summary>
        /// Colour spaces appropriate to AppendPageToPDF's compression options.
        /// </summary>
        private enum InsertPageColourSpaces : byte {
            // JPEG2000 defines an enumeration PDF_AP_*.
            BlackZero = 0x00,       // images where 0 represents black.
            WhiteZero = 0x01,       // images where 0 represents white.
            IndexedGray = 0x02,     // gray-scale images in which the sample values are indexes into the color map.
            IndexedRGB = 0x03,      // RGB images in which the sample values are indexes into the color map.
            RGB = 0x04              // images in the sRGB color space or any device-dependent color space that is defined as having three components: one representing red color, one representing green and one representing blue.
        }
		/// <summary>
		/// Structure to extract page data thumbnail DIBs from.
		/// </summary>
		private struct PageDataSize
		{
			/// <summary>
			/// The size of whatever has been extracted.
			/// </summary>
			public readonly IntPtr Size;

			public PageDataSize(int size)
			{
				// The size is kept pointer-sized so the library can write back a pointer-wide
				// value; the callers here pass 0.
				this.Size = (IntPtr)size;
			}
		}
		/// <summary>
		/// Structure to extract page size and rotation. Note that rotation is the same as that from the TIFF tags.
		/// </summary>
		private struct PageSizeAndRotation
		{
			/// <summary>
			/// The width and height of the page in points.
			/// </summary>
			public readonly WinPoint Size;
			
			/// <summary>
			/// The number of degrees the page is rotated clockwise.
			/// </summary>
			public readonly short Rotation;

			/// <summary>
			/// Zeroing first leaves Size at 0 by 0 until the library's data is copied over it.
			/// </summary>
			public PageSizeAndRotation(short rotation)
			{
				this = new PageSizeAndRotation();
				Size = new WinPoint();
				Rotation = rotation;
			}
		}
        /// <summary>
        /// Structure to extract thumbnail DIBs from.
        /// </summary>
        private struct DibSize {
            /// <summary>
            /// The size is pointer-sized so that the library can write back a pointer-wide value;
            /// it is read back narrowed to int.
            /// </summary>
            private IntPtr size;
            public DibSize(int size) {
                this.size = (IntPtr)size;
            }
            public int Size {
                get {
                    return (int)size;
                }
            }
        }
        /// <summary>
        /// Dither modes used when rendering a page.
        /// </summary>
        public enum DitherMode : int
        {
            None = 0,
            TwoByTwo = 1,
        }
        /// <summary>
        /// These values are passed straight to the library as bit flags, so they must not be
        /// renumbered.
        /// </summary>
        [Flags]
        internal enum Options : ushort
        {
            None = 0x0000,
            Resolution = 0x0001,
            ColourType = 0x0002,
            TiffOCRTextToPDF = 0x0004, // this option produces an obsolete type of invisible text. For new development, it is recommended to use one of the options below.
            ColourOptimise = 0x0008,

            // compression method to use when saving a new PDF file.
            Rgb24Compression = 0x0010,
            Grey256Compression = 0x0020,
            BlackAndWhiteCompression = 0x0040,
            /// <summary>
            /// This is a mask of the three first-level compression flags, used to test whether an
            /// options change includes compression.
            /// </summary>
            Compressions = Rgb24Compression | Grey256Compression | BlackAndWhiteCompression,

            PdfTextToTIFF = 0x0080,         // setting this property indicates that OCR'ed text is contained in PDF
            OpenPassword = 0x0100,          // set this value if opening PDF documents with author-related security (also needed to save PDF with an open password applied)
            Dither = 0x0200,                // change dither mode when rendering 1-bit or 16-greyscale images.

            RapidRedactPDF = 0x0400,        // redact PDF - all raster image content, text, and draw operations are stripped from the page if it has an annotation rectangle overlapping with them. Note: for PDF pages that are mostly vector drawings (resolution independent), top-level graphics state operations no longer than kMaxVectorContentLen are not stripped when such annotation rectangles are present.
            NoPasswordInRapidRedactPDF = 0x0800, //PDF password is not used when redacting PDF pages, the pages are written without any security

            [Obsolete("The ObJectList option should not be used", true)]
            ObjectList = 0x1000,            // thumbnail, text, bookmarks, etc.
            SafeMode = 0x2000,              // If set, the library attempts to extract the page data without allocating additional memory during the extraction. In this mode, calls to GetPDFPageData will return only what can be extracted without allocations (typically more than just thumbnails); the following data items, however, cannot be retrieved while the desiredOption flag is set to SafeMode: Raster representations of a page, OCR Text, Bookmarks, Annotations to the page (drawings, text, ellipses, highlighters, freehand drawings, rectangle redactions, line annotations, vector graphic arrows), Page rotation. Must be called explicitly before calling GetPDFPageData().
            TiffToPDFA = 0x4000,            // turns on the PDF/A mode when saving TIFF images to a PDF file. PDF/A is a standardized subset of the Portable Document Format, which obeys ISO 190005 and is designed for long term archiving of documents.

            /// <summary>
            /// The Options2 flags are ignored unless this bit is set in the first options field.
            /// </summary>
            UseOptions2 = 0x8000,           // if set, will use new options when saving PDF files.

            // note that the flag values are part of the API
        }
        [Flags]
        internal enum Options2 : uint
        {
            None = 0x00000000,
            Palette2Compression          = 0x00000001,
            Grey16Compression            = 0x00000002,
            Palette16Compression         = 0x00000004,
            Palette256Compression        = 0x00000008,
            /// <summary>
            /// This is a mask of the four compression flags in the second set. They only take
            /// effect when Options.UseOptions2 is also set.
            /// </summary>
            Compressions = Palette2Compression | Grey16Compression | Palette16Compression | Palette256Compression,

            CompressionOptions           = 0x00000010,
            TiffBookmarksToPDF           = 0x00000020,
            TiffThumbnailsToPDF          = 0x00000040,
            PdfBookmarksToTIFF           = 0x00000080,
            PdfTextToTIFFPageRange       = 0x00000100,
            PdfTextToTIFFPageList        = 0x00000200,
            PdfTextToTIFFPhysicalLayoutMode = 0x00000400,
            Unicode                      = 0x00000800,
            KeepCompression              = 0x00001000,
            NoOrientation                = 0x00002000,
            ForceColorType               = 0x00004000,  // force TIFF colortype to be as requested. Requires NoOrientation flag.
            AutoResolution               = 0x00008000,  // automatically calculate PDF resolution when converting to TIFF
            BurnInAnnotations            = 0x00010000,  // this flags enables burning in annotations after rendering a page
        }
        /// <summary>
        /// Current colour type of the open PDF file.
        /// </summary>
        private static ColourType currentColourType = ColourType.Other;
        /// <summary>
        /// Current dither mode of the open PDF file.
        /// </summary>
        private static DitherMode currentDitherMode = DitherMode.None;


        /// <summary>
        /// Opens a PDF file from a file path, creating it if necessary.
        /// Note: Be sure to dispose to close the document.
        /// </summary>
        /// <param name="filePath">The path to the PDF file to open.</param>
        /// <exception cref="System.ArgumentNullException">If filePath is null.</exception>
        /// <exception cref="TrapezeException">If creation fails.</exception>
        /// <returns>The freshly-created PDF document.</returns>
        public static PDFDocument CreateNew(string filePath) {
            int libCallDepth = 1;
            return CreateNew(filePath, false, libCallDepth);
        }
        /// <summary>
        /// Opens a PDF file from a file path, optionally creating or overwriting it.
        /// Note: Be sure to dispose to close the document.
        /// </summary>
        /// <param name="filePath">The path to the PDF file to open.</param>
        /// <param name="overwrite">If the file already exists, it will be overwritten without warning if this is true,
        /// otherwise the creation will fail if the file already exists.</param>
        /// <exception cref="System.ArgumentNullException">If filePath is null.</exception>
        /// <exception cref="TrapezeException">If creation fails.</exception>
        /// <returns>The freshly-created PDF document.</returns>
        public static PDFDocument CreateNew(string filePath, bool overwrite) {
            int libCallDepth = 1;
            return CreateNew(filePath, overwrite, libCallDepth);
        }
        /// <summary>
        /// Opens a PDF document from a file path.
        /// Note: Be sure to dispose to close the document.
        /// </summary>
        /// <param name="filePath">The path to the PDF file to open.</param>
        /// <param name="writable">True for the document to be able to be edited.</param>
        /// <param name="password">The open password for the PDF document, or null if it does not require one.</param>
        /// <exception cref="ArgumentNullException">If filePath is null.</exception>
        /// <exception cref="TrapezeException">If the file does not exist, is in an incompatible format, or a wrong password has been given.</exception>
        /// <returns>The open PDF document.</returns>
        public static PDFDocument OpenExisting(string filePath, bool writable, string password) {
            int libCallDepth = 1;
            int errorCode;
            PDFDocument pdfDocument = OpenExisting(filePath, writable, password, out errorCode, libCallDepth);
            if (pdfDocument == null) {
                // Only the wrong-format code gets its own message; every other failure, including
                // a wrong password, gets the general one.
                if (errorCode == InvalidFormatClassError)
                    throw new TrapezeException("Failed to open file, PDF file expected");
                else
                    throw new TrapezeException("Failed to open a PDF file");
            }
            return pdfDocument;
        }
        /// <summary>
        /// Opens a PDF document from a file path, outputting an error code if unsuccessful.
        /// Note: Be sure to dispose to close the document.
        /// </summary>
        /// <param name="filePath">The path to the PDF file to open.</param>
        /// <param name="writable">True for the document to be able to be edited.</param>
        /// <param name="password">The open password for the PDF document, or null if it does not require one.</param>
        /// <param name="errorCode">An unsuccessful open attempt sets this to a non-zero number.</param>
        /// <exception cref="ArgumentNullException">If filePath is null.</exception>
        /// <returns>The open PDF document, or null if it could not be opened.</returns>
        public static PDFDocument TryOpenExisting(string filePath, bool writable, string password, out int errorCode) {
            int libCallDepth = 1;
            return OpenExisting(filePath, writable, password, out errorCode, libCallDepth);
        }
        /// <summary>
        /// Appends a page from another PDF file on the end of this PDF document.
        /// </summary>
        /// <param name="filePath">The path to a PDF containing a page to be appended to this document.</param>
        /// <param name="pageNumber">Index of a 1-based page number of the page to append.</param>
        /// <exception cref="TrapezeException">Failed to append page.</exception>
        /// <exception cref="ArgumentNullException">If filePath is null.</exception>
        /// <exception cref="ArgumentException">If filePath is invalid.</exception>
        public void AppendPageFromPDF(string filePath, int pageNumber) {
            int libCallDepth = 1;
            if (filePath == null)
                throw new ArgumentNullException("filePath", "Please provide the name of a PDF file to append a page from.");
            if (!System.IO.File.Exists(filePath))
                throw new ArgumentException("Please provide the name of an existing PDF file to append a page from.", "filePath");
            // Appending is only allowed on documents made by CreateNew; documents opened with
            // OpenExisting always fail here.
            if (!createdWithTrapeze)
                throw new TrapezeException("Cannot append to PDF document, can only append when created using CreateNew");
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Appending page {0} from PDF \"{1}\"", pageNumber, filePath), libCallDepth);
            if (!AppendTrapezePDFPage(trapezePDF, filePath, pageNumber))
                throw new TrapezeException("Failed to append page from PDF file");
            MIVITIX_Logging.Log.Info(string.Format("Trapeze: Appended page {0} from PDF \"{1}\" successfully", pageNumber, filePath), libCallDepth);
        }
        /// <summary>
        /// Appends all the pages of another PDF file on the end of this PDF document.
        /// </summary>
        /// <param name="filePath">The path to a PDF containing pages to be appended to this document.</param>
        /// <exception cref="TrapezeException">Failed to open file or failed to append pages.</exception>
        /// <exception cref="ArgumentNullException">If filePath is null.</exception>
        /// <exception cref="ArgumentException">If filePath is invalid.</exception>
        public void AppendPDF(string filePath) {
            int libCallDepth = 1;
            if (filePath == null)
                throw new ArgumentNullException("filePath", "Please provide the name of a PDF file to append.");
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Appending pages from file \"{0}\"", filePath), libCallDepth);
            if (!System.IO.File.Exists(filePath))
                throw new ArgumentException("Please provide the name of an existing PDF file to append.", "filePath");
            if (!createdWithTrapeze)
                throw new TrapezeException("Cannot append to PDF document, can only append when created using CreateNew");
            // The source file is opened only to count its pages, with shared read so it can stay
            // open elsewhere. It is closed again before appending, because AppendPageFromPDF reads
            // the file by its path.
            GenericRights rights = GenericRights.Read | GenericRights.ShareRead;
            MIVITIX_Logging.Log.Verbose("Trapeze: Opening file to count pages", libCallDepth);
            TrapezePDF input = OpenTrapezePDF(filePath, rights);
            if (input.IsNull)
                throw new TrapezeException("Failed to open PDF");
            MIVITIX_Logging.Log.Info(string.Format("Trapeze: Opened PDF \"{0}\" successfully", filePath), 1);
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Opened successfully, retrieving page count for PDF {0}", input), libCallDepth);
            int unsuccessfulExtraction = -1;
            int pageCount = GetTrapezePDFPageCount(input);
            // A count of -1 is how the library reports failure; zero pages is not an error, and in
            // that case the loop below appends nothing.
            if (pageCount == unsuccessfulExtraction) {
                // The exception keeps the error of the count; the source is closed before it is thrown.
                TrapezeException countFailed = new TrapezeException("Failed to get PDF page count");
                CloseTrapezePDF(input);
                throw countFailed;
            }
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Page count = {0}, closing PDF", pageCount), libCallDepth);
            if (!CloseTrapezePDF(input))
                throw new TrapezeException("Failed to close PDF");
            MIVITIX_Logging.Log.Info(string.Format("Trapeze: Closed PDF \"{0}\" successfully", filePath), 1);
            MIVITIX_Logging.Log.Verbose("Trapeze: Closed successfully, appending pages", libCallDepth);
            // Pages are numbered from 1. Each append also repeats the file-existence and
            // created-with-CreateNew checks.
            for (int i = 1; i <= pageCount; i++)
                AppendPageFromPDF(filePath, i);
            MIVITIX_Logging.Log.Info("Trapeze: Appended pages successfully", libCallDepth);
        }

        /// <summary>
        /// Inserts a page into this PDF document, increasing the number of pages by one.
        /// </summary>
        /// <param name="pageNum">The page number that this page will become, but one more than the current PageCount will append it to the end of the document.</param>
        /// <param name="hDib">Handle to a device-independent bitmap. The image must be in a format that can be displayed on-screen, i.e.
        /// nontransparent unsigned integer ARGB format, so the colour type must be one of RGB24, Grey256, Palette256, Palette16, Palette2, Grey16,
        /// or BlackAndWhite. Annotations and SVG should be handled externally.</param>
        /// <param name="resolution">The x and y resolution of the bitmap.</param>
        public void InsertPage(int pageNum, WinHandle hDib, TiffDocument.ResolutionScale resolution, AnnotationRotation rotation, CompressionMethod compression) {
            // The resolution is converted to dots per inch first, because PixelsToInches assumes
            // inch units.
            resolution = TiffDocument.ConvertUnits(resolution, TiffDocument.Units.DotsPerInch);
            double width = PixelsToInches(TiffDocument.GetDibWidth(hDib), resolution.xNumerator, resolution.xDenominator);
            double height = PixelsToInches(TiffDocument.GetDibHeight(hDib), resolution.yNumerator, resolution.yDenominator);
            int libCallDepth = 1;
            // Page numbers start at 1, so 0 and negative numbers are always refused.
            if (pageNum < 1)
                throw new ArgumentOutOfRangeException(string.Format("Failed to insert page, {0} is not a valid page number", pageNum));
            // PageCount + 1 is accepted so that a page can be appended at the end. For example, a
            // 3-page document takes page numbers 1 to 4 here.
            if (pageNum > PageCount + 1)
                throw new ArgumentOutOfRangeException(string.Format("Cannot insert page {0} into a {1}-page document", pageNum, PageCount));
            StringBuilder message = new StringBuilder("Trapeze: Inserting page");
            message.AppendFormat(" {0}", pageNum);
            message.AppendFormat(" to PDF {0}", trapezePDF);
            message.AppendFormat(" {0} by {1} inches", width, height);
            if (rotation != AnnotationRotation.None)
                message.AppendFormat(" rotation {0}° clockwise", rotation);
            if (compression != CompressionMethod.None)
                message.AppendFormat(" with {0} compression", compression);
            MIVITIX_Logging.Log.Verbose(message.ToString(), libCallDepth);
            // The DIB handle is given to the library only as a pointer value; this method does not
            // dispose hDib.
            InsertPageInfo insertPageInfo = new InsertPageInfo(hDib, width, height, rotation, compression);
            if (!InsertTrapezePDFPage(trapezePDF, pageNum, ref insertPageInfo))
                throw new TrapezeException("Failed to insert page.");
            MIVITIX_Logging.Log.Verbose("Trapeze: Inserted page successfully", libCallDepth);
        }

        /// <summary>
        /// Delete a page from this PDF document, decreasing the number of pages by one.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number of the page to delete.</param>
        public void DeletePage(int pageNum) {
            int libCallDepth = 1;
            if (pageNum < 1)
                throw new ArgumentOutOfRangeException(string.Format("Failed to delete page, {0} is not a valid page number", pageNum));
            // Only existing pages can be deleted, so the highest allowed number is the current
            // page count.
            if (pageNum > PageCount)
                throw new ArgumentOutOfRangeException(string.Format("Cannot delete page {0} of a {1}-page document", pageNum, PageCount));
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Deleting page {0} from PDF {1}", pageNum, trapezePDF), libCallDepth);
            if (!DeleteTrapezePDFPage(trapezePDF, pageNum))
                throw new TrapezeException("Failed to delete page from PDF");
            MIVITIX_Logging.Log.Verbose("Trapeze: Deleted page successfully", libCallDepth);
        }
        /// <summary>
        /// Saves the PDF document, so that a document that was opened for writing can maintain its changes.
        /// </summary>
        /// <param name="compact">True, attempt to clean up the file any chance it gets.</param>
        public void Save(bool compact = true) {
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Saving PDF {0}", trapezePDF), 1);
            if (!SaveTrapezePDF(trapezePDF))
                throw new TrapezeException("Failed to save PDF");
            MIVITIX_Logging.Log.Verbose("Trapeze: Saved PDF successfully", 1);
            // When compact is true, the file is closed, compacted and reopened right after saving,
            // which replaces the native handle.
            if (compact)
                Compact();
        }
        /// <summary>
        /// Gets the number of pages in the PDF document.
        /// </summary>
        /// <exception cref="System.Security.Cryptography.CryptographicException">If the PDF is encrypted and a valid open password has not been given.</exception>
        /// <exception cref="TrapezeException">If the page count information could not be retrieved from the PDF.</exception>
        public int PageCount {
            get {
                // Each read asks the library again and writes a log entry, so callers that check
                // ranges, such as DeletePage, may query the count more than once.
                return GetPageCount(1);
            }
        }
        /// <summary>
        /// Calculates what problems there are with a PDF page.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number within this document.</param>
        /// <returns>Whether the page is valid and whether its rendering is fast.</returns>
        public PDFPageQualities QualityOfPage(int pageNum) {
            int libCallDepth = 1;
            if (pageNum < 1)
                throw new ArgumentOutOfRangeException(string.Format("Failed to validate page, {0} is not a valid page number", pageNum));
            if (pageNum > PageCount)
                throw new ArgumentOutOfRangeException(string.Format("Cannot validate page {0} of a {1}-page document", pageNum, PageCount));
            return GetPageQuality(pageNum, libCallDepth);
        }
        /// <summary>
        /// Checks an array of details about the quality of this ducument.
        /// </summary>
        /// <returns>Whether this document has a header that is valid and a quick import.</returns>
        public bool IsNonPageDataValid() {
            int libCallDepth = 1;
            // Page number 0 asks the library about data that belongs to the document as a whole
            // rather than to a page. Only a Valid result counts; Dodgy and Broken both return
            // false.
            switch (GetPageQuality(0, libCallDepth)) {
                case PDFPageQualities.Valid:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Gets the OCR text for one page of this PDF document (if it has any).
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number in this document to get OCR text from.</param>
        /// <returns>OCR text for the page, or an empty string ("") if there is no OCR text.</returns>
        /// <exception cref="System.InvalidOperationException">If this document has no pages.</exception>
        /// <exception cref="ArgumentOutOfRangeException">If pageNum is out of range.</exception>
        /// <exception cref="System.Security.Cryptography.CryptographicException">If this PDF document is encrypted and has no valid open password.</exception>
        /// <exception cref="TrapezeException">If the OCR text could not be retrieved.</exception>
        public OcrText GetOcrText(int pageNum) {
            int libCallDepth = 1;
            string message = string.Format("Trapeze: Getting OCR text for page {0}", pageNum);
            MIVITIX_Logging.Log.Verbose(message, libCallDepth);
            // The document must have pages before the range is checked, so an empty document
            // reports InvalidOperationException instead of an out-of-range error.
            if (GetPageCount(libCallDepth) < 1) {
                throw new InvalidOperationException("Failed to get OCR text; the document has no pages.");
            }
            if (pageNum < 1 || pageNum > PageCount) {
                message = string.Format("Failed to get OCR text for page {0}; valid range is 1 to {1}", pageNum, PageCount);
                throw new ArgumentOutOfRangeException("pageNum", pageNum, message);
            }
            return GetOcrText(pageNum, libCallDepth);
        }
        /// <summary>
        /// Gets OCR text for all pages of this PDF document.
        /// </summary>
        /// <returns>OCR text for the pages, or an empty string ("") if there is no OCR text.</returns>
        /// <exception cref="System.Security.Cryptography.CryptographicException">If this PDF document is encrypted and has no valid open password.</exception>
        /// <exception cref="TrapezeException">If the OCR text could not be retrieved.</exception>
		public string GetOcrText() {
			int libCallDepth = 1;
			MIVITIX_Logging.Log.Verbose("Trapeze: Getting OCR text for all pages", libCallDepth);
			string ocrText = "";
			int pageCount = GetPageCount(libCallDepth);
			// Page texts are joined with a blank line between pages. A page without text adds
			// nothing, but the separator is still added before the next non-empty page.
			for (int pageNum = 1; pageNum <= pageCount; pageNum++) {
				// Each page's OcrText wraps native memory and is disposed as soon as its plain
				// text has been copied.
				using (OcrText pageOcrText = GetOcrText(pageNum, libCallDepth)) {
					if (ocrText != "")
						ocrText += "\n\n";
					ocrText += pageOcrText.PlainText;
				}
			}
			return ocrText;
		}
		/// <summary>
		/// Gets the barcodes found on a page of this PDF document.
		/// </summary>
		/// <param name="pageNum">Index of a 1-based page number of the page to get barcodes from.</param>
		/// <exception cref="TrapezeException">Failed to open PDF.</exception>
		/// <exception cref="System.Security.Cryptography.CryptographicException">Failed to open encrypted PDF without a valid open password.</exception>
        /// <returns>Collection of barcodes found.</returns>
		public System.Collections.Generic.ICollection<Barcode> GetBarcodes(int pageNum, WinRect rect) {
			string extraMessage = " searching entire page";
			// A rectangle with no area means search the whole page, which is what the
			// single-argument overload passes.
			if (!rect.HasNoArea) {
				extraMessage = string.Format(" searching {0}", rect);
			}
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Getting barcodes on page {0}{1}", pageNum, extraMessage), 1);
			TiffDocument.ResolutionScale resolution;
			// Barcodes are read from a black and white rendering at the forced resolution, with
			// annotations included. The DIB is disposed once decoding has finished.
			using (WinHandle hDib = GetDib(pageNum, ColourType.BlackAndWhite, DitherMode.None, true, false, out resolution)) {
                return Trapeze.GetBarcodes(hDib, rect, 1);
			}
		}
        /// <summary>
        /// An empty rectangle at the origin stands for the whole page.
        /// </summary>
        public System.Collections.Generic.ICollection<Barcode> GetBarcodes(int pageNum) {
            WinRect wholePage = new WinRect(0, 0, 0, 0);
            return GetBarcodes(pageNum, wholePage);
        }

        /// <summary>
        /// DEPRECATED. Use GetDib(int, ColourType, PDFDocument.DitherMode, bool, bool, out WinRect) instead.
        /// 
        /// Gets a device-independent bitmap representation of one page of this PDF document.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number in this document.</param>
        /// <param name="colourType">Setting the colour type for the returned DIB data.</param>
        /// <param name="ditherMode">Setting the dither mode for the returned DIB data.</param>
        /// <param name="resolution">The resolution of the page image in pixels per inch.</param>
        /// <returns>Handle to a DIB.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Page number is outside of permitted range.</exception>
        /// <exception cref="System.Security.Cryptography.CryptographicException">Failed to open encrypted PDF without a valid open password.</exception>
        /// <exception cref="TrapezeException">Failed to set colour type or failed to retrieve the DIB.</exception>
        [Obsolete("Replaced with overloaded GetDib method that takes all required parameters.", true)]
        public WinHandle GetDib(int pageNum, ColourType colourType, DitherMode ditherMode, out TiffDocument.ResolutionScale resolution) {
            int libCallDepth = 1;
            return GetDib(pageNum, colourType, ditherMode, /*includeAnnotations*/ true, out resolution, true, libCallDepth);
        }
        /// <summary>
        /// DEPRECATED. Use GetDib(int, ColourType, PDFDocument.DitherMode, bool, bool, out WinRect) instead.
        /// 
        /// Gets a device-independent bitmap representation of one page of this PDF document.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number in this document.</param>
        /// <param name="colourType">Setting the colour type for the returned DIB data.</param>
        /// <param name="ditherMode">Setting the dither mode for the returned DIB data.</param>
        /// <param name="includeAnnotations">Whether to show page annotations added using EVBEDEX Trapeze as part of the DIB.
        /// Warning: Do not rely on this being applied in every case, so do not turn them off to retrieve redacted versions of regions, for example.</param>
        /// <param name="resolution">The resolution of the page image in pixels per inch.</param>
        /// <returns>Handle to a DIB.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Page number is outside of permitted range.</exception>
        /// <exception cref="System.Security.Cryptography.CryptographicException">Failed to open encrypted PDF without a valid open password.</exception>
        /// <exception cref="TrapezeException">Failed to set colour type or failed to retrieve the DIB.</exception>
        [Obsolete("Replaced with overloaded GetDib method that takes all required parameters.", true)]
        public WinHandle GetDib(int pageNum, ColourType colourType, DitherMode ditherMode, bool includeAnnotations, out TiffDocument.ResolutionScale resolution) {
            int libCallDepth = 1;
            return GetDib(pageNum, colourType, ditherMode, includeAnnotations, out resolution, true, libCallDepth);
        }
        /// <summary>
        /// Gets a device-independent bitmap representation of one page of this PDF document.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number in this document.</param>
        /// <param name="colourType">Setting the colour type for the returned DIB data.</param>
        /// <param name="ditherMode">Setting the dither mode for the returned DIB data.</param>
        /// <param name="includeAnnotations">Whether to show page annotations added using EVBEDEX Trapeze as part of the DIB.
        /// Warning: Do not rely on this being applied in every case, so do not turn them off to retrieve redacted versions of regions, for example.</param>
        /// <param name="resolution">The resolution of the page image in pixels per inch.</param>
        /// <param name="forceResolution">If set, extracts DIB at the resolution in the page's metadata or the default of 96 DPI. 
        /// If not set, DIB is extracted at the resolution that best suits the availability of the data, i.e.
        /// if the page contains embedded raster images only, then DIB will be extracted at the resolution of the 
        /// first placed image for best rendering. If the page contains vector graphics, fonts and/or other sort 
        /// of data that can be easily converted to higher resolution, then the DIB is extracted without respect 
        /// to the resolution of the embedded images.</param>
        /// <returns>Handle to a DIB.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Page number is outside of permitted range.</exception>
        /// <exception cref="System.Security.Cryptography.CryptographicException">Failed to open encrypted PDF without a valid open password.</exception>
        /// <exception cref="TrapezeException">Failed to set colour type or failed to retrieve the DIB.</exception>
        public WinHandle GetDib(int pageNum, ColourType colourType, DitherMode ditherMode, bool includeAnnotations, bool forceResolution, out TiffDocument.ResolutionScale resolution) {
            int libCallDepth = 1;
            return GetDib(pageNum, colourType, ditherMode, includeAnnotations, out resolution, forceResolution, libCallDepth);
        }
        /// <summary>
        /// Gets rotation of the PDF page.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number.</param>
        /// <returns>The rotation in degrees clockwise.</returns>
        /// <exception cref="TrapezeException">Failed to retrieve rotation.</exception>
        public int GetRotation(int pageNum) {
            int libCallDepth = 1;
            return GetRotation(pageNum, libCallDepth);
        }

        /// <summary>
        /// Gets the custom scale of a page of the PDF as set in EVBEDEX Plugin.
        /// </summary>
        /// <param name="pageNum">The 1-based page number of the page to get the scale from.</param>
        /// <returns>The scale, or null if the page has no scale.</returns>
        public PdfScale GetScale(int pageNum) {
            int libCallDepth = 1;
            return GetScale(pageNum, libCallDepth);
        }

        /// <summary>
        /// Sets the custom scale of a page of the PDF as can be retrieved using EVBEDEX Plugin.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number.</param>
        /// <param name="scale">The scale to set.</param>
        public void SetScale(int pageNum, PdfScale scale) {
            int libCallDepth = 1;
            SetScale(pageNum, scale, libCallDepth);
        }

        /// <summary>
        /// Returns true if the specified page has a thumbnail image.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number.</param>
        /// <returns>true if the specified page has a thumbnail image, false otherwise.</returns>
        public bool HasThumbnail(int pageNum) {
            int libCallDepth = 1;
            return HasThumbnail(pageNum, libCallDepth);
        }

        /// <summary>
        /// Retrieves the thumbnail image for the specified page.
        /// Returns an empty handle if the specified page does not have a thumbnail image.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number.</param>
        /// <returns>If there is a thumbnail for this page, returns a device independent bitmap containing the page thumbnail.
        /// If there is no thumbnail for this page, returns an empty handle.</returns>
        public WinHandle GetThumbnailDib(int pageNum) {
            int libCallDepth = 1;
            // Asking first avoids calling the thumbnail extraction on pages that have none. In
            // that case the caller gets a handle wrapping zero rather than an exception.
            if (!HasThumbnail(pageNum, libCallDepth))
                return new WinHandle(IntPtr.Zero);
            else
                return GetThumbnailDib(pageNum, libCallDepth);
        }
        /// <summary>
        /// Gets extended data of a PDF page.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number.</param>
        /// <returns>Structured data describing the contents and quality of a PDF page.</returns>
        public PDFPageInfo GetPDFPageInfo(int pageNum) {
            int libCallDepth = 1;
            // The page number is passed through unchecked, and the library is queried directly
            // through the native handle.
            return new PDFPageInfo(PDFPageInfo.GetPDFPageDataInfo(trapezePDF, pageNum, libCallDepth));
        }
        /// <summary>
        /// These overloads read annotations at the library's default resolution.
        /// </summary>
        public PageAnnotations GetAnnotations(int pageNum) {
            int libCallDepth = 1;
            return GetAnnotations(pageNum, libCallDepth);
        }
        /// <summary>
        /// This overload reads annotation coordinates scaled to the given resolution, which is
        /// converted to dots per inch first.
        /// </summary>
        public PageAnnotations GetAnnotations(int pageNum, TiffDocument.ResolutionScale resolution) {
            int libCallDepth = 1;
            TiffDocument.ResolutionScale resolutionInDotsPerInch = TiffDocument.ConvertUnits(resolution, TiffDocument.Units.DotsPerInch);
            // The library takes annotation resolution as whole dots per 1000 inches, so fractional
            // dpi keeps three decimals.
            int xDotsPer1000Inches = GetDotsPer1000Inches(resolutionInDotsPerInch.xNumerator, resolutionInDotsPerInch.xDenominator);
            int yDotsPer1000Inches = GetDotsPer1000Inches(resolutionInDotsPerInch.yNumerator, resolutionInDotsPerInch.yDenominator);
            return GetAnnotations(pageNum, xDotsPer1000Inches, yDotsPer1000Inches, libCallDepth);
        }
        public void SetAnnotations(int pageNum, PageAnnotations annotations) {
            int libCallDepth = 1;
            SetAnnotations(pageNum, annotations, libCallDepth);
        }
        public void ClearAnnotations(int pageNum) {
            int libCallDepth = 1;
            ClearAnnotations(pageNum, libCallDepth);
        }

        /// <summary>
        /// Finalize the redactions without changing their color or label, so they can't be undone.
        /// </summary>
        public void FinalizeRedactions() {
            MIVITIX_Logging.Log.Verbose("Trapeze: Finalizing Redactions", 1);
            int libCallDepth = 1;
            int pageCount = this.GetPageCount(libCallDepth);
            // Each page is read, its rectangle redactions are finalised, and then the whole
            // annotation set for that page is written back. Pages whose annotation XML is null or
            // empty are skipped and left as they are.
            for (int pageNum = 1; pageNum <= pageCount; pageNum++) {
                string xml = "";
                // The default-resolution GetAnnotations is used, so the coordinates written back
                // keep the same scale they were read at.
                using (PageAnnotations annotations = GetAnnotations(pageNum)) {
                    xml = annotations.GetXml();
                }
                if (string.IsNullOrEmpty(xml)) continue;
                Annotations.AnnotationXmlHelper xmlHelper = new Annotations.AnnotationXmlHelper();
                var annotationsOnPage = xmlHelper.ReadAnnotations(xml);
                foreach (var annotation in annotationsOnPage) {
                    Annotations.RectangleRedaction redaction = annotation as Annotations.RectangleRedaction;
                    if (redaction != null) redaction.FinalizeRedaction();
                }
                string xmlOfAnnotations = xmlHelper.WriteAnnotations(annotationsOnPage);
                // The rewritten XML makes a round trip through a fixed file in the common
                // application data folder, because PageAnnotations is built by reading a file. The
                // same path is reused for every page and overwritten each time.
                string filename = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorrovik"), "EVBEDEX Trapeze Temp Annotations.xml");
                // The previous page's file is removed first, so Read never sees stale content if
                // the write fails part way.
                if(System.IO.File.Exists(filename)) System.IO.File.Delete(filename);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filename));
                System.IO.File.WriteAllText(filename, xmlOfAnnotations);

                // SetAnnotations leaves newAnnotations' ownership with it, so it is disposed here.
                using (PageAnnotations newAnnotations = PageAnnotations.Read(filename)) {
                    SetAnnotations(pageNum, newAnnotations);
                }
            }
        }
        /// <summary>
        /// Sets the compression method that will be used when saving a PDF page's DIB with a specific colour type.
        /// </summary>
        /// <param name="colourType">Setting the colour type of DIBs that will be compressed.</param>
        /// <param name="compressionMethod">Setting the compression method to use when saving a page's DIB with the corresponding colour type.</param>
        public static void SetCompressionMethod(ColourType colourType, CompressionMethod compressionMethod) {
            int libCallDepth = 1;
            switch (colourType) {
                case ColourType.BlackAndWhite:
                    SetCompression(Options.BlackAndWhiteCompression, compressionMethod, libCallDepth);
                    break;
                case ColourType.Grey16:
                    SetCompression(Options2.Grey16Compression, compressionMethod, libCallDepth);
                    break;
                case ColourType.Grey256:
                    SetCompression(Options.Grey256Compression, compressionMethod, libCallDepth);
                    break;
                case ColourType.Palette2:
                    SetCompression(Options2.Palette2Compression, compressionMethod, libCallDepth);
                    break;
                case ColourType.Palette16:
                    SetCompression(Options2.Palette16Compression, compressionMethod, libCallDepth);
                    break;
                case ColourType.Palette256:
                    SetCompression(Options2.Palette256Compression, compressionMethod, libCallDepth);
                    break;
                case ColourType.RGB24:
                    SetCompression(Options.Rgb24Compression, compressionMethod, libCallDepth);
                    break;
                default:
                    string message = string.Format("Failed to set compression; {0} is not a valid colour type.", colourType);
                    throw new ArgumentOutOfRangeException("colourType", message);
            }
        }

        /// <summary>
        /// Sets the DPI of pages in new PDFs that are scraped from image files.
        /// </summary>
        /// <param name="resolution">The dots per inch.</param>
        public static void SetResolution(uint resolution) {
            int libCallDepth = 1 + 1;
            MIVITIX_Logging.Log.Verbose("Trapeze: Setting resolution for PDF option", libCallDepth);
            // Only the Resolution bit is set, so the library changes nothing but the resolution.
            // The resolution unit stays zero from the zeroed structure.
            PdfOptionInfo options = new PdfOptionInfo(Options.Resolution, resolution);
            if (!SetTrapezePDFOptions(ref options))
                throw new TrapezeException(string.Format("Failed to set PDF options {0}", options));
            MIVITIX_Logging.Log.Info("Trapeze: Set resolution successfully", libCallDepth);
        }
        public override string ToString() {
            return string.Format("PDF document \"{0}\"", fileName);
        }
        #region Private Methods
        /// <summary>
        /// Resolution is a fraction in dots per inch, so inches are pixels times denominator over
        /// numerator. For example, 2550 pixels at 300/1 dpi gives 8.5 inches. A zero numerator
        /// gives infinity rather than an exception, because this is double arithmetic.
        /// </summary>
        private double PixelsToInches(int pixels, int resolutionNumerator, int resolutionDenominator) {
            return (double)pixels * resolutionDenominator / resolutionNumerator;
        }
        /// <summary>
        /// Compacts a document that was created with CreateNew.
        /// </summary>
        private void Compact()
        {
            // Compaction works on the file on disk, so the open handle is closed first to release
            // the file.
            using (new MIVITIX_Logging.LogTimer("Compacting PDF")) {
                if (!CloseTrapezePDF(trapezePDF))
                    throw new TrapezeException("Failed to save PDF because unable to close before compaction.");
                // The native handle is already closed at this point, so the finally block must
                // always reopen it, even when compaction fails or is skipped. Otherwise this
                // object would keep a closed handle.
                try {
                    MIVITIX_Logging.Log.Verbose("Trapeze: Compacting PDF", 1);
                    // With only a source path given, destFileName stays null and the compacted
                    // output is written back over the source file.
                    PdfCompactInfo compactInfo = new PdfCompactInfo(_filePath);  // compact the input file and write to destination, required
                    if (!CompactTrapezePDF(ref compactInfo)) {
                        // When the renderer has no compaction, this is treated as success and the
                        // method returns. The finally block still runs and reopens the file, so
                        // the document stays usable.
                        if (Trapeze.GetLastTrapezeErrorCode() == NotImplementedError) {
                            // Compaction will be a no-op for this filerenderer.
                            MIVITIX_Logging.Log.Verbose("Trapeze: CompactTrapezePDF not implemented when using PDF plugin (BugzID: 9993)", 1);
                            return;
                        }

                        throw new TrapezeException("Failed to save PDF because unable to compact.");
                    }
                    MIVITIX_Logging.Log.Verbose("Trapeze: Compacted PDF successfully", 1);
                }
                finally {
                    // The open password is a library-wide option, and another document may have
                    // changed it since this one was opened. It is set again so the reopen below
                    // can decrypt the file.
                    if ( _password != null )
                        SetPassword( _password, 1 );
                    // The file is reopened with the same path and rights it was first opened with.
                    // This is why _filePath, _access and _password are kept for the life of the
                    // object.
                    trapezePDF = OpenTrapezePDF(_filePath, _access);
                    if (trapezePDF.IsNull)
                        throw new TrapezeException("Failed to save PDF because unable to reopen after compaction.");
                }
            }
        }
        /// <summary>
        /// Creates a new PDF file in memory and on disk.
        /// </summary>
        /// <param name="filePath">The path to where the new PDF file should be saved.</param>
        /// <param name="libCallDepth">Library call depth.</param>
        /// <param name="overwrite">Allows an existing file to be replaced.</param>
        /// <returns>The created PDF document.</returns>
        private static PDFDocument CreateNew(string filePath, bool overwrite, int libCallDepth) {
            if (filePath == null)
                throw new ArgumentNullException("filePath", "Please provide the name of a PDF file to create.");
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Creating a new PDF file \"{0}\"", filePath), libCallDepth);
            // The full path is stored so that Compact can later reopen the same file even if the
            // current directory changes.
            filePath = System.IO.Path.GetFullPath(filePath);
            // A directory with the target name is refused outright; overwrite only applies to
            // files.
            if (System.IO.Directory.Exists(filePath))
                throw new System.IO.IOException(string.Format("Failed to create PDF; there is already a directory \"{0}\"", filePath));
            if (System.IO.File.Exists(filePath)) {
                if (!overwrite)
                    throw new System.IO.IOException(string.Format("Failed to create PDF; there is already a file \"{0}\"", filePath));
                // The existing file is deleted before the library creates the new one, so a failed
                // create leaves no file at that path.
                System.IO.File.Delete(filePath);
            }
            TrapezePDF pdf = CreateTrapezePDF(filePath, null);
            if (pdf.IsNull)
                throw new TrapezeException("Failed to create PDF");
            MIVITIX_Logging.Log.Info("Trapeze: Created new PDF file successfully", libCallDepth);
            // New documents are marked as created here, which is what allows AppendPageFromPDF and
            // AppendPDF, and they are held with read and write access for reopening after
            // compaction.
            return new PDFDocument(pdf, filePath, true, GenericRights.ReadWrite );
        }
        /// <summary>
        /// Opens an existing PDF file from, with access to files created and saved by other authoring applications.
        /// </summary>
        /// <param name="filePath">The path to the PDF file to open.</param>
        /// <param name="writable">True for the document to be able to be written.</param>
        /// <param name="password">The open password for the PDF document, or null if it does not require one.</param>
        /// <param name="errorCode">Set to 0 if function succeeds, otherwise set to the Trapeze error code.</param>
        /// <param name="libCallDepth">The library call depth of the calling outside function.</param>
        /// <returns>The opened PDF document, or null if no document is open.</returns>
        private static PDFDocument OpenExisting(string filePath, bool writable, string password, out int errorCode, int libCallDepth) {
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Opening an existing PDF file \"{0}\"", filePath), libCallDepth);
            if (filePath == null)
                throw new ArgumentNullException("filePath", "Please provide the name of a PDF file to open.");
            filePath = System.IO.Path.GetFullPath(filePath);
            GenericRights rights = writable
                          ? GenericRights.ReadWrite
                          : GenericRights.Read | GenericRights.ShareRead;
            // The password is a library-wide option and is set before opening, so it also stays in
            // effect for documents opened after this one until it is changed.
            if (password != null)
                SetPassword(password, libCallDepth);
            TrapezePDF pdf = OpenTrapezePDF(filePath, rights);
            if (pdf.IsNull) {
                // On failure, the library's last error code is handed back, so callers such as
                // OpenExisting can tell a wrong format apart from other failures.
                errorCode = TrapezeException.LastTrapezeErrorCode;
                return null;
            }
            // Opened documents are never marked as created with this class, so appending is
            // blocked on them. The password is kept so Compact can set it again before reopening.
            PDFDocument pdfDocument = new PDFDocument(pdf, filePath, false, rights, password);
            errorCode = 0;
            MIVITIX_Logging.Log.Info("Trapeze: Opened PDF successfully", libCallDepth);
            return pdfDocument;
        }
        private PDFDocument(TrapezePDF pdf, string filePath, bool createdWithTrapeze, GenericRights access, string password = null) {
            trapezePDF = pdf;
            fileName = System.IO.Path.GetFileName(filePath);
            this.createdWithTrapeze = createdWithTrapeze;
            _filePath = filePath;
            _access = access;
            _password = password;
        }
        /// <summary>
        /// Gets the number of pages in the PDF document.
        /// </summary>
        /// <param name="libCallDepth">The library call depth of the calling outside function.</param>
        /// <returns>The page count.</returns>
        private int GetPageCount(int libCallDepth) {
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Retrieving page count for PDF {0}", trapezePDF), libCallDepth);
            int pageCount = GetTrapezePDFPageCount(trapezePDF);
            // The library returns -1 on failure. A required password is turned into a
            // CryptographicException so callers can ask for one; any other error becomes a
            // TrapezeException.
            if (pageCount == -1) {
                if (TrapezeException.LastTrapezeErrorCode == PasswordRequiredError)
                    throw new System.Security.Cryptography.CryptographicException("Password required, the PDF document is encrypted.");
                throw new TrapezeException("Failed to get page count of PDF");
            }
            MIVITIX_Logging.Log.Info(string.Format("Trapeze: Page count = {0}", pageCount), libCallDepth);
            return pageCount;
        }
        /// <summary>
        /// Gets page quality.
        /// </summary>
        /// <param name="pageNum">Index of a 1-based page number, or 0.</param>
        /// <param name="libCallDepth">The library call depth of the calling outside function.</param>
        /// <returns>The quality of the page.</returns>
        private PDFPageQualities GetPageQuality(int pageNum, int libCallDepth) {
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Checking validity of page {0}", pageNum), libCallDepth);
            PDFPageQualities quality;
            bool isValid = false;
            // The return value of the IsValid query is ignored, so the error code is reset to
            // NoError before the call. Any non-zero code read afterwards then belongs to this call
            // and not to an earlier one.
            TrapezeException.LastTrapezeErrorCode = NoError;
            GetTrapezePDFPageData(trapezePDF, pageNum, PageOptions.IsValid, ref isValid);
            switch (TrapezeException.LastTrapezeErrorCode) {
                case NoError:
                    // A page that was queried without error but was not flagged valid is reported
                    // as Dodgy. Rendering failure is reported as Broken, and any other error
                    // throws.
                    quality = isValid ? PDFPageQualities.Valid : PDFPageQualities.Dodgy;
                    break;
                case PageRenderingFailedError:
                    quality = PDFPageQualities.Broken;
                    break;
                default:
                    throw new TrapezeException("Failed to validate PDF page");
            }
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Page is {0}", quality), libCallDepth);
            return quality;
        }

        private OcrText GetOcrText(int pageNum, int libCallDepth) {
            ++libCallDepth;
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Retrieving OCR text for page {0} of PDF document {1}", pageNum, trapezePDF), libCallDepth);
            OcrTextSize size = new OcrTextSize(0);
            // A null text handle with no error means the page simply has no OCR text, and an empty
            // OcrText of size 0 is returned. The reset makes sure an old error code is not
            // mistaken for a failure of this call.
            TrapezeException.LastTrapezeErrorCode = NoError;
            TrapezeOcrText ocrText = GetTrapezePDFPageData(trapezePDF, pageNum, PageOptions.OcrText, ref size);
            if (ocrText.IsNull) {
                switch (TrapezeException.LastTrapezeErrorCode) {
                    case NoError:
                        MIVITIX_Logging.Log.Info("Trapeze: The page has no OCR text", libCallDepth);
                        return new OcrText(ocrText, 0);
                    case PasswordRequiredError:
                        throw new System.Security.Cryptography.CryptographicException("Password required, the PDF document is encrypted.");
                    // This code means the text extraction component is not loaded. It is reported
                    // apart from other failures so the cause is clear in the message.
                    case LibraryNotInitializedError: // XPdfText.dll not initialized
                        throw new TrapezeException(string.Format("Failed to get OCR text for page {0}, is XPdfText DLL missing?", pageNum));
                    default:
                        throw new TrapezeException(string.Format("Failed to get OCR text for page {0}", pageNum));
                }
            }
            MIVITIX_Logging.Log.Info(string.Format("Trapeze: Retrieved OCR text successfully ({0} bytes)", size.Size), libCallDepth);
            return new OcrText(ocrText, size.Size);
        }

		private WinHandle GetDib(int pageNum, ColourType colourType, DitherMode ditherMode, bool includeAnnotations, out TiffDocument.ResolutionScale resolution,
			                     bool forceResolution, int libCallDepth) {
			++libCallDepth;
            StringBuilder message = new StringBuilder("Trapeze: Getting DIB from PDF");
            message.AppendFormat(", page {0}", pageNum);
            message.AppendFormat(", colour type: {0}", colourType);
            message.AppendFormat(", dither mode: {0}", ditherMode);
            if (includeAnnotations)
                message.Append(", with annotations");
            else
                message.Append(", without annotations");
            MIVITIX_Logging.Log.Verbose(message.ToString(), libCallDepth);
			// Colour type and dither mode are global library options, so they are set just before
			// the render that depends on them.
			SetColourType(colourType, libCallDepth);
			SetDitherMode(ditherMode, libCallDepth);
			// Resolution is always requested together with the DIB, so the out parameter is filled
			// on every successful call.
			PageOptions pageOptions = PageOptions.Dib | PageOptions.Resolution;
			if (forceResolution) {
				pageOptions |= PageOptions.ForceResolution;
			}
			if (!includeAnnotations) {
				// Leaving annotations out is only a request to the library; as the public
				// documentation warns, it is not a way to hide redactions.
				pageOptions |= PageOptions.AllButAnnotations;
			}
			PDFPageDataResolution pageDataResolution = new PDFPageDataResolution();
			IntPtr hDib = GetTrapezePDFPageData(trapezePDF, pageNum, pageOptions, ref pageDataResolution);
			// A zero handle always means failure here. A required password is reported as
			// CryptographicException, like the other page queries.
			if (hDib == IntPtr.Zero) {
				if (TrapezeException.LastTrapezeErrorCode == PasswordRequiredError)
					throw new System.Security.Cryptography.CryptographicException("Password required, the PDF document is encrypted.");
				else
					throw new TrapezeException(string.Format("Failed to get DIB for page {0} from PDF document {1}", pageNum, trapezePDF));
			}
			resolution = pageDataResolution.resolution;
			MIVITIX_Logging.Log.Info(string.Format("Trapeze: Got DIB ({0}) and resolution ({1}) successfully", hDib, pageDataResolution), libCallDepth);
			// The caller owns the returned handle and must dispose it.
			return new WinHandle(hDib);
		}
		private int GetRotation(int pageNum, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Getting rotation for PDF page {0}", pageNum), libCallDepth);
			PageDataSize size = new PageDataSize(0);
			// The library returns size and rotation together in one block, which
			// MakePageSizeAndRotation reads as a PageSizeAndRotation.
			PageOptions pageOptions = PageOptions.PageSize | PageOptions.PageRotation;
			IntPtr hData = GetTrapezePDFPageData(trapezePDF, pageNum, pageOptions, ref size);
			if (hData == IntPtr.Zero) {
				throw new TrapezeException("Failed to get rotation for PDF page.");
			}
			var sizeAndRotation = MakePageSizeAndRotation(hData);
			MIVITIX_Logging.Log.Info(string.Format("Trapeze: Got rotation ({0} degrees clockwise) successfully", sizeAndRotation.Rotation), libCallDepth);
			return sizeAndRotation.Rotation;
		}
		private static PageSizeAndRotation MakePageSizeAndRotation(IntPtr hRaw) {
			// The WinHandle takes ownership of the native block, so it is released after the
			// structure has been copied out.
			using (WinHandle hData = new WinHandle(hRaw)) {
				IntPtr ptr = hData.Lock();
				try {
					// The copied layout must match the native block exactly: the page size in
					// points followed by a short rotation in degrees clockwise.
					return (PageSizeAndRotation)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(PageSizeAndRotation));
				}
				finally {
					hData.Unlock();
				}
			}
		}
		/// <summary>
		/// Gets the scale from the PDF.
		/// </summary>
		/// <param name="pageNum">Index of a 1-based page number.</param>
		/// <param name="libCallDepth">The library call depth of the calling outside function.</param>
		/// <returns>The scale.</returns>
		private PdfScale GetScale(int pageNum, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Getting scale for PDF page {0}", pageNum), libCallDepth);
			PageDataSize size = new PageDataSize(0);
            PageOptions pageOptions = PageOptions.ScaleXml;
			// The error code is cleared first because a zero handle has two meanings here. With no
			// error it means the page has no scale and null is returned; with an error it means
			// the query failed.
			Trapeze.SetLastTrapezeError(0);
			IntPtr hData = GetTrapezePDFPageData(trapezePDF, pageNum, pageOptions, ref size);
			if (hData == IntPtr.Zero) {
				if (Trapeze.GetLastTrapezeErrorCode() != NoError) {
					throw new TrapezeException("Failed to get scale for PDF page.");
                } else {
                    MIVITIX_Logging.Log.Verbose("Trapeze: No scale, page is not calibrated", libCallDepth);
                    return null;
                }
			}
            // The library reports the scale text length in the pointer-sized size field, so it is
            // narrowed back to an int here and used as the character count for MakeScale.
            int charCount = (int)size.Size;
			PdfScale scale = MakeScale(hData, charCount, libCallDepth);
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Got scale ({0}) successfully", scale), libCallDepth);
			return scale;
		}
        private PdfScale MakeScale(IntPtr hRaw, int charCount, int libCallDepth) {
            ++libCallDepth;
            using (WinHandle hData = new WinHandle(hRaw)) {
                IntPtr ptr = hData.Lock();
                try {
                    // The native string is read up to its terminating null and then cut to the
                    // reported length, so trailing bytes past that length never reach PdfScale.
                    // Substring throws if the reported count is longer than the string actually
                    // read.
                    String scaleXml = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptr).Substring(0, charCount);
                    MIVITIX_Logging.Log.Verbose(scaleXml, libCallDepth);
                    return new PdfScale(scaleXml);
                }
                finally {
                    hData.Unlock();
                }
            }
        }

		/// <summary>
		/// Sets the scale for the page.
		/// </summary>
		/// <param name="pageNum">Index of a 1-based page number.</param>
        /// <param name="scale">The scale to set in the calibrated PDF page.</param>
		/// <param name="libCallDepth">The library call depth of the calling outside function.</param>
        private void SetScale(int pageNum, PdfScale scale, int libCallDepth) {
			++libCallDepth;
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Setting scale for PDF page {0} to {1}", pageNum, scale), libCallDepth);
            // A UTF-8 declaration is put in front of the scale fragment, but the text is passed as
            // an ANSI string. The length passed is the character count of the XML.
            string xmlPreamble = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" + Environment.NewLine;
            string xml = xmlPreamble + scale.GetXmlFragment();
            MIVITIX_Logging.Log.Verbose(xml, libCallDepth);
			// The handle holding the XML is freed when the using block ends, after the library
			// call returns.
			using (WinHandle hData = WinHandle.MakeAnsiStringHandle(xml, "PDF scale XML", libCallDepth)) {
				if (!SetTrapezePDFPageData(trapezePDF, pageNum, hData.Handle, xml.Length))
					throw new TrapezeException("Failed to set scale of a PDF page.");
			}
            MIVITIX_Logging.Log.Verbose("Trapeze: Set scale successfully", libCallDepth);
		}

		/// <summary>
		/// Determines if there is a thumbnail image embedded in the specified PDF page.
		/// </summary>
		/// <param name="pageNum">Index of a 1-based page number.</param>
		/// <param name="libCallDepth">The library call depth of the calling outside function.</param>
		/// <returns>true if a thumbnail image embedded in the specified PDF page, false otherwise.</returns>
		private bool HasThumbnail(int pageNum, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Getting DIB thumbnail for PDF page {0}", pageNum), libCallDepth);
			// This starts as true, so if the library wrote nothing, the answer would be true. The
			// error check below is the only protection against trusting that default.
			bool hasThumbnail = true;
			// The error is cleared first because success is judged only by the error code, not by
			// a return value.
			TrapezeException.LastTrapezeErrorCode = NoError;
			GetTrapezePDFPageData(trapezePDF, pageNum, PageOptions.HasThumbnail, ref hasThumbnail);
			if (TrapezeException.LastTrapezeErrorCode != NoError) {
				throw new TrapezeException("Failed to determine if PDF has a thumbnail for a page.");
			}
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: \"Has thumbnail\" is {0}", hasThumbnail), libCallDepth);
			return hasThumbnail;
		}
		private WinHandle GetThumbnailDib(int pageNum, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Getting DIB thumbnail for PDF page {0}", pageNum), libCallDepth);
			DibSize dibSize = new DibSize(0);
			PageOptions pageOptions = PageOptions.ThumbnailDib;
			IntPtr hDib = GetTrapezePDFPageData(trapezePDF, pageNum, pageOptions, ref dibSize);
			if (hDib == IntPtr.Zero) {
				if (TrapezeException.LastTrapezeErrorCode == PasswordRequiredError)
					throw new System.Security.Cryptography.CryptographicException("Password required, the PDF document is encrypted.");
				else
					throw new TrapezeException(string.Format("Failed to get thumbnail DIB for page {0} from PDF document {1}", pageNum, trapezePDF));
			}
			MIVITIX_Logging.Log.Info(string.Format("Trapeze: Got thumbnail DIB ({0}) successfully", hDib), libCallDepth);
			return new WinHandle(hDib);
		}
		private PageAnnotations GetAnnotations(int pageNum, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: retrieving annotations from PDF page {0} at default resolution", pageNum), libCallDepth);
			PageOptions flags = PageOptions.Annotations;
			// Default-constructed info leaves both resolutions at zero and omits ForceResolution,
			// so the library chooses its own resolution.
			return GetAnnotations(pageNum, flags, new AnnotationsInfo(), libCallDepth);
		}
		private PageAnnotations GetAnnotations(int pageNum, int xDotsPer1000Inches, int yDotsPer1000Inches, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: retrieving annotations from PDF page {0} at {1} by {2} dpi", pageNum, xDotsPer1000Inches / 1000.0, yDotsPer1000Inches / 1000.0), libCallDepth);
			// ForceResolution makes the library use the resolution given in info instead of the
			// page's own, so annotation coordinates match an image rendered at that resolution.
			PageOptions flags = PageOptions.ForceResolution | PageOptions.Annotations;
			AnnotationsInfo info = new AnnotationsInfo(xDotsPer1000Inches, yDotsPer1000Inches);
			return GetAnnotations(pageNum, flags, info, libCallDepth);
		}
		private PageAnnotations GetAnnotations(int pageNum, PageOptions flags, AnnotationsInfo info, int libCallDepth) {
			++libCallDepth;
			// A zero handle is a normal result here, meaning the page has no annotations. So
			// failure can only be told apart by resetting the error code before the call and
			// checking it afterwards.
			TrapezeException.LastTrapezeErrorCode = NoError;
			IntPtr hData = GetTrapezePDFPageData(trapezePDF, pageNum, flags, ref info);
			if (TrapezeException.LastTrapezeErrorCode != NoError) {
				throw new TrapezeException("Failed to get annotations from PDF");
			}
			PageAnnotations annotations;
			string message;
			// Pages without annotations get an empty PageAnnotations instead of null, so callers
			// can always call GetXml and Dispose on the result.
			if (hData == IntPtr.Zero) {
				annotations = new PageAnnotations();
				message = "Trapeze: Retrieved annotations successfully - no annotations on page";
			} else {
				// The native block is copied into a managed TrapezeAnnotations value. The byte
				// size comes from info, which the library filled in through the ref parameter.
				annotations = new PageAnnotations((TrapezeAnnotations)System.Runtime.InteropServices.Marshal.PtrToStructure(hData, typeof(TrapezeAnnotations)), info.Size);
				message = string.Format("Trapeze: Retrieved annotations successfully at {0} by {1} dpi (size = {2})", info.xDotsPer1000Inches / 1000.0, info.yDotsPer1000Inches / 1000.0, info.Size);
			}
			MIVITIX_Logging.Log.Verbose(message, libCallDepth);
			return annotations;
		}
		/// <summary>
		/// Multiplies by 1000 and rounds to the nearest integer to preserve three decimal places and apply even rounding, 
        /// because dots per inch can be non-integers and Trapeze stores them as integers.
		/// </summary>
		/// <param name="numerator">The resolution numerator.</param>
		/// <param name="denominator">The resolution denominator.</param>
		/// <returns>The value for x or y needed by the library.</returns>
		private int GetDotsPer1000Inches(int numerator, int denominator) {
			// Math.Round uses banker's rounding by default. For example, 145/2 dpi (72.5) becomes
			// 72500, 300/1 becomes 300000, and a value of exactly 0.5 per 1000 inches rounds to
			// the even neighbour. A zero denominator gives infinity, and its cast to int is not a
			// usable value.
			return (int)Math.Round(1000.0 * numerator / denominator);
		}
		private void SetAnnotations(int pageNum, PageAnnotations annotations, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Setting annotations for PDF page {0}", pageNum), libCallDepth);
			// The annotation handle and its size are passed to the library from the
			// PageAnnotations object; its ownership stays with that object.
			if (!SetTrapezePDFPageAnnotations(trapezePDF, pageNum, annotations.trapezeAnnotations, annotations.size))
				throw new TrapezeException("Failed to set PDF annotations");
			MIVITIX_Logging.Log.Verbose("Trapeze: Set annotations successfully", 1);
		}
		private void ClearAnnotations(int pageNum, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Clearing annotations from PDF page {0}", pageNum), libCallDepth);
			// A null pointer with size 0 removes every annotation on the page.
			if (!SetTrapezePDFPageAnnotations(trapezePDF, pageNum, IntPtr.Zero, 0))
				throw new TrapezeException("Failed to clear PDF annotations");
			MIVITIX_Logging.Log.Verbose("Trapeze: Cleared annotations successfully", 1);
		}
        private static void SetCompression(Options compressionOption, CompressionMethod compressionMethod, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Setting {0} compression for PDF option {1}", compressionMethod, compressionOption), libCallDepth);
			PdfOptionInfo options = new PdfOptionInfo(compressionOption, compressionMethod);
			if (!SetTrapezePDFOptions(ref options))
				throw new TrapezeException(string.Format("Failed to set PDF options {0}", options));
			MIVITIX_Logging.Log.Info("Trapeze: Set compression successfully", libCallDepth);
        }
        private static void SetCompression(Options2 compressionOption, CompressionMethod compressionMethod, int libCallDepth) {
			++libCallDepth;
			MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Setting {0} compression for PDF option {1}", compressionMethod, compressionOption), libCallDepth);
			PdfOptionInfo options = new PdfOptionInfo(compressionOption, compressionMethod);
			if (!SetTrapezePDFOptions(ref options))
				throw new TrapezeException(string.Format("Failed to set PDF options {0}", options));
			MIVITIX_Logging.Log.Info("Trapeze: Set compression successfully", libCallDepth);
		}
        private static void SetColourType(ColourType colourType, int libCallDepth) {
            ++libCallDepth;
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Setting PDF colour type to {0}", colourType), libCallDepth);
            // currentColourType is static, so this cache is shared by every PDFDocument. A colour
            // type set while rendering one document stays in force for the next one, and the
            // native call is skipped when the value is unchanged.
            if (currentColourType == colourType) {
                MIVITIX_Logging.Log.Verbose("Trapeze: No colour change needed.", libCallDepth);
                return;
            }
            // Grey16 is sent to the library as Grey256. The cache then stores Grey256, so every
            // later Grey16 request misses the cache and calls the library again.
            if (colourType == ColourType.Grey16) {
                MIVITIX_Logging.Log.Warning("Trapeze: Colour type Grey16 is invalid, setting colour type to Grey256 instead.", libCallDepth);
                colourType = ColourType.Grey256;
            }
            PdfOptionInfo options = new PdfOptionInfo(colourType);
            if (!SetTrapezePDFOptions(ref options))
                throw new TrapezeException(string.Format("Failed to set PDF options {0}", options));
            // The cache is updated only after the library accepts the option. A failed call leaves
            // the previous value, so the next request tries again.
            currentColourType = colourType;
            MIVITIX_Logging.Log.Verbose("Trapeze: Set PDF colour type successfully", libCallDepth);
        }
        private static void SetDitherMode(DitherMode ditherMode, int libCallDepth) {
            ++libCallDepth;
            MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Setting PDF dither mode to {0}", ditherMode), libCallDepth);
            // currentDitherMode is static and shared by all documents, like currentColourType. A
            // mode is only sent to the library when it differs from the last one that succeeded.
            if (currentDitherMode == ditherMode) {
                MIVITIX_Logging.Log.Verbose("Trapeze: No dither change needed.", libCallDepth);
                return;
            }
            PdfOptionInfo options = new PdfOptionInfo(ditherMode);
            if (!SetTrapezePDFOptions(ref options))
                throw new TrapezeException(string.Format("Failed to set PDF options {0}", options));
            currentDitherMode = ditherMode;
            MIVITIX_Logging.Log.Verbose("Trapeze: Set PDF dither mode successfully", libCallDepth);
        }
        private static void SetPassword(string password, int libCallDepth) {
            ++libCallDepth;
            MIVITIX_Logging.Log.Verbose("Trapeze: Setting PDF password", libCallDepth);
            PdfOptionInfo options = PdfOptionInfo.MakePasswordSetInfo(password);
            if (!SetTrapezePDFOptions(ref options))
                throw new TrapezeException("Failed to set PDF options");
            MIVITIX_Logging.Log.Verbose("Trapeze: Password set successfully", libCallDepth);
        }
        /// <summary>
        /// Closes the PDF document.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            // Once the handle has been closed, the finalizer is suppressed so the handle is not
            // closed a second time.
            GC.SuppressFinalize(this);
        }
        ~PDFDocument() {
            Dispose(false);
        }
        /// <summary>
        /// The disposed flag makes this run only once, whether it is reached from Dispose or from
        /// the finalizer. Logging happens only on the Dispose path, not on the finalizer thread.
        /// </summary>
        private void Dispose(bool disposing) {
            if (disposed)
                return;
            if (disposing)
                MIVITIX_Logging.Log.Verbose(string.Format("Trapeze: Disposing PDF {0}", trapezePDF), 2);
            // The return value of the close call is not checked, so a failed close never throws
            // from Dispose or the finalizer.
            if (!trapezePDF.IsNull)
                CloseTrapezePDF(trapezePDF);
            disposed = true;
        }
        /// <summary>
        /// Extracts API values to select output.
        /// </summary>
        /// <seealso cref="SetTrapezePDFOptions"/>
        private struct PdfOptionInfo {
                /// <summary>
                /// The size must be the first field, and fields must keep this order, because the
                /// structure is marshalled by layout to the native options call.
                /// </summary>
                private short size;
                /// <summary>
                /// Combined bits of Options enum representing which of following option elements to apply.
                /// </summary>
                /// <seealso cref="Options"/>
                private Options optionsToChange;
                // optionsToChange flags.
                /// <summary>
                /// Combined bits of Options enum representing options other than the ones below.
                /// </summary>
                /// <seealso cref="Options"/>
                private Options flags;
                /// <summary>
                /// New PDF colour type option, or undefined if the ColourType bit is off in the optionsToChange field.
                /// </summary>
                private ColourType colourType;  // ushort will do too.
                /// <summary>
                /// New PDF resolution unit option, or undefined if the Resolution bit is off in the optionsToChange field.
                /// </summary>
                private MeasurementUnits resolutionUnit;  // ushort will do too.
                /// <summary>
                /// New PDF resolution option, or undefined if the Resolution bit is off in the optionsToChange field.
                /// </summary>
                private uint resolution;
                /// <summary>
                /// New PDF compression method.
                /// </summary>
                private CompressionMethod compressionMethod;  // this is sneakily used by compressions.
                private string password;  // this is set separately with MakePasswordSetInfo
                private DitherMode ditherMode;  // ushort will do too.
                private Options2 optionsToChange2;  // uint32 will do too.
                private IntPtr compressionOptions;  // Specify options for a specifc compression method.
                private Options2 flags2;  // combined extra_options_flags
                /// <summary>
                /// The password info starts from a zeroed structure, and the Password setter
                /// replaces optionsToChange with OpenPassword only. No other option changes in the
                /// same call.
                /// </summary>
                public static PdfOptionInfo MakePasswordSetInfo(string password) {
                    PdfOptionInfo option = new PdfOptionInfo();
                    option.SetSize();
                    option.Password = password;
                    return option;
                }
                public PdfOptionInfo(Options resolutionOption, uint resolution) {
                    this = new PdfOptionInfo();
                    SetSize();
                    this.optionsToChange = resolutionOption;
                    this.resolution = resolution;
                }
                public PdfOptionInfo(Options compressionOption, CompressionMethod compressionMethod) {
                    this = new PdfOptionInfo();
                    SetSize();
                    this.optionsToChange = compressionOption;
                    this.compressionMethod = compressionMethod;
                }
                public PdfOptionInfo(Options2 compressionOption, CompressionMethod compressionMethod) {
                    this = new PdfOptionInfo();
                    SetSize();
                    // The Options2 flags are only read when UseOptions2 is set in the first flags
                    // field, so both fields are set together here.
                    this.optionsToChange = Options.UseOptions2;
                    this.optionsToChange2 = compressionOption;
                    this.compressionMethod = compressionMethod;
                }
                public PdfOptionInfo(ColourType colourType) {
                    this = new PdfOptionInfo();
                    SetSize();
                    this.optionsToChange = Options.ColourType;
                    this.colourType = colourType;
                }
                public PdfOptionInfo(DitherMode ditherMode) {
                    this = new PdfOptionInfo();
                    SetSize();
                    this.optionsToChange = Options.Dither;
                    this.ditherMode = ditherMode;
                }
                public override string ToString() {
                    StringBuilder builder = new StringBuilder(string.Format("Changing PDF options: {0}", optionsToChange));
                    if (HasCompressionOption())
                        builder.Append(string.Format("; Compression method = {0}", compressionMethod));
                    if ((optionsToChange & Options.ColourType) == Options.ColourType)
                        builder.Append(string.Format("; Colour type = {0}", colourType));
                    if ((optionsToChange & Options.Dither) == Options.Dither)
                        builder.Append(string.Format("; Dither mode = {0}", ditherMode));
                    return builder.ToString();
                }
                private bool HasCompressionOption() {
                    if ((optionsToChange & Options.Compressions) != 0)
                        return true;
                    // Options2 compression bits count only when UseOptions2 is on, which matches
                    // how the library reads optionsToChange2.
                    if ((optionsToChange2 & Options2.Compressions) != 0 && HasOption(Options.UseOptions2))
                        return true;
                    return false;
                }
                public bool HasOption(Options option) {
                    return (optionsToChange & option) == option;
                }
                public bool HasOption2(Options2 option) {
                    // An Options2 flag is reported as present only when UseOptions2 is also set in
                    // optionsToChange.
                    return HasOption(Options.UseOptions2) && (optionsToChange2 & option) == option;
                }
                private void SetSize() {
                    // The size is written into the structure itself; every constructor calls this
                    // after zeroing, so the library receives the full marshalled size.
                    this.size = (short)System.Runtime.InteropServices.Marshal.SizeOf(this);
                }
                private string Password {
                    set {
                        optionsToChange = Options.OpenPassword;
                        password = value;
                    }
                }
        }
        /// <summary>
        /// Export target enumerations.
        /// These indicate what information should be rendered to the DIB and returned by the single export function.
        /// Multiple values can be combined with the OR operator to request multiple output formats simultaneously.
        /// </summary>
        [Flags]
        internal enum PageOptions {
            /// <summary>
            /// Extract all page data.
            /// </summary>
            [Obsolete("This is an Options.ObjectList attribute and should not be used", true)]
            AllPageData = 0x0000,
            /// <summary>
            /// Extract only thumbnails - this is the fastest extraction and requires the least amount of memory.
            /// </summary>
            [Obsolete("This is an Options.ObjectList attribute and should not be used", true)]
            ThumbnailOnly = 0x0001,
            /// <summary>
            /// Extract the DIB or JPEG, text, bookmarks, and thumbnails, skipping the parts that involve decompression and can be slow.
            /// </summary>
            AllButAnnotations = 0x0002,

            /// <summary>
            /// Extract the DIB representation of the page.
            /// </summary>
            Dib = 0x0004,
            /// <summary>
            /// Extract the DIB or JPEG representation of the page.
            /// Extract the DIB representation of the page (requires uncompression).
            /// Without uncompression of a DCT image, only w/o annotations.
            /// </summary>
            DibOrJpeg = 0x0008,
            /// <summary>
            /// Extract the thumbnail as a DIB.
            /// </summary>
            ThumbnailDib = 0x0010,
            /// <summary>
            /// Extract the OCR text.
            /// </summary>
            OcrText = 0x0020,
            /// <summary>
            /// Extract the resolution.
            /// </summary>
            Resolution = 0x0040,
            /// <summary>
            /// Extract bookmarks as structured data.
            /// </summary>
            Bookmarks = 0x0080,
            /// <summary>
            /// Extract bookmarks as an XML string.
            /// </summary>
            XmlBookmarks = 0x0100,
            /// <summary>
            /// Extract the OCR text with font and bounding rectangle information as in XML.
            /// </summary>
            XmlOcrText = 0x0200,
            /// <summary>
            /// Determine if there is a thumbnail.
            /// </summary>
            HasThumbnail = 0x0400,
            /// <summary>
            /// When set, extracts DIB at the resolution in the page's metadata or the default of 96 DPI.
            /// When not set, DIB is extracted at the resolution that best suits the availability of the data, i.e.
            /// if the page contains embedded raster images only, then DIB will be extracted at the resolution of the 
            /// first placed image for best rendering. If the page contains vector graphics, fonts and/or other sort 
            /// of data that can be easily converted to higher resolution, then the DIB is extracted without respect 
            /// to the resolution of the embedded images.
            /// </summary>
            ForceResolution = 0x0800,
            /// <summary>
            /// Extract value if PDF page is signed.
            /// </summary>
            IsSigned = 0x2000,
            /// <summary>
            /// Extract ASN1 encoded data of the signature dict.
            /// </summary>
            SigningData = 0x4000,
            /// <summary>
            /// Extract the width and height of the page in points (1/72 of an inch).
            /// </summary>
            PageSize = 0x8000,
            /// <summary>
            /// Determine if the PDF page is valid.
            /// </summary>
            IsValid = 0x00010000,
            /// <summary>
            /// Extract an error code to be used as an index to an error message string. See the PageInfo enumeration.
            /// </summary>
            PageInfo = 0x00020000,
            /// <summary>
            /// Extract rotation as in TIFF tag.
            /// </summary>
            PageRotation = 0x00040000,
            /// <summary>
            /// Extract annotations. Rectangle redactions, line annotations, ellipses, line arrows, freehand, and text annotations.
            /// </summary>
            Annotations = 0x1000,
			/// <summary>
			/// Extract scale if any in XML.
			/// </summary>
			ScaleXml = 0x00080000,
        }
        /// <summary>
        /// Structure to return dimensions of a PDF page.
        /// </summary>
        private struct AnnotationsInfo {
            /// <summary>
            /// The horizontal target resolution of the extraction in dots per 1000 inches.
            /// </summary>
            public readonly int xDotsPer1000Inches;
            /// <summary>
            /// The vertical target resolution of the extraction in dots per 1000 inches.
            /// </summary>
            public readonly int yDotsPer1000Inches;
            /// <summary>
            /// The library fills this in through the ref parameter with the byte size of the
            /// annotation data. Size narrows it to int.
            /// </summary>
            private IntPtr size;
            public AnnotationsInfo(int xDotsPer1000Inches, int yDotsPer1000Inches) {
                this = new AnnotationsInfo();
                this.xDotsPer1000Inches = xDotsPer1000Inches;
                this.yDotsPer1000Inches = yDotsPer1000Inches;
            }
            public int Size {
                get {
                    return (int)size;
                }
            }
        }
        /// <summary>
        /// Structure to get length of OCR text.
        /// </summary>
        private struct OcrTextSize {
            /// <summary>
            /// The size is pointer-sized to match the library's out value and reports the byte
            /// length of the returned text.
            /// </summary>
            private IntPtr size;
            public OcrTextSize(int size) {
                this.size = (IntPtr)size;
            }
            public int Size {
                get {
                    return (int)size;
                }
            }
        }
        private struct PdfCompactInfo {
            private short size;
            private short flags;  // reserved
            private string srcFileName;  // required
            /// <summary>
            /// Leaving this null makes compaction overwrite the source file in place.
            /// </summary>
            private string destFileName;  // if destFileName==NULL, write directly to srcFileName
            public PdfCompactInfo(string srcFilePath) {
                this = new PdfCompactInfo();
                // The size is taken after all fields are zeroed, because the library uses it to
                // check the structure's layout.
                this.size = (short)System.Runtime.InteropServices.Marshal.SizeOf(this);
                this.flags = 0;
                this.srcFileName = srcFilePath;
                this.destFileName = null;
            }
            public PdfCompactInfo(string srcFilePath, string destFilePath) {
                this = new PdfCompactInfo();
                this.size = (short)System.Runtime.InteropServices.Marshal.SizeOf(this);
                this.flags = 0;
                this.srcFileName = srcFilePath;
                this.destFileName = destFilePath;
            }
        }
    }

    #endregion
}
