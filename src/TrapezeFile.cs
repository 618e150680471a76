using MIVITIX_Logging;
using System;
using System.Runtime.InteropServices;

namespace SelvaRen
{
    public class TrapezeFile
    {
        private string filePath;
        private DocumentTypes documentType;

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern DocumentTypes GetTrapezeDocumentType(string filePath);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern DocumentTypeCapabilities GetTrapezeDocumentTypeCaps(DocumentTypes docType);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern DocumentTypes GetTrapezeDocumentTypeFromExtension(string fileName);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool ConvertTrapezeTIFFToPDF(string sourceFilePath, string destFilePath);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool ConvertTrapezeTIFFToPDFEx(ref ConvertTIFFToPDFInfo convertInfo);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool ConvertTrapezePDFToTIFFEx(ref PdfToTiffConversionInfo conversionInfo);

        [DllImport("Trapeze.dll", SetLastError = true)]
        internal static extern bool ConvertTrapezePDFToTIFF(string sourceFilePath, int pageNo, string destFilePath);

        [DllImport("Trapeze.dll", SetLastError = true)]
        internal static extern bool OCRTrapezeTIFF(string fileName, int replace, IntPtr mustBeNull, IntPtr lParam);

        [DllImport("Trapeze.dll", SetLastError = true)]
        internal static extern bool SaveTrapezeDIB(string filePath, IntPtr pDibData, IntPtr pDib, DocumentTypes documentType, IntPtr mustBeNull);

        #region Public Static Functions

        /// <summary>
        /// Asks the native library for the document type and reads the failure reason to tell a
        /// lock apart from other errors. Throws if the path is null or the file does not exist,
        /// before any native call.
        /// </summary>
        public static bool FileIsLocked(string filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");

            if (!System.IO.File.Exists(filePath))
                throw new System.IO.FileNotFoundException("Failed to determine if file is in use.", filePath);

            // The path is made absolute before it is passed to the native call, so a relative path
            // does not depend on the native side's working directory.
            filePath = System.IO.Path.GetFullPath(filePath);

            Log.Verbose($"Trapeze: Determining if file \"{filePath}\" is locked");

            // A locked file is reported as NoCurrentDocument, so only the last Trapeze error code
            // can separate "locked" from "unreadable".
            DocumentTypes docType = GetTrapezeDocumentType(filePath);

            // Any real document type means the native library could open the file, so it is not
            // locked.
            if (docType != DocumentTypes.NoCurrentDocument)
            {
                Log.Verbose($"Trapeze: File is not locked");
                return false;
            }
            else if (TrapezeException.LastTrapezeErrorCode == ErrorCodes.FileInUse)
            {
                Log.Verbose($"Trapeze: File is locked");
                return true;
            }

            throw new TrapezeException("Failed to determine if file is locked");
        }

        /// <summary>
        /// Returns the detected type of an existing file. NoCurrentDocument is never returned; it
        /// is turned into a TrapezeException.
        /// </summary>
        public static DocumentTypes GetDocumentType(string filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");

            if (!System.IO.File.Exists(filePath))
                throw new System.IO.FileNotFoundException("Failed to determine document type.", filePath);

            filePath = System.IO.Path.GetFullPath(filePath);

            Log.Verbose($"Trapeze: Getting document type of file \"{filePath}\"");
            DocumentTypes docType = GetTrapezeDocumentType(filePath);

            // Check we don't return errors
            if (docType == DocumentTypes.NoCurrentDocument)
            {
                throw new TrapezeException("Failed to get document type");
            }

            Log.Verbose($"Trapeze: Got document type successfully ({docType})");

            return docType;
        }

        /// <summary>
        /// Maps a file extension to a document type. A null extension throws NullReferenceException
        /// at StartsWith, and an unknown extension throws TrapezeException.
        /// </summary>
        public static DocumentTypes GetDocumentTypeFromExtension(string extension)
        {
            Log.Verbose($"Trapeze: Getting document type of extension '{extension}'");

            // Must have the .
            if (!extension.StartsWith("."))
            {
                // For example, "pdf" becomes ".pdf", while ".pdf" is passed on unchanged.
                extension = "." + extension;
            }

            // Pass it to trapeze.dll
            DocumentTypes docType = GetTrapezeDocumentTypeFromExtension(extension);
            if (docType == DocumentTypes.NoCurrentDocument)
            {
                throw new TrapezeException("Failed to get document type");
            }

            Log.Verbose($"Trapeze: Got document type successfully ({docType})");

            return docType;
        }

        public static DocumentTypeCapabilities GetCapabilities(DocumentTypes documentType)
        {
            Log.Verbose($"Trapeze: Getting capabilities for document type '{documentType}'");

            DocumentTypeCapabilities caps = GetTrapezeDocumentTypeCaps(documentType);
            // The native call signals failure by returning AllBits, so that value is never handed
            // back as a real set of capabilities.
            if (caps == DocumentTypeCapabilities.AllBits)
            {
                throw new TrapezeException("Failed to get document type capabilities");
            }

            Log.Verbose($"Trapeze: Got document type capabilities successfully ({caps})");

            return caps;
        }

        /// <summary>
        /// Converts Office file to PDF
        /// </summary>
        /// <param name="sourceFilePath">Absolute or relative path of the source file.</param>
        /// <param name="destFilePath">Absolute or relative path for the destination file, or the same file as the source file.</param>
        public static void ConvertOfficeToPDF(string sourceFilePath, string destFilePath)
        {
            // Each wrapper starts the depth at 1, and every callee adds one before logging, so log
            // entries show how deep in this library they were written.
            var libCallDepth = 1;

            // Office sources go through the same TIFF-to-PDF native call; fromOffice only sets the
            // Office option bit.
            ConvertTIFFToPDF(sourceFilePath, destFilePath, true, false, null, libCallDepth);
        }

        /// <summary>
        /// Converts Office file to PDFA
        /// </summary>
        /// <param name="sourceFilePath">Absolute or relative path of the source file.</param>
        /// <param name="destFilePath">Absolute or relative path for the destination file, or the same file as the source file.</param>
        public static void ConvertOfficeToPDFA(string sourceFilePath, string destFilePath)
        {
            var libCallDepth = 1;

            ConvertTIFFToPDF(sourceFilePath, destFilePath, true, true, null, libCallDepth);
        }

        /// <summary>
        /// Converts bitmap file to PDF
        /// </summary>
        /// <param name="sourceFilePath">Absolute or relative path of the source file.</param>
        /// <param name="destFilePath">Absolute or relative path for the destination file, or the same file as the source file.</param>
        public static void ConvertTIFFToPDF(string sourceFilePath, string destFilePath)
        {
            var libCallDepth = 1;

            ConvertTIFFToPDF(sourceFilePath, destFilePath, false, false, null, libCallDepth);
        }

        /// <summary>
        /// Converts bitmap file to PDFA
        /// </summary>
        /// <param name="sourceFilePath">Absolute or relative path of the source file.</param>
        /// <param name="destFilePath">Absolute or relative path for the destination file, or the same file as the source file.</param>
        public static void ConvertTIFFToPDFA(string sourceFilePath, string destFilePath)
        {
            var libCallDepth = 1;

            ConvertTIFFToPDF(sourceFilePath, destFilePath, false, true, null, libCallDepth);
        }

        /// <summary>
        /// Converts bitmap file to PDF
        /// </summary>
        /// <param name="sourceFilePath">Absolute or relative path of the source file.</param>
        /// <param name="destFilePath">Absolute or relative path for the destination file, or the same file as the source file.</param>
        /// <param name="progressHandler">Callback Function to indicate progress</param>
        /// <returns>True if TIFFToPDF is successful or false is user cancelled</returns>
        public static bool ConvertTIFFToPDFOK(string sourceFilePath, string destFilePath,
            ProgressHandler progressHandler)
        {
            var libCallDepth = 1;

            // Returns false only when the progress handler set Cancel and the native call then
            // reported error 1223. Other failures throw.
            return ConvertTIFFToPDF(sourceFilePath, destFilePath, false, false, progressHandler, libCallDepth);
        }

        /// <summary>
        /// Converts PDF (and possibly RRPDF) files to TIFF files
        /// </summary>
        /// <param name="sourceFilePath">The absolute or relative path of the source file.</param>
        /// <param name="destFilePath">The absolute or relative path of the destination file, or the same file as the source</param>
        [Obsolete("Use the form with a password parameter, passing null as the password")]
        public static void ConvertPDFToTIFF(string sourceFilePath, string destFilePath)
        {
            var libCallDepth = 1;

            // Passing null for noPasswordInRrpdf leaves the no-password option untouched when the
            // output is not RRPDF.
            ConvertFromPdf(sourceFilePath, destFilePath, null, false, null, null, libCallDepth);
        }

        /// <summary>
        /// Converts PDF (and possibly RRPDF) files to TIFF files
        /// </summary>
        /// <param name="sourceFilePath">The absolute or relative path of the source file.</param>
        /// <param name="destFilePath">The absolute or relative path of the destination file, or the same file as the source</param>
        /// <param name="password">The password with which to open the PDF file, or null if the PDF is not password-protected</param>
        public static void ConvertPDFToTIFF(string sourceFilePath, string destFilePath, string password)
        {
            var libCallDepth = 1;

            ConvertFromPdf(sourceFilePath, destFilePath, password, false, null, null, libCallDepth);
        }

        /// <summary> Converts PDF (and possibly RRPDF) files to TIFF files
        /// </summary>
        /// <param name="sourceFilePath">The absolute or relative path of the source file.</param>
        /// <param name="destFilePath">The absolute or relative path of the destination file, or the same file as the source</param>
        /// <param name="password">The password with which to open the PDF file, or null if the source PDF is not password-protected</param>
        /// <param name="progressHandler">Callback Function to indicate progress.  May be null</param>
        public static bool ConvertPDFToTIFFOK(string sourceFilePath, string destFilePath, string password,
            ProgressHandler progressHandler)
        {
            var libCallDepth = 1;

            return ConvertFromPdf(sourceFilePath, destFilePath, password, false, null, progressHandler, libCallDepth);
        }

        /// <summary>
        /// Converts PDF (and possibly RRPDF) files to RRPDF files
        /// </summary>
        /// <param name="sourceFilePath">The absolute or relative path of the source file.</param>
        /// <param name="destFilePath">The absolute or relative path of the destination file, or the same file as the source</param>
        /// <param name="password">The password with which to open the PDF file, or null if the source PDF is not password-protected</param>
        /// <param name="removePassword">True if RRPDF output is to have no password</param>
        /// <param name="progressHandler">Callback Function to indicate progress.  May be null</param>
        public static bool ConvertPDFtoRRPDFOK(string sourceFilePath, string destFilePath, string password,
            bool removePassword, ProgressHandler progressHandler)
        {
            var libCallDepth = 1;

            // removePassword is always sent here, so the RRPDF no-password flag is always written
            // explicitly, whether set or cleared.
            return ConvertFromPdf(sourceFilePath, destFilePath, password, true, removePassword, progressHandler,
                libCallDepth);
        }

        /// <summary>
        /// Converts PDF (and possibly RRPDF) files to RRPDF files with user selectable colour type
        /// </summary>
        /// <param name="sourceFilePath">The absolute or relative path of the source file.</param>
        /// <param name="destFilePath">The absolute or relative path of the destination file, or the same file as the source</param>
        /// <param name="password">The password with which to open the PDF file, or null if the source PDF is not password-protected</param>
        /// <param name="removePassword">True if RRPDF output is to have no password</param>
        /// <param name="pdfColour">The selection from the ColourType enum</param>
        /// <param name="options">PDF options</param>
        /// <param name="progressHandler">Callback Function to indicate progress.  May be null</param>
        public static bool ConvertPDFtoRRPDFOKEx(string sourceFilePath, string destFilePath, string password,
            bool removePassword, ColourType pdfColour, int options, ProgressHandler progressHandler)
        {
            var libCallDepth = 1;

            // The options value is only logged and never reaches the native structure.
            return ConvertFromPdfToRR(sourceFilePath, destFilePath, password, removePassword, pdfColour, options,
                progressHandler, libCallDepth);
        }

        /// <summary>Performs OCR on the specified TIFF file.</summary>
        /// <param name="filePath">The absolute or relative path of the TIFF file</param>
        /// <param name="replaceExisting">If true, then any existing OCR text will be replaced.</param>
        public static void UpdateOCR(string filePath, bool replaceExisting)
        {
            Log.Verbose($"Trapeze: Performing OCR on TIFF \"{filePath}\"");

            // The native function takes an int flag rather than a bool: 1 replaces existing OCR
            // text, 0 keeps it.
            int replace = replaceExisting ? 1 : 0;
            if (!OCRTrapezeTIFF(filePath, replace, IntPtr.Zero, IntPtr.Zero))
            {
                throw new TrapezeException("Failed to perform OCR on TIFF file");
            }

            Log.Verbose($"Trapeze: Performed OCR on TIFF successfully");
        }

        /// <summary>
        /// Locks the DIB handle for the length of the save and always unlocks it, even when the
        /// save throws.
        /// </summary>
        public static void SaveDib(string filePath, WinHandle hDib, DocumentTypes docType)
        {
            var libCallDepth = 1;

            filePath = System.IO.Path.GetFullPath(filePath);

            Log.Verbose($"Trapeze: Saving DIB {hDib} as {docType} to \"{filePath}\"");

            // The locked pointer is only valid until Unlock, so the data pointer taken from it is
            // used only inside the try.
            var pDib = hDib.Lock();
            try
            {
                var pDibData = Trapeze.GetDibData(pDib, libCallDepth);

                // Do it
                SaveDib(filePath, pDib, pDibData, docType);
            }
            finally
            {
                hDib.Unlock();
            }

            Log.Verbose($"Trapeze: Saved DIB successfully");
        }

        #endregion

        #region Public Instance Functions

        /// <summary>
        /// Detects the type at construction, so this throws for missing or unreadable files. The
        /// type is not detected again if the file changes later.
        /// </summary>
        public TrapezeFile(string filePath)
        {
            this.filePath = filePath;
            this.documentType = GetDocumentType(filePath);
        }

        public DocumentTypes DocumentType
        {
            get { return documentType; }
            // The setter overrides the detected type, and the Write and OCR methods switch on
            // whatever value is set here.
            set { documentType = value; }
        }

        public void WriteTiff(string destinationFilePath)
        {
            switch (DocumentType)
            {
                case DocumentTypes.TIFF:
                    // File.Copy without overwrite throws if the destination already exists.
                    System.IO.File.Copy(filePath, destinationFilePath);
                    return;

                case DocumentTypes.PDF:
                    ConvertPDFToTIFF(filePath, destinationFilePath, null);
                    return;

                default:
                    throw new InvalidOperationException(String.Format("Invalid operation for this document type ({0})",
                        DocumentType.ToString()));
            }
        }

        public void WritePdf(string destinationFilePath)
        {
            switch (DocumentType)
            {
                case DocumentTypes.TIFF:
                    ConvertTIFFToPDF(filePath, destinationFilePath);
                    return;

                case DocumentTypes.PDF:
                    System.IO.File.Copy(filePath, destinationFilePath);
                    return;

                default:
                    throw new InvalidOperationException(String.Format("Invalid operation for this document type ({0})",
                        DocumentType.ToString()));
            }
        }

        /// <summary>
        /// Updates the OCR of a TIFF document; or throws InvalidOperationException if the document is not a TIFF
        /// </summary>
        public void UpdateOCR()
        {
            UpdateOCR(false);
        }

        /// <summary>
        /// Replaces any existing OCR; updates the OCR of a TIFF document; or throws InvalidOperationException if the document is not a TIFF
        /// </summary>
        public void UpdateOCR(bool replaceExisting)
        {
            switch (DocumentType)
            {
                case DocumentTypes.TIFF:
                    UpdateOCR(this.filePath, replaceExisting);
                    return;

                case DocumentTypes.PDF:
                    // OCR is only supported for TIFF; a PDF is rejected here before any native
                    // call.
                    throw new InvalidOperationException("Failed to update OCR for PDF document");

                default:
                    throw new InvalidOperationException(
                        string.Format("Failed to update OCR for {0} document", DocumentType));
            }
        }

        #endregion

        #region Private Static Functions

        /// <summary>
        ///     Progress event used for conversion functions (called each page), one for each thread,
        ///     since the native side calls back on the thread that converts
        /// </summary>
        [field: ThreadStatic]
        private static event ProgressHandler progressEvent;

        /// <summary>
        /// Native progress callback. Returning false asks the native side to stop, which is how the
        /// Cancel flag a handler sets becomes a cancellation.
        /// </summary>
        private static bool Trapeze_Progress(short percentComplete, IntPtr progressParam)
        {
            Log.Verbose($"Trapeze: Operation {percentComplete}% complete.");
            ProgressEventArgs args = new ProgressEventArgs(percentComplete);
            // Only the handlers of this thread's conversion see its progress.
            if (progressEvent != null)
            {
                progressEvent(null, args);
            }

            // A new args object is created for each call, so Cancel only affects the page that is
            // currently being reported.
            return !args.Cancel;
        }

        /// <summary>
        /// Turns both paths into absolute paths and wraps any path error as an ArgumentException
        /// naming the bad parameter. Returns true whenever no handler is given.
        /// </summary>
        private static bool ConvertTIFFToPDF(string sourceFilePath, string destFilePath, bool fromOffice,
            bool toPdfA, ProgressHandler progressHandler, int libCallDepth)
        {
            libCallDepth++;

            try
            {
                sourceFilePath = System.IO.Path.GetFullPath(sourceFilePath);
            }
            catch(Exception ex)
            {
                throw new ArgumentException("Please provide the name of a TIFF file to convert.", "sourceFilePath", ex);
            }

            try
            {

                destFilePath = System.IO.Path.GetFullPath(destFilePath);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Please provide a name for the converted PDF file.", "destFilePath", ex);
            }

            string pdfFormat = toPdfA ? "PDF/A" : "PDF";
            Log.Verbose($"Trapeze: Converting TIFF \"{sourceFilePath}\" to {pdfFormat} \"{destFilePath}\"",
                libCallDepth);

            // BurnInAnnotations is always set, which also turns on UseOptions2 so that the native
            // side reads the second flag set.
            var conversionInfo = new ConvertTIFFToPDFInfo(sourceFilePath, destFilePath, fromOffice)
            {
                PdfA = toPdfA,
                BurnInAnnotations = true,
            };

            if (progressHandler != null)
            {
                return ConvertTIFFToPDF(conversionInfo, progressHandler, libCallDepth);
            }
            else
            {
                ConvertTIFFToPDF(conversionInfo, libCallDepth);
                return true;
            }
        }

        private static void ConvertTIFFToPDF(ConvertTIFFToPDFInfo conversionInfo, int libCallDepth)
        {
            libCallDepth++;

            // Do it
            if (!ConvertTrapezeTIFFToPDFEx(ref conversionInfo))
            {
                throw new TrapezeException("Failed to convert TIFF to PDF");
            }

            Log.Verbose($"Trapeze: Converted TIFF successfully", libCallDepth);
        }

        private static bool ConvertTIFFToPDF(ConvertTIFFToPDFInfo conversionInfo, ProgressHandler progressHandler,
            int libCallDepth)
        {
            libCallDepth++;

            // If we have a handler, pass it to the progress...
            progressEvent += progressHandler.Invoke;
            try
            {
                // The delegate is stored in the struct and stays referenced by conversionInfo for
                // the whole synchronous call, so it cannot be collected while native code might
                // still call it.
                conversionInfo.SetProgressDelegate(Trapeze_Progress);
                // Do it
                if (!ConvertTrapezeTIFFToPDFEx(ref conversionInfo))
                {
                    // 1223 is the Win32 "operation cancelled by user" code, which the native side
                    // sets when the progress callback returns false.
                    if (TrapezeException.LastTrapezeErrorCode == ErrorCodes.CancelledByUser)
                    {
                        Log.Info("Trapeze file: TIFF to PDF conversion cancelled", libCallDepth);
                        return false;
                    }

                    throw new TrapezeException("Failed to convert TIFF to PDF");
                }

                Log.Verbose("Trapeze: Converted TIFF successfully", libCallDepth);
                return true;
            }
            finally
            {
                // Remove the event handler
                progressEvent -= progressHandler.Invoke;
            }
        }

        /// <summary>
        /// Shared path for PDF to TIFF and PDF to RRPDF. The noPasswordInRrpdf value is only used
        /// when toRrpdf is true.
        /// </summary>
        private static bool ConvertFromPdf(string sourceFilePath, string destFilePath, string password, bool toRrpdf,
            bool? noPasswordInRrpdf, ProgressHandler progressHandler, int libCallDepth)
        {
            libCallDepth++;
            try
            {
                sourceFilePath = System.IO.Path.GetFullPath(sourceFilePath);
            }
            catch(Exception ex)
            {
                throw new ArgumentException("Please provide the name of a PDF file to convert.", "sourceFilePath", ex);
            }

            try
            {
                destFilePath = System.IO.Path.GetFullPath(destFilePath);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Please provide a name for the converted file.", "destFilePath", ex);
            }

            string destType = toRrpdf ? "RRPDF" : "TIFF";
            Log.Verbose($"Trapeze: Converting PDF \"{sourceFilePath}\" to {destType} \"{destFilePath}\"",
                libCallDepth);

            var conversionInfo = new PdfToTiffConversionInfo(sourceFilePath, destFilePath, password);

            if (toRrpdf)
            {
                // Switching to RRPDF also sets PdfTextToTIFF in optionsToChange without setting it
                // in flags, so that option is explicitly written as cleared.
                conversionInfo.SetToRrpdf(noPasswordInRrpdf);
            }

            if (progressHandler == null)
            {
                ConvertFromPdf(conversionInfo, libCallDepth); // do without signalling
                return true;
            }
            else
            {
                return ConvertFromPdf(conversionInfo, progressHandler, libCallDepth);
            }
        }

        private static bool ConvertFromPdfToRR(string sourceFilePath, string destFilePath, string password,
            bool? noPasswordInRrpdf, ColourType pdfColour, int options, ProgressHandler progressHandler,
            int libCallDepth)
        {
            libCallDepth++;
            try
            {
                sourceFilePath = System.IO.Path.GetFullPath(sourceFilePath);
            }
            catch(Exception ex)
            {
                throw new ArgumentException("Please provide the name of a PDF file to convert.", "sourceFilePath", ex);
            }

            try
            {
                destFilePath = System.IO.Path.GetFullPath(destFilePath);
            }
            catch(Exception ex)
            {
                throw new ArgumentException("Please provide a name for the converted file.", "destFilePath", ex);
            }

            const string destType = "RRPDF";
            Log.Verbose($"Trapeze: Converting PDF \"{sourceFilePath}\" to {destType} \"{destFilePath}\"",
                libCallDepth);

            // The RRPDF path reuses the PDF-to-TIFF structure; SetToRrpdf and ColourType only set
            // mask bits and values inside it.
            var conversionInfo = new PdfToTiffConversionInfo(sourceFilePath, destFilePath, password);
            conversionInfo.SetToRrpdf(noPasswordInRrpdf);
            conversionInfo.ColourType = pdfColour;
            Log.Verbose($"ConvertFromPdfToRR. option:{options}", libCallDepth);

            if (progressHandler == null)
            {
                ConvertFromPdf(conversionInfo, libCallDepth); // do without signalling
                return true;
            }
            else
            {
                return ConvertFromPdf(conversionInfo, progressHandler, libCallDepth);
            }
        }

        private static void ConvertFromPdf(PdfToTiffConversionInfo conversionInfo, int libCallDepth)
        {
            libCallDepth++;

            // Do it
            if (!ConvertTrapezePDFToTIFFEx(ref conversionInfo))
            {
                throw new TrapezeException("Failed to convert PDF");
            }

            Log.Verbose($"Trapeze: Converted PDF successfully", libCallDepth);
        }

        private static bool ConvertFromPdf(PdfToTiffConversionInfo conversionInfo, ProgressHandler progressHandler,
            int libCallDepth)
        {
            libCallDepth++;

            // If we have a handler, pass it to the progress...
            progressEvent += progressHandler.Invoke;
            try
            {
                conversionInfo.SetProgressDelegate(Trapeze_Progress);
                // Do it
                if (!ConvertTrapezePDFToTIFFEx(ref conversionInfo))
                {
                    if (TrapezeException.LastTrapezeErrorCode == ErrorCodes.CancelledByUser)
                    {
                        Log.Info("Trapeze file: Converting PDF cancelled", libCallDepth);
                        return false;
                    }

                    throw new TrapezeException("Failed to convert PDF");
                }

                Log.Verbose("Trapeze: Converted PDF successfully", libCallDepth);
                return true;
            }
            finally
            {
                // Remove the event handler
                progressEvent -= progressHandler.Invoke;
            }
        }


        private static void SaveDib(string filePath, IntPtr pDib, IntPtr pDibData, DocumentTypes docType)
        {
            if (!SaveTrapezeDIB(filePath, pDibData, pDib, docType, IntPtr.Zero))
            {
                // Error 120 is the Win32 "call not implemented" code. For PNG it is taken to mean
                // the image-conversion helper is not available.
                if (docType == DocumentTypes.PNG && TrapezeException.LastTrapezeErrorCode == ErrorCodes.CallNotImplemented)
                {
                    throw new TrapezeException("Failed to save DIB to PNG file; is Image Magick present and configured?");
                }

                throw new TrapezeException("Failed to save DIB to file.");
            }
        }

        #endregion

        #region Trapeze.dll structs

        /// <summary>
        /// Layout must match the native structure field for field, because it is passed by ref. Do
        /// not reorder or insert fields.
        /// </summary>
        struct ConvertTIFFToPDFInfo
        {
            /// <summary>
            /// The native side reads this size, so the constructor fills it from Marshal.SizeOf
            /// rather than using a constant.
            /// </summary>
            private readonly short size; //sizeof(ConvertTIFFToPDFInfo)
            /// <summary>
            /// optionsToChange marks which bits the native side should apply, and flags holds their
            /// values. A bit present in flags but missing from this mask is ignored.
            /// </summary>
            private TiffToPdfOptions optionsToChange;
            private TiffToPdfOptions flags;
            private readonly string sourceTiffPath;
            private readonly string destPdfPath;
            private string xmpProperties;
            private PDFDocument.Options2 optionsToChange2;
            private PDFDocument.Options2 flags2;
            private int xmpPaddingSize;
            private ProgressCallbackDelegate progressDelegate;
            private IntPtr pProgressParam;

            public ConvertTIFFToPDFInfo(string sourceTiffPath, string destPdfPath, bool fromOffice = false)
            {
                // Zeroes every field first, so options, pointers and the delegate start out unset
                // before size is computed.
                this = new ConvertTIFFToPDFInfo();
                this.size = (short) Marshal.SizeOf(this);
                this.sourceTiffPath = sourceTiffPath;
                this.destPdfPath = destPdfPath;

                optionsToChange = TiffToPdfOptions.None;

                if (fromOffice)
                {
                    optionsToChange |= TiffToPdfOptions.Office;
                }
            }

            public void SetProgressDelegate(ProgressCallbackDelegate progressDelegate)
            {
                optionsToChange |= TiffToPdfOptions.ProgressDelegate;
                this.progressDelegate = progressDelegate;
                pProgressParam = IntPtr.Zero;
            }

            public bool OcrText
            {
                set
                {
                    optionsToChange |= TiffToPdfOptions.OcrText;
                    if (value)
                    {
                        flags |= TiffToPdfOptions.OcrText;
                    }
                    else
                    {
                        // The cast back to TiffToPdfOptions is needed because ~ on a ushort enum
                        // gives an int.
                        flags &= ~TiffToPdfOptions.OcrText;
                    }
                }
            }

            public bool PdfA
            {
                set
                {
                    optionsToChange |= TiffToPdfOptions.PdfA;
                    if (value)
                    {
                        flags |= TiffToPdfOptions.PdfA;
                    }
                    else
                    {
                        flags &= ~TiffToPdfOptions.PdfA;
                    }
                }
            }

            public bool Bookmarks
            {
                set
                {
                    // Options2 bits are ignored unless UseOptions2 is set in the first mask, so
                    // every setter for an Options2 bit also sets it.
                    optionsToChange |= TiffToPdfOptions.UseOptions2;
                    optionsToChange2 |= PDFDocument.Options2.TiffBookmarksToPDF;
                    if (value)
                    {
                        flags2 |= PDFDocument.Options2.TiffBookmarksToPDF;
                    }
                    else
                    {
                        flags2 &= ~PDFDocument.Options2.TiffBookmarksToPDF;
                    }
                }
            }

            public bool Thumbnails
            {
                set
                {
                    optionsToChange |= TiffToPdfOptions.UseOptions2;
                    optionsToChange2 |= PDFDocument.Options2.TiffThumbnailsToPDF;
                    if (value)
                    {
                        flags2 |= PDFDocument.Options2.TiffThumbnailsToPDF;
                    }
                    else
                    {
                        flags2 &= ~PDFDocument.Options2.TiffThumbnailsToPDF;
                    }
                }
            }

            public bool BurnInAnnotations
            {
                set
                {
                    optionsToChange |= TiffToPdfOptions.UseOptions2;
                    optionsToChange2 |= PDFDocument.Options2.BurnInAnnotations;
                    if (value)
                    {
                        flags2 |= PDFDocument.Options2.BurnInAnnotations;
                    }
                    else
                    {
                        flags2 &= ~PDFDocument.Options2.BurnInAnnotations;
                    }
                }
            }
        };

        /// <summary>
        /// Passed by ref to the native call, so the field order and types must match the native
        /// layout exactly.
        /// </summary>
        struct PdfToTiffConversionInfo
        {
            private short size; //sizeof(PdfToTiffConversionInfo)
            private PDFDocument.Options optionsToChange;
            private PDFDocument.Options flags;
            private ColourType colourType;
            private MeasurementUnits resolutionUnits;
            private int dotsPer1000;
            private CompressionMethod blackWhiteCompression;
            private CompressionMethod gray256Compression;
            private CompressionMethod rgb24Compression;
            private string openPassword;
            private string sourceFilePath;
            private int pageNum;
            private string destFilePath;
            private ProgressCallbackDelegate progressDelegate; //If NULL, not called otherwise called as each page processed
            private IntPtr pProgressParam; //Not used but still passed back to pProgDel function
            private PDFDocument.DitherMode ditherMode;
            private PDFDocument.Options2 optionsToChange2;
            private CompressionMethod palette2Compression;
            private CompressionMethod gray16Compression;
            private CompressionMethod palette16Compression;
            private CompressionMethod palette256Compression;
            private IntPtr compressionOptions; //Lead by compression option type
            private PDFDocument.Options2 optionFlags2;
            private int firstTextPageNo;
            private int lastTextPageNo;
            private int textPageListCount;
            private IntPtr textPageList;

            /// <summary>
            /// Password can be null
            /// </summary>
            /// <param name="sourceFilePath"></param>
            /// <param name="destFilePath"></param>
            /// <param name="password"></param>
            public PdfToTiffConversionInfo(string sourceFilePath, string destFilePath, string password)
            {
                this = new PdfToTiffConversionInfo();
                this.size = (short) Marshal.SizeOf(this);
                this.sourceFilePath = sourceFilePath;
                this.destFilePath = destFilePath;
                // Page 0 is set explicitly rather than picking a single page.
                this.pageNum = 0;
                SetPassword(password);
            }

            public void SetProgressDelegate(ProgressCallbackDelegate progressDelegate)
            {
                this.progressDelegate = progressDelegate;
                pProgressParam = IntPtr.Zero;
            }

            public void SetToRrpdf(bool? removePassword)
            {
                optionsToChange |= PDFDocument.Options.RapidRedactPDF;
                optionsToChange |= PDFDocument.Options.PdfTextToTIFF;
                if (removePassword != null)
                {
                    SetOption(PDFDocument.Options.NoPasswordInRapidRedactPDF, (bool) removePassword);
                }
            }

            public ColourType ColourType
            {
                set
                {
                    optionsToChange |= PDFDocument.Options.ColourType;
                    colourType = value;
                }
            }

            private void SetPassword(string password)
            {
                if (password == null)
                {
                    // With no password, the OpenPassword bit is cleared from the mask and
                    // openPassword stays null.
                    optionsToChange &= ~PDFDocument.Options.OpenPassword;
                    return;
                }

                optionsToChange |= PDFDocument.Options.OpenPassword;

                openPassword = password;
            }

            private void SetOption(PDFDocument.Options option, bool value)
            {
                optionsToChange |= option;

                if (value)
                {
                    this.flags |= option;
                }
                else
                {
                    this.flags &= ~option;
                }
            }
        };

        /// <summary>
        /// External callback function definition - if return value is FALSE, document->Close() is called followed by document->Delete() - see usage below.
        /// Supplied percentComplete will be 0 to 100 inclusive.
        /// </summary>
        private delegate bool ProgressCallbackDelegate(short percentComplete, IntPtr pProgressParam);

        /// <summary>
        /// The values are bits of the native options word; UseOptions2 sits in the top bit apart
        /// from the others.
        /// </summary>
        [Flags]
        internal enum TiffToPdfOptions : ushort
        {
            None = 0x0000,
            PdfA = 0x0001, //convert to ISO 19005-1:2005 PDFA (i.e. without transparency)
            OcrText = 0x0002, //overlay OCRText
            XmpProperties = 0x0004, //Use XMP properties
            Unicode = 0x0008, //Unicode strings are UTF-8 char strings (works with Unicode XmpProperties string)
            XmpPaddingSize = 0x0010, //Use XmpPadding (sizeof additional XML characters to add to XMP (min 2024 bytes, max 1,000,000)
            ProgressDelegate = 0x0020,
            Office = 0x0040, //Convert with Office specific settings in mind
            UseOptions2 = 0x8000, //set this bit to use the uint flags2 options - otherwise it's ignored
        }

        #endregion
    }
}
