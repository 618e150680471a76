namespace SelvaRen
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;
    
    using MIVITIX_Logging;
    using SelvaRen.Notifications;
    using SelvaRen.TrapezeProperties;

    /// <summary>
    /// User control used to provide an interface to Trapeze functionalities from C# code.
    /// </summary>
    public partial class TrapezePlugin : UserControl
    {
        /// <summary>
        /// Constant value used internally to select all items in a collection.
        /// </summary>
        internal const int MultipleSelected = -1;

        private const int MessageSucceeded = -1;
        private const int ErrorFileNotFound = ErrorCodes.FileNotFound;
        private const int ErrorInvalidParameter = ErrorCodes.InvalidParameter;
        private const int ErrorBusy = ErrorCodes.Busy;
        private const int ErrorAlreadyExists = 183;
        private const int ErrorCancelled = ErrorCodes.CancelledByUser;
        private const int ErrorNoCurrentDocument = ErrorCodes.NoDocumentOpen;
        private const int ErrorCannotSaveMultiPageDocument = ErrorCodes.InvalidImageType;
        private const int ErrorCommandDisabled = ErrorCodes.CallDisabled;
        private const int ErrorUnlicensedOperation = 0x2000028;

        private const short PopupLocationLeft = 1;
        private const short PopupLocationTop = 2;

        private const int SelectFlagDeselect = 1;
        private const int SelectFlagExtendSelection = 2;
        private const int SelectFlagScrollIntoView = 4;

        private const int MessageBarDisabledFlag = 1;

        private const PreferencesPanes AlwaysShownPreferencesPanes = (PreferencesPanes)0x40;

        /// <summary>
        /// The Trapeze object that initialised this plugin.
        /// </summary>
        private Trapeze _trapeze;

        /// <summary>
        /// Handle to the plug-in's Trapeze window.
        /// Initial value is Zero.
        /// </summary>
        private IntPtr _hPluginWindow = IntPtr.Zero;

        /// <summary>
        /// Type of the current document loaded in Trapeze, determined according to the file the user most recently opened.
        /// Initial value is DocumentTypes.NoCurrentDocument.
        /// </summary>
        private DocumentTypes _typeOfCurrentDocument = DocumentTypes.NoCurrentDocument;

        /// <summary>
        /// Set to true if a \"page changing\" notification has been received but the corresponding
        /// \"page changed\" notification has not yet been received.
        /// Initial value is false.
        /// </summary>
        private bool _pageChanging = false;

        /// <summary>
        /// Set to false after receiving a notification that a save failed, true otherwise.
        /// Used to generate a return value for the plugin's Save() method. 
        /// Initial value is true.
        /// </summary>
        private bool _lastSaveCommandSucceeded = true;

        /// <summary>
        /// The notification currently being handled.
        /// </summary>
        private PluginNotification _currentNotification = null;

        #region ============= Initialising / shutting down the TrapezePlugin =============

        #region ~~~~~~ DllImports ~~~~~~

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern IntPtr CreateTrapezeWindow(WindowStyle style, int left, int top, int width, int height, IntPtr parent, int id);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool DestroyTrapezeWindow(IntPtr hTrapezeWindow);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool SetTrapezeLicense(string customer, string location, string key);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool SetTrapezeWindowPrefsRoot(string prefsRoot);

        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool SetTrapezeIniFile(string iniFilePath);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyMenu(WinMenuHandle hMenu);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, int lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref int value);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, string lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, IntPtr value);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref GetStringPropertyInfo lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, string wParam, Variant lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, TrapezeColour colour);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref TrapezeColour colour);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref WinRect rectangle);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref SystemTime systemTime);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref WinPoint point);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref WinHandle handle);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref WinMenuHandle handle);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref ResolutionScale resolutionScale);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref TiffDocument.ResolutionScale resolutionScale);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref RectangleRedactionInfo redactionInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref RectangleAnnotationInfo annotationInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref PictureAnnotationInfo annotationInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref GetAnnotationGroupsInfo groupsInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref SetAnnotationGroupsInfo groupsInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref TrapezeAnnotationPropertyInfo propsInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref ExemptionCodeActionInfo actionInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref ToolPopupLocation location);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref AppendDocumentInfo appendInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, PreferencesPanes panes, IntPtr parent);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref FileOpenInfo fileInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref TrapezeExemptionCodes tpzExemptionCodes);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, ref WinPoint point, ref TrapezeExemptionCodes tpzExemptionCodes);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref AppendDibInfo appendDibInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref OcrInfoRec ocrInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref OcrTextDataRec ocrText);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref Trapeze.BarcodeFindInfo barcodeFindInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref AnnotationTypes annotationType);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, ref int wParam, ref TrapezeAnnotations annotations);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, TrapezeAnnotations annotations);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, ref AnnotationsInfo annotationsInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, int wParam, AnnotationsInfo annotationsInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWindow, int message, short wParam, IntPtr hParentWindow);
        #endregion ~~~~~~ DllImports ~~~~~~

        /// <summary>
        /// Initialises the <see cref="TrapezePlugin"/> with information required to create the plugin's Trapeze window 
        /// and load the shared settings.
        /// </summary>
        /// <param name="licenceCustomer">The name key of the licensed customer.</param>
        /// <param name="licenceLocation">The name of the licensed location.</param>
        /// <param name="licenceKey">The key code to activate the customer-location licence used on this machine.</param>
        /// <param name="iniFilePath">
        /// The path of the <c>Trapeze.ini</c> file with respect to the directory containing the executing assembly.
        /// </param>
        /// <param name="preferencesRegistryRoot">A string containing a registry path to a key, usually the product name.  Use null (Nothing in VB) for default.</param>
        /// <param name="productName">The name of the product using the plugin.</param>
        /// <exception cref="TrapezeException">Thrown if the paths cannot be set, or the licence cannot be set, or the plugin's Trapeze window cannot be created.</exception>
        public void Initialise(string licenceCustomer, string licenceLocation, string licenceKey, string iniFilePath, string preferencesRegistryRoot, string productName)
        {
            if (licenceKey == null)
                { throw new ArgumentNullException(nameof(licenceKey), "A valid licence key is required to create the Plug-in"); }
            SetLicence(licenceCustomer, licenceLocation, licenceKey, 1);
            var trapeze = new Trapeze(null, null, null, productName);
            Initialise(iniFilePath, preferencesRegistryRoot, trapeze, 1);
        }

        public bool IsInitialised => (_hPluginWindow != IntPtr.Zero);

        /// <summary>
        /// Initialises the <see cref="TrapezePlugin"/> with information required to create the plugin's Trapeze window
        /// and load the shared settings.
        /// </summary>
        /// <param name="iniFilePath">The path of the <c>Trapeze.ini</c> file with respect to the directory containing the executing assembly.</param>
        /// <param name="preferencesRegistryRoot">A string containing a registry path to a key, usually the product name.  Use null (Nothing in VB) for default.</param>
        /// <param name="trapeze">The <see cref="Trapeze"/> object calling this method.</param>
        /// <param name="libCallDepth">The number of layers of Trapeze-calling methods currently executing.</param>
        /// <exception cref="TrapezeException">Thrown if the paths cannot be set or the plugin's Trapeze window cannot be created.</exception>
        internal void Initialise(string iniFilePath, string preferencesRegistryRoot, Trapeze trapeze, int libCallDepth)
        {
            ++libCallDepth;
            if (iniFilePath != null) SetIniFilePath(iniFilePath, libCallDepth);
            if (preferencesRegistryRoot != null) SetPreferencesRegistryRoot(preferencesRegistryRoot, libCallDepth);
            CreateTrapezePluginWindow(libCallDepth);
            _trapeze = trapeze;
            Log.Info(@"Trapeze: Trapeze plugin initialised", libCallDepth);
        }

        /// <summary>
        /// Shuts down the plugin by destroying the plugin's Trapeze window.
        /// </summary>
        public void ShutDown()
        {
            DestroyTrapezePluginWindow();
            Log.Info(@"Trapeze: Trapeze plug-in has shut down", 1);
        }
        #endregion ============= Initialising / shutting down the TrapezePlugin =============

        #region ============= Logging =============

        /// <summary>
        /// Turns logging off.
        /// </summary>
        public void DisableLogging()
        {
            _trapeze.DisableLogging(1);
        }
        #endregion ============= Logging =============

        #region ============= Window handle =============

        /// <summary>
        /// Handle to the plug-in's Trapeze window.
        /// </summary>
        public IntPtr HWnd => _hPluginWindow;
        #endregion ============= Window handle =============

        #region ============= Open and close =============

        /// <summary>
        /// Opens the document that matches the specified file path.
        /// </summary>
        /// <param name="filePath">The local path of the file to be opened</param>
        /// <param name="readOnly">True if the file should be opened in read-only mode, or false if it can be modified</param>
        /// <param name="pageNum">The one-based page-number at which to display the opened file.</param>
        /// <exception cref="TrapezeException">Thrown if the file could not be opened.</exception>
        /// <exception cref="ArgumentException">Thrown if the filePath is null or empty.</exception>
        public void Open(string filePath, bool readOnly, int pageNum)
        {
            Log.Verbose($@"Trapeze: Opening file ""{filePath}"" at page {pageNum}, read-only = {readOnly}");
            if (string.IsNullOrEmpty(filePath))
                { throw new ArgumentException(@"Please provide a path to the file to be opened.", nameof(filePath)); }
            var fileInfo = new FileOpenInfo(filePath, readOnly, pageNum);
            if (SendMessage(TrapezeMessage.OpenFile, 0, ref fileInfo) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to open file."); }
            _typeOfCurrentDocument = unchecked((DocumentTypes)(short)Get(TrapezeProperty.DocumentTypeOfOpenFile, 0));
            Log.Info($@"Trapeze: Opened file successfully, type = {_typeOfCurrentDocument}");
        }

		[Obsolete(@"This method has been renamed to OpenOk, matching the ReSharper naming rules.")]
		public bool OpenOK(string documentId, bool readOnly, int pageNum)
		{
			return OpenOk(documentId, readOnly, pageNum);
		}

        /// <summary>
        /// Opens the document that matches the specified local path or specified repository reference.
        /// </summary>
        /// <param name="documentId">The local path of the file to be opened, or the ID of the file in the repository to be opened.</param>
        /// <param name="readOnly">True if the file should be opened in read-only mode, or false if it can be modified</param>
        /// <param name="pageNum">The one-based page-number at which to display the opened file.</param>
        /// <returns><c>true</c> if the document was opened, or false if the user cancelled the open.</returns>
        /// <exception cref="TrapezeException">Thrown if the file could not be opened.</exception>
        /// <exception cref="ArgumentException">Thrown if the documentId is null or empty.</exception>
        public bool OpenOk(string documentId, bool readOnly, int pageNum)
        {
            Log.Verbose($@"Trapeze: Opening document ""{documentId}""");
            if (string.IsNullOrEmpty(documentId))
                { throw new ArgumentException(@"Please provide a document ID or a path to the file to be opened.", nameof(documentId)); }
            var fileInfo = new FileOpenInfo(documentId, readOnly, pageNum);
            int result = SendMessage(TrapezeMessage.OpenFile, 0, ref fileInfo);
            if (result != MessageSucceeded)
            {
                if (result == ErrorCancelled)
                {
                    Log.Info(@"Trapeze: Document not opened, open was cancelled");
                    return false;
                }
                throw new TrapezeException(@"Failed to open file.");
            }
            _typeOfCurrentDocument = unchecked((DocumentTypes)(short)Get(TrapezeProperty.DocumentTypeOfOpenFile, 0));
            Log.Info($@"Trapeze: Opened file successfully, type = {_typeOfCurrentDocument}");
            return true;
        }

        /// <summary>
        /// Creates an empty (new) TIFF file and places it in the plugin's Trapeze window.
        /// </summary>
        /// <param name="title">The suggested document title</param>
        /// <exception cref="TrapezeException">Thrown if a TIFF document could not be created.</exception>
        /// <exception cref="ArgumentNullException">Thrown if the specified title is null.</exception>
        public void CreateTiff(string title)
        {
            Log.Verbose($@"Trapeze: Creating a new TIFF document, title = ""{title}"".");
            if (title == null) { throw new ArgumentNullException(nameof(title), @"Please provide a title for the new TIFF."); }
            if (SendMessage(TrapezeMessage.CreateTiff, 0, title) != MessageSucceeded)
            { throw new TrapezeException(@"Failed to create TIFF document."); }
			_typeOfCurrentDocument = DocumentTypes.TIFF;
			Log.Info(@"Trapeze: Created TIFF document successfully.");
        }

        /// <summary>
        /// Closes the current document.
        /// </summary>
        /// <param name="promptToSave">If true prompts the user to confirm on closing a file with unsaved changes</param>
        /// <returns>True if the document was closed (or no document was open), otherwise false.</returns>
        /// <exception cref="TrapezeException">Thrown if the document could not be closed for a reason other than the user cancelling the close.</exception>
        public bool CloseDocument(bool promptToSave)
        {
            var logText = $@"Trapeze: Closing document, prompt to save = {promptToSave}";
            Log.Verbose(logText);
            var succeeded = false;
            int saveBoolean = promptToSave ? -1 : 0;
            int result = SendMessage(TrapezeMessage.CloseFile, saveBoolean, 0);
            if (result == MessageSucceeded
             || result == ErrorNoCurrentDocument)
            {
                _typeOfCurrentDocument = DocumentTypes.NoCurrentDocument;
                logText = @"Trapeze: Closed document successfully.";
                succeeded = true;
            }
            else if (result == ErrorCancelled)
            {
                logText = @"Trapeze: Document not closed, cancelled by user";
            }
            else
            {
                throw new TrapezeException(@"Failed to close document.");
            }
            Log.Verbose(logText);
            return succeeded;
        }

        /// <summary>
        /// Saves the current document by executing the Trapeze save command.
        /// </summary>
        /// <returns>True if the document was saved succesfully, otherwise false.</returns>
        /// <exception cref="TrapezeException">Thrown if the save command could not be executed.</exception>
        public bool Save()
        {
            Log.Verbose(@"Trapeze: Saving current document.");
            if (!Execute(Command.SaveFile, true) || !_lastSaveCommandSucceeded)
            {
                Log.Info(@"Trapeze: Document not saved: Save command failed.");
                return false;
            }
            _typeOfCurrentDocument = unchecked((DocumentTypes)(short)Get(TrapezeProperty.DocumentTypeOfOpenFile, 0));
            Log.Info($@"Trapeze: Saved document, type is ""{_typeOfCurrentDocument}""");
            return true;
        }

		/// <summary>
        /// Saves the current document with the specified filename.
        /// </summary>
        /// <param name="filePath">The path name of the file to be saved</param>
        /// <returns>True if the document was saved, or false if the user cancelled the save.</returns>
        /// <exception cref="TrapezeException">Thrown if the document could not be saved.</exception>
		public bool SaveAs(string filePath)
		{
            var logText = $@"Trapeze: Saving document as ""{filePath}"".";
            Log.Verbose(logText);
			bool saved;
            int result = SendMessage(TrapezeMessage.SaveAs, 0, filePath);
            switch (result)
            {
                case MessageSucceeded:
                    logText = "Trapeze: Document saved successfully";
                    saved = true;
                    break;

                case ErrorCancelled:
                    logText = "Trapeze: Document not saved, cancelled by user";
                    saved = false;
                    break;

                default:
				    throw new TrapezeException($@"Failed to save document as {filePath}");
			}
            Log.Verbose(logText);
			return saved;
		}

		/// <summary>
		/// Calls the 1-argument version of this method and sets <paramref name="cancelledByUser"/>
		/// to true if the user cancelled the save.
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="cancelledByUser"></param>
		public void SaveAs(string filePath, out bool cancelledByUser)
		{
			cancelledByUser = !SaveAs(filePath);
		}

		/// <summary>
        /// The type of file to save a redacted document as.
        /// </summary>
        public DocumentTypes DocumentSaveType
        {
            get { return unchecked((DocumentTypes)(short)Get(TrapezeProperty.DocumentSaveType, 1)); }
            set { Set(TrapezeProperty.DocumentSaveType, (int)(short)value, 1); }
        }

        public void WriteFile(string filePath)
        {
            if (filePath == null) { throw new ArgumentNullException(nameof(filePath)); }
            if (SendMessage(TrapezeMessage.WriteFile, 0, filePath) != MessageSucceeded)
            { throw new TrapezeException($@"Failed to save working copy to ""{filePath}"""); }
            Log.Info($@"Trapeze: Saved working copy to {filePath}");
        }

        public bool WriteFile(string filePath, DocumentTypes documentType)
        {
            if (filePath == null)
                { throw new ArgumentNullException(nameof(filePath), @"Please provide a path for a copy of the current document to be written."); }
            Log.Verbose($@"Trapeze: Writing current document as {documentType} to ""{filePath}""");
            var documentTypeCode = (short)documentType;
            int result = SendMessage(TrapezeMessage.WriteFileAsType, documentTypeCode, filePath);
            switch (result)
            {
                case MessageSucceeded:
                    Log.Info(@"Trapeze: Wrote document successfully");
                    return true;

                case ErrorCancelled:
                    Log.Info(@"Trapeze: Writing document cancelled by user");
                    return false;

                case ErrorCannotSaveMultiPageDocument:
                    throw new InvalidOperationException($@"Cannot write a multi-page document in {documentType} format");

                default:
                    throw new TrapezeException(@"Failed to write file.");
            }
        }

        public bool SendByEmail(string title)
        {
            if (title == null) { throw new ArgumentNullException(nameof(title), @"Please supply a file name to be used when sending the document by email."); }
            Set(TrapezeProperty.EmailFileName, title, 1);
            return Execute(Command.SendDocument, true);
        }

        /// <summary>
        /// Determines flags used when displaying the print dialog through the TrapezePlugin.Print method.
        /// </summary>
        /// <seealso cref="Print(TrapezePlugin.PrintDialogFlags)"/>
        /// <seealso cref="Print(TrapezePlugin.PrintDialogFlags, out bool)"/>
        [Flags]
        public enum PrintDialogFlags
        {
            None = 0x0,
            HidePrintBookmarkFoldersCheckbox = 0x01,
            DisablePrintBookmarkFoldersCheckbox = 0x02,
            CheckPrintBookmarkFoldersCheckbox = 0x04,

            HidePrintAnnotationsCheckbox = 0x20,
            DisablePrintAnnotationsCheckbox = 0x08,
            CheckPrintAnnotationsCheckbox = 0x10,

            [Obsolete("This value has been renamed to HidePrintBookmarkFoldersCheckbox, matching the ReSharper naming rules.")]
            Hide_PrintBookmarkFolders_Checkbox = HidePrintBookmarkFoldersCheckbox,
            [Obsolete("This value has been renamed to DisablePrintBookmarkFoldersCheckbox, matching the ReSharper naming rules.")]
            Disable_PrintBookmarkFolders_Checkbox = DisablePrintBookmarkFoldersCheckbox,
            [Obsolete("This value has been renamed to CheckPrintBookmarkFoldersCheckbox, matching the ReSharper naming rules.")]
            Check_PrintBookmarkFolders_Checkbox = CheckPrintBookmarkFoldersCheckbox,

            [Obsolete("This value has been renamed to HidePrintAnnotationsCheckbox, matching the ReSharper naming rules.")]
            Hide_PrintAnnotations_Checkbox = HidePrintAnnotationsCheckbox,
            [Obsolete("This value has been renamed to DisablePrintAnnotationsCheckbox, matching the ReSharper naming rules.")]
            Disable_PrintAnnotations_Checkbox = DisablePrintAnnotationsCheckbox,
            [Obsolete("This value has been renamed to CheckPrintAnnotationsCheckbox, matching the ReSharper naming rules.")]
            Check_PrintAnnotations_Checkbox = CheckPrintAnnotationsCheckbox,
        }

        /// <summary>
        /// Displays the print dialog.
        /// </summary>
        /// <param name="flags">Flags determining how the print dialog is displayed.</param>
        /// <returns>True if the document was printed successfully, otherwise false.</returns>
        /// <exception cref="TrapezeException">Thrown if the print dialog could not be displayed.</exception>
        public bool Print(PrintDialogFlags flags)
        {
            int result = SendMessage(TrapezeMessage.DisplayPrintDialog, (int)flags, 0);
            if (result == MessageSucceeded)
            {
                Log.Info(@"Trapeze: Printed document");
                return true;
            }
            if (result == ErrorCancelled)
            {
                Log.Verbose(@"Trapeze: User cancelled printing of document");
                return false;
            }
            throw new TrapezeException(@"Failed to display the print dialog");
        }

		/// <summary>
		/// Calls the 1-arg version of this method and sets <paramref name="cancelledByUser" />
		/// to true if the user cancelled printing.
		/// </summary>
		/// <param name="flags"></param>
		/// <param name="cancelledByUser"></param>
		public void Print(PrintDialogFlags flags, out bool cancelledByUser)
		{
			cancelledByUser = !Print(flags);
		}

        public void AppendDocument(string filePath, bool forceCompression)
        {
            if (filePath == null) { throw new ArgumentNullException(nameof(filePath)); }
            Log.Verbose($@"Trapeze: Appending document file ""{filePath}"" (force compression = {forceCompression})");
            int forceBoolean = forceCompression ? -1 : 0;
            if (SendMessage(TrapezeMessage.AppendDocument, forceBoolean, filePath) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to append document"); }
            Log.Info(@"Trapeze: Appended document successfully");
        }

        public void AppendDocument(string filePath, bool forceCompression, bool undoAble)
        {
            if (filePath == null) { throw new ArgumentNullException(nameof(filePath)); }
            Log.Verbose($@"Trapeze: Appending document file ""{filePath}"" (force compression = {forceCompression}, undo-able = {undoAble})");
            var appendInfo = new AppendDocumentInfo(filePath, forceCompression, undoAble);
            if (SendMessage(TrapezeMessage.AppendDocumentEx, 0, ref appendInfo) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to append document"); }
            Log.Info(@"Trapeze: Appended document successfully");
        }

        /// <summary>
        /// Specifies how a toolbar drop-down menu is to be shown.
        /// </summary>
        /// <param name="toolPopupName">Name of the tool popup button to change.</param>
        /// <param name="top">Displays the named toolbar popup menu with its top aligned with the bottom of the toolbar.</param>
        /// <param name="offset">A signed horizontal offset; a positive value is a displacement to the right, and a negative value is a displacement to the left.</param>
        /// <exception cref="TrapezeException">Thrown if the popup menu location could not be set.</exception>
        /// <exception cref="ArgumentNullException">Thrown if the menu name is null.</exception>
        public void SetToolPopupLocation(string toolPopupName, bool top, short offset)
        {
            if (toolPopupName == null) { throw new ArgumentNullException(nameof(toolPopupName)); }
            Log.Verbose($@"Trapeze: Setting tool popup ""{toolPopupName}"" location (top = {top}, offset = {offset})");
            short toolPopupLocation = (top ? PopupLocationTop : PopupLocationLeft);
            var location = new ToolPopupLocation(toolPopupName, toolPopupLocation, offset);
            if (SendMessage(TrapezeMessage.SetToolPopupLocation, 0, ref location) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to set tool popup location"); }
            Log.Info(@"Trapeze: Set tool popup location successfully");
        }

        public WinHandle GetDib()
        {
            var dib = new WinHandle();
            if (SendMessage(TrapezeMessage.GetDIB, true, ref dib) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get DIB {0}"); }
            Log.Verbose($@"Trapeze: Got DIB {dib}");
            return dib;
        }

        public WinPoint GetDibSize()
        {
            return Get(TrapezeProperty.DibSize, 1);
        }

        public void AppendDib(WinHandle dib)
        {
            var info = new AppendDibInfo(dib);
            AppendDib(ref info, 1);
        }

        public void AppendDib(WinHandle dib, WinHandle ocrText, int ocrTextSize)
        {
            var info = new AppendDibInfo(dib, ocrText, ocrTextSize);
            AppendDib(ref info, 1);
        }

        private void AppendDib(ref AppendDibInfo info, int libCallDepth)
        {
            ++libCallDepth;
            if (SendMessage(TrapezeMessage.AppendDIB, 0, ref info) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to append DIB {info}"); }
            Log.Verbose($@"Trapeze: Appended DIB {info}", libCallDepth);
        }

        public OcrText OcrPage(int pageNum)
        {
            Log.Verbose($@"Trapeze: OCRing page {pageNum}");
            OcrFlags flags = OcrFlags.None;
            var info = new OcrInfoRec(pageNum, flags);
            if (SendMessage(TrapezeMessage.OcrPage, 0, ref info) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get OCR text"); }
            var ocrText = new OcrText(info);
            Log.Info($@"Trapeze: OCRed and got OCR text successfully: ""{ocrText}""");
            return ocrText;
        }

        public OcrText GetOcrText(int pageNum)
        {
            Log.Verbose($@"Trapeze: getting OCR text for page {pageNum}");
            var info = new OcrTextDataRec();
            if (SendMessage(TrapezeMessage.GetOcrText, pageNum, ref info) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get OCR text"); }
            var ocrText = new OcrText(info);
            Log.Info($@"Trapeze: got OCR text successfully: ""{ocrText}""");
            return ocrText;
        }

        /// <summary>
        /// Sets the OCR text for a page
        /// </summary>
        /// <param name="pageNum">Page number</param>
        /// <param name="ocrText">OCR text</param>
        /// <exception cref="TrapezeException">Thrown if the ocr text could not be set.</exception>
        public void SetOcrText(int pageNum, OcrText ocrText)
        {
            var info = new OcrTextDataRec(ocrText);
            if (SendMessage(TrapezeMessage.SetOcrText, pageNum, ref info) != MessageSucceeded)
            { throw new TrapezeException($@"Failed to set {ocrText} for page {pageNum}."); }
            Log.Verbose($@"Trapeze: Set {ocrText} for page {pageNum}.");
        }

        /// <summary>
        /// Clears all the OCR text in the current document.
        /// </summary>
        /// <exception cref="TrapezeException">Thrown if the ocr text could not be cleared.</exception>
        public void ClearOcrText()
        {
            if (SendMessage(TrapezeMessage.SetOcrText, 0, IntPtr.Zero) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to clear OCR text from current document"); }
            Log.Verbose(@"Trapeze: Cleared OCR text from current document successfully.");
        }

        public ICollection<Barcode> GetBarcodes(int pageNum)
        {
            Log.Verbose($@"Trapeze: getting barcodes on page {pageNum}");
            var info = new Trapeze.BarcodeFindInfo(Trapeze.AllBarcodes)
            {
                PageNum = pageNum
            };

            if (SendMessage(TrapezeMessage.FindBarcodes, pageNum, ref info) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get barcodes"); }
            try
            {
                Log.Info(@"Trapeze: got barcodes successfully");
                return Trapeze.GetBarcodesFromTpzBarcodes(info.FoundBarcodes);
            }
            finally
            {
                if (!Trapeze.DestroyTrapezeBarcodes(info.FoundBarcodes))
                    { Log.Error(@"Failed to clean up Trapeze barcodes structure", 1); }
            }
        }

        public ICollection<Barcode> GetBarcodes(int pageNum, WinRect rect)
        {
            Log.Verbose($@"Trapeze: getting barcodes on page {pageNum} in {rect}");
            var info = new Trapeze.BarcodeFindInfo(Trapeze.AllBarcodes)
            {
                PageNum = pageNum, 
                Rect = rect
            };

            if (SendMessage(TrapezeMessage.FindBarcodes, pageNum, ref info) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get barcodes"); }
            try
            {
                Log.Info(@"Trapeze: got barcodes successfully");
                return Trapeze.GetBarcodesFromTpzBarcodes(info.FoundBarcodes);
            }
            finally
            {
                if (!Trapeze.DestroyTrapezeBarcodes(info.FoundBarcodes))
                    { Log.Error(@"Failed to clean up Trapeze barcodes structure", 1); }
            }
        }

        /// <summary>
        /// Checks if the current page is redacted.
        /// </summary>
        /// <returns>True if the current page is redacted or false if it is not redacted.</returns>
        public bool PageIsRedacted()
        {
            return PageIsRedacted(-1 /* current page */, 1);
        }

        /// <summary>
        /// Checks if the specified page is redacted.
        /// </summary>
        /// <param name="pageNum">The 1-based index of the page to be checked, or -1 for the current page.</param>
        /// <returns>True if the specified page is redacted or false if it is not redacted.</returns>
        public bool PageIsRedacted(int pageNum)
        {
            return PageIsRedacted(pageNum, 1);
        }

        private bool PageIsRedacted(int pageNum, int libCallDepth)
        {
            ++libCallDepth;
            var pageSpec = (pageNum == -1 ? @"Current page" : $@"Page {pageNum}");
            bool redacted = false;
            if (SendMessage(TrapezeMessage.IsPageRedacted, pageNum, ref redacted) != MessageSucceeded)
            {
                if (TrapezeException.LastTrapezeErrorCode != ErrorNoCurrentDocument)
                { throw new TrapezeException($@"Failed to determine if page {pageNum} is redacted."); }
                else
                {
                    Log.Verbose($@"Trapeze: {pageSpec} is not redacted because there is no current document", libCallDepth);
                    return false;
                }
            }
            Log.Verbose(redacted ? $@"Trapeze: {pageSpec} is redacted" : $@"Trapeze: {pageSpec} is not redacted", libCallDepth);
            return redacted;
        }

        /// <summary>
        /// Removes all of the indicated pages from the currently open document.
        /// </summary>
        /// <param name="firstPage">The one-based index of the first page to be removed</param>
        /// <param name="lastPage">The one-based index of the last page to be removed</param>
        /// <exception cref="TrapezeException">Thrown if the selected pages cannot be removed.</exception>
        public void RemovePages(int firstPage, int lastPage)
        {
            RemovePages(firstPage, lastPage, 1);
        }

        public void RemoveCurrentPage()
        {
            int currentPage = CurrentPageNum;
            if (currentPage == -1)
            {
                Log.Info(@"Trapeze: Dropped request to remove page; there is no current page", 1);
                return;
            }
            if (currentPage == 0)
            {
                Log.Info(@"Trapeze: Dropped request to remove page; page 1 not yet loaded", 1);
                return;
            }
            RemovePages(currentPage, currentPage, 1);
        }

        private void RemovePages(int firstPage, int lastPage, int libCallDepth)
        {
            ++libCallDepth;
            var pageSpec = (firstPage == lastPage ? $@"page {firstPage}" : $@"pages {firstPage} to {lastPage}");
            if (SendMessage(TrapezeMessage.DeletePages, firstPage, lastPage) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to remove {pageSpec}."); }
            Log.Verbose($@"Trapeze: Removed {pageSpec}.", libCallDepth);
        }

        /// <summary>
        /// Gets a value indicating whether a \"page changing\" notification has been received
        /// without the corresponding \"page changed\" notification.
        /// </summary>
        /// <value>True if a page change is in progress, otherwise false</value>
        public bool PageChanging => _pageChanging;

        /// <summary>
        /// Reloads stamps, optionally allowing personal stamps and using the specified shared stamps file.
        /// </summary>
        /// <param name="sharedStampsFilePath"></param>
        /// <param name="allowPersonalStamps"></param>
        public void ReloadStamps(string sharedStampsFilePath, bool allowPersonalStamps)
        {
            StringBuilder logText = new StringBuilder(@"Trapeze: Reloading stamps ");
            logText.Append(allowPersonalStamps ? @"with personal stamps" : "without personal stamps");
            if (sharedStampsFilePath != null) { logText.AppendFormat(@" ""{0}""", sharedStampsFilePath); }
            Log.Verbose(logText.ToString());

            var personalStampsBoolean = allowPersonalStamps ? -1 : 0;
            if (SendMessage(TrapezeMessage.ReloadStamps, personalStampsBoolean, sharedStampsFilePath) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to reload stamps."); }
            Log.Info(@"Trapeze: Reloaded stamps successfully");
        }

        public void ShowTextToolSettings()
        {
            Log.Verbose(@"Trapeze: Displaying Text Annotation Tool settings");
            Execute(Command.TextAnnotationTool, true);
            Log.Verbose(@"Trapeze: Text Annotation Tool settings closed");
        }

        public void Entering()
        {
            SetFocus(_hPluginWindow);
        }

        public void Leaving()
        {
            SetFocus(IntPtr.Zero);
        }

        #endregion ============= Open and close =============

        #region ============= Trapeze commands =============

        /// <summary>
        /// Executes a Trapeze command.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="force">
        /// True if this is a user initiated action or a script message (abort sub-dialogues).
        /// False if this is a repeated script message (preserve current state of dialog boxes).
        /// </param>
        /// <returns><c>true</c> if the command was executed, or <c>false</c> if the command is disabled or the user cancelled the action.</returns>
        /// <exception cref="TrapezeException">Thrown if the command cannot be executed.</exception>
        public bool Execute(Command command, bool force)
        {
            int result = SendMessage(TrapezeMessage.ExecuteCommand, command.Code, force);
            if (result == MessageSucceeded)
            {
                Log.Verbose($@"Trapeze: Executed Trapeze command {command}");
                return true;
            }
            if (result == ErrorCommandDisabled)
            {
                Log.Warning($@"Trapeze: Failed to execute Trapeze command {command}: the command is disabled.", 1);
                return false;
            }
            if (result == ErrorCancelled)
            {
                Log.Info(
                    $@"Trapeze: Failed to execute Trapeze command {command}: the user cancelled the command.");
                return false;
            }
            throw new TrapezeException($@"Trapeze: Failed to execute Trapeze command {command}");
        }

        public void Enable(Command command, bool enable)
        {
            if (enable)
                { Enable(command, 1); }
            else
                { Disable(command, 1); }
        }

        public void Enable(Command command)
        {
            Enable(command, 1);
        }

        private void Enable(Command command, int libCallDepth)
        {
            ++libCallDepth;
            int result = SendMessage(TrapezeMessage.EnableCommand, command.Code, 0);
            if (result == MessageSucceeded)
                { Log.Verbose($@"Trapeze: Enabled Trapeze command {command}", libCallDepth); }
            else
            {
                if (result == ErrorInvalidParameter)
                {
                    Log.Warning(
                        $@"Trapeze: Failed to enable Trapeze command {command}; is it removed or not valid to be disabled?",
                        libCallDepth);
                }
                else
                {
                    throw new TrapezeException($@"Failed to enable Trapeze command {command}");
                }
            }
        }

        public void Disable(Command command)
        {
            Disable(command, 1);
        }

        private void Disable(Command command, int libCallDepth)
        {
            ++libCallDepth;
            int result = SendMessage(TrapezeMessage.DisableCommand, command.Code, 0);
            if (result == MessageSucceeded || result == ErrorCommandDisabled)
                { Log.Verbose($@"Trapeze: Disabled Trapeze command {command}", libCallDepth); }
            else
            {
                switch (result)
                {
                    case ErrorInvalidParameter:
                        Log.Warning(
                            $@"Trapeze: Failed to disable Trapeze command {command}. Is ""disable"" a valid action for this command?",
                            libCallDepth);
                        break;

                    case ErrorUnlicensedOperation:
                        Log.Warning(
                            $@"Trapeze: Failed to disable Trapeze command {command}: Unlicensed operation.",
                            libCallDepth);
                        break;

                    default:
                        throw new TrapezeException($@"Trapeze: Failed to disable Trapeze command {command}");
                }
            }
        }

        public bool IsEnabled(Command command)
        {
            bool enabled = false;
            if (SendMessage(TrapezeMessage.CommandEnabled, command.Code, ref enabled) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to determine if command {command} is enabled"); }
            return enabled;
        }

        public void Remove(Command command)
        {
            int result = SendMessage(TrapezeMessage.RemoveCommand, command.Code, 0);
            if (result == MessageSucceeded)
                { Log.Verbose($@"Trapeze: Removed Trapeze command {command}"); }
            else
            {
                switch (result)
                {
                    case ErrorInvalidParameter:
                        Log.Warning(
                            $@"Trapeze: Failed to remove Trapeze command {command}. Is ""remove"" a valid action for this command?", 1);
                        break;

                    case ErrorUnlicensedOperation:
                        Log.Warning($@"Trapeze: Failed to remove Trapeze command {command}: Unlicensed operation.", 1);
                        break;

                    default:
                        throw new TrapezeException($@"Failed to remove Trapeze command {command}");
                }
            }
        }

        public void SetNotifyOnly(Command command)
        {
            if (SendMessage(TrapezeMessage.SetNotifyOnly, command.Code, 0) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set command {command} to notify instead of performing its normal function"); }
        }

        public void SetCheckState(CustomCommand command, bool isChecked)
        {
            int checkBoolean = isChecked ? 1 : 0;
            if (SendMessage(TrapezeMessage.SetCheckState, command.Code, checkBoolean) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set checked state of command {command} to {isChecked}"); }
        }

        #endregion ============= Trapeze commands =============

        #region ============= Miscellaneous preferences =============

        public bool ShowScribbleOnPenDownTabletPreference
        {
            get { return !Get(TrapezeProperty.HideTabletScribbleAnnotationPref, 1); }
            set { Set(TrapezeProperty.HideTabletScribbleAnnotationPref, !value, 1); }
        }

        #endregion ============= Miscellaneous preferences =============

        #region ============= PreferencesDialog-related =============

        /// <summary>
        /// Displays the annotation type preferences dialog in the specified mode.
        /// </summary>
        /// <param name="annotationPreferencesType">The type of annotation preferences to display</param>
        /// <param name="hParentWindow">The window handle used as the parent for the dialog box.</param>
        /// <exception cref="TrapezeException">Thrown if the preferences dialog cannot be displayed.</exception>
        public void ShowAnnotationTypePreferenceDialog(AnnotationPreferenceTypes annotationPreferencesType, IntPtr hParentWindow)
        {
            if (hParentWindow == IntPtr.Zero)
            {
                Log.Error(@"Trapeze: Displaying annotation type preferences dialog without a parent window.", 1);
            }
            if (SendMessage(TrapezeMessage.AnnotationTypePreferencesDialog, annotationPreferencesType, hParentWindow) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to show preferences dialog for ""{annotationPreferencesType}"" annotation types"); }
        }

        #endregion ============= PreferencesDialog-related =============

        #region ============= Redaction and annotations =============

        public List<RR_Annotation> CurrentPageAnnotations
        {
            get
            {
                int count = AnnotationCount;
                var annotations = new List<RR_Annotation>(count);
                for (int annotationNum = 0; annotationNum < count; annotationNum++)
                {
                    annotations.Add(new RR_Annotation(annotationNum, this));
                }
                return annotations;
            }
        }

        public bool IsSelected(RR_Annotation annotation)
        {
            bool selected = false;
            if (SendMessage(TrapezeMessage.IsAnnotationSelected, annotation.Num, ref selected) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to determine if annotation {annotation.Num} is selected"); }
            return selected;
        }

        public void SelectAnnotation(int annotationNum)
        {
            SelectAnnotation(annotationNum, 0, 1);
        }

        public void DeselectAnnotation(int annotationNum)
        {
            SelectAnnotation(annotationNum, SelectFlagDeselect, 1);
        }

        public void SelectAnnotation(int annotationNum, bool extendSelection, bool scrollIntoView)
        {
            int flags = 0;
            if (extendSelection) { flags |= SelectFlagExtendSelection; }
            if (scrollIntoView) { flags |= SelectFlagScrollIntoView; }
            SelectAnnotation(annotationNum, flags, 1);
        }

        private void SelectAnnotation(int annotationNum, int flags, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: (De)selecting annotation {annotationNum} with flags {flags}", libCallDepth);
            if (SendMessage(TrapezeMessage.SelectAnnotation, annotationNum, flags) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to select or de-select an annotation"); }
            Log.Verbose(@"Trapeze: (De)selected annotation successfully", 1);
        }

        public void SetAnnotationDisplayMode(RR_Annotation annotation, DisplayModes mode)
        {
            int result = SendMessage(TrapezeMessage.SetAnnotationDisplayMode, annotation.Num, (int)mode);
            if (result != MessageSucceeded)
            {
                if (result == ErrorInvalidParameter)
                {
                    Log.Verbose($@"Trapeze: Cannot set display mode for annotation {annotation.Num} to {mode}; is the annotation of a selectable type and does it exist?", 1);
                    return;
                }
                throw new TrapezeException($@"Failed to set display mode for annotation {annotation} to {mode}.");
            }
        }

        public List<string> NewAnnotationGroups
        {
            get { return Get(TrapezeProperty.NewAnnotationGroups, 1); }
            set { Set(TrapezeProperty.NewAnnotationGroups, value, 1); }
        }

        public string NewAnnotationGroup
        {
            set
            {
                var groups = new List<string>(new[] { value });
                Set(TrapezeProperty.NewAnnotationGroups, groups, 1);
            }
        }

        public int AddAnnotation(RR_RectangleRedactionAnnotation annotation)
        {
            if (SendMessage(TrapezeMessage.InsertAnnotation, annotation.TypeCode, ref annotation.annotationInfo) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to add annotation {annotation}"); }
            try
            {
                int annotationNum = LastAddedAnnotationNum;
                annotation.SetNum(annotationNum);
                SetAnnotationGroups(annotation.Num, annotation.Groups);
                Log.Info($@"Trapeze: Added annotation {annotation}", 1);
                return annotationNum;
            }
            catch (Exception exception)
            {
                throw new TrapezeException($@"Failed to add annotation {annotation}", exception);
            }
        }

        public int AddAnnotation(RR_RectangleAnnotation annotation)
        {
            if (SendMessage(TrapezeMessage.InsertAnnotation, annotation.TypeCode, ref annotation.annotationInfo) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to add annotation {annotation}"); }
            try
            {
                int annotationNum = LastAddedAnnotationNum;
                annotation.SetNum(annotationNum);
                SetAnnotationGroups(annotation.Num, annotation.Groups);
                Log.Info($@"Trapeze: Added {annotation}", 1);
                return annotationNum;
            }
            catch (Exception exception)
            {
                throw new TrapezeException($@"Failed to add annotation {annotation}", exception);
            }
        }

        public int AddAnnotation(RR_PictureAnnotation annotation)
        {
            if (SendMessage(TrapezeMessage.InsertAnnotation, annotation.TypeCode, ref annotation.annotationInfo) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to add picture annotation {annotation}"); }
            try
            {
                int annotationNum = LastAddedAnnotationNum;
                annotation.SetNum(annotationNum);
                SetAnnotationGroups(annotation.Num, annotation.Groups);
                Log.Info($@"Trapeze: Added picture annotation {annotation}", 1);
                return annotationNum;
            }
            catch (Exception exception)
            {
                throw new TrapezeException($@"Failed to add picture annotation {annotation}", exception);
            }
        }

        public PageAnnotations GetCurrentPageAnnotations()
        {
            var pageAnnotations = new PageAnnotations();
            if (SendMessage(TrapezeMessage.GetAnnotations, ref pageAnnotations.size, ref pageAnnotations.trapezeAnnotations) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get annotations for the current page"); }
            return pageAnnotations;
        }

        public void SetCurrentPageAnnotations(PageAnnotations pageAnnotations)
        {
            if (pageAnnotations == null) { throw new ArgumentNullException(nameof(pageAnnotations)); }
            if (SendMessage(TrapezeMessage.SetAnnotations, pageAnnotations.size, pageAnnotations.trapezeAnnotations) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to set annotations for the current page"); }
        }

        public int AnnotationCount => Get(TrapezeProperty.CurrentPageAnnotationCount, 1);

        public List<string> GetAnnotationGroups(int annotationNum)
        {
            try
            {
                return GetAnnotationGroups(TrapezeMessage.GetGroups, annotationNum);
            }
            catch (Exception exception)
            {
                Log.Error(exception, @"Trapeze: Failed to get groups for an annotation on current page");
                throw;
            }
        }

        public void SetAnnotationGroups(int annotationNum, List<string> groups)
        {
            var info = new SetAnnotationGroupsInfo(groups);
            try
            {
                if (SendMessage(TrapezeMessage.SetGroups, annotationNum, ref info) != MessageSucceeded)
                    { throw new TrapezeException($@"Failed to set annotation groups for annotation {annotationNum} property to {string.Join(", ", groups)}"); }
            }
            finally
            {
                info.Dispose();
            }
        }

        public void SetAnnotationWatermarkProperties(int annotationNum)
        {
            SetAnnotationWhiteTransparentProperty(annotationNum, true);
            SetAnnotationSelectableProperty(annotationNum, false);
            SetAnnotationDisplayMode(annotationNum, DisplayModes.Normal);
            SetAnnotationRotationProperty(annotationNum, 0);
        }

        private void SetAnnotationWhiteTransparentProperty(int annotationNum, bool transparent)
        {
            var info = new TrapezeAnnotationPropertyInfo();
            info.annotationNo = (uint)annotationNum;
            info.property = "WhiteTransparent";
            var value = new Variant(true);
            info.value = Marshal.AllocHGlobal(Marshal.SizeOf(value));
            try
            {
                Marshal.StructureToPtr(value, info.value, false);
                if (SendMessage(TrapezeMessage.SetAnnotationProperty, annotationNum, ref info) != MessageSucceeded)
                    { throw new TrapezeException($@"Failed to set Transparent property for annotation {annotationNum}"); }
            }
            finally
            {
                Marshal.FreeHGlobal(info.value);
            }
        }

        private void SetAnnotationSelectableProperty(int annotationNum, bool selectable)
        {
            var info = new TrapezeAnnotationPropertyInfo();
            info.annotationNo = (uint)annotationNum;
            info.property = "Selectable";
            var value = new Variant(selectable);
            info.value = Marshal.AllocHGlobal(Marshal.SizeOf(value));
            try
            {
                Marshal.StructureToPtr(value, info.value, false);
                if (SendMessage(TrapezeMessage.SetAnnotationProperty, annotationNum, ref info) != MessageSucceeded)
                    { throw new TrapezeException($@"Failed to set Selectable property for annotation {annotationNum}"); }
            }
            finally
            {
                Marshal.FreeHGlobal(info.value);
            }
        }

        private void SetAnnotationRotationProperty(int annotationNum, int rotation)
        {
            var info = new TrapezeAnnotationPropertyInfo();
            info.annotationNo = (uint)annotationNum;
            info.property = "AdjustedRotation";
            var value = new Variant((int)(short)rotation, false);
            info.value = Marshal.AllocHGlobal(Marshal.SizeOf(value));
            try
            {
                Marshal.StructureToPtr(value, info.value, false);
                if (SendMessage(TrapezeMessage.SetAnnotationProperty, annotationNum, ref info) != MessageSucceeded)
                    { throw new TrapezeException($@"Failed to set AdjustedRotation property for annotation {annotationNum}"); }
            }
            finally
            {
                Marshal.FreeHGlobal(info.value);
            }
        }

        private void SetAnnotationDisplayMode(int annotationNum, DisplayModes dispMode)
        {
            if (SendMessage(TrapezeMessage.SetAnnotationDisplayMode, annotationNum, (int)dispMode) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set Display mode property for annotation {annotationNum}"); }
        }

        public int AnnotationGroupCount => Get(TrapezeProperty.AnnotationGroupCount, 1);

        public string GetAnnotationGroup(int groupNum)
        {
            string description = $@"annotation group #{groupNum}";
            string group = GetString(TrapezeMessage.GetGroup, groupNum, description, 1);
            Log.Verbose($@"Trapeze: Annotation group {groupNum} = {group}", 1);
            return group;
        }

        public string GetAnnotationText(int annotationNum)
        {
            string description = $@"text for annotation #{annotationNum}";
            string text = GetString(TrapezeMessage.GetAnnotationText, annotationNum, description, 1);
            Log.Verbose($@"Trapeze: Annotation No.{annotationNum} text = ""{text}""", 1);
            return text;
        }

        public AnnotationTypes GetAnnotationType(int annotationNum)
        {
            Log.Verbose($@"Trapeze: Getting type for annotation {annotationNum}", 1);
            AnnotationTypes annotationType = AnnotationTypes.Unknown;
            if (SendMessage(TrapezeMessage.GetAnnotationType, annotationNum, ref annotationType) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get annotation type"); }
            Log.Info($@"Trapeze: Got annotation type successfully ({annotationType})", 1);
            return annotationType;
        }

        public WinRect GetAnnotationBoundingRectangle(int annotationNum)
        {
            Log.Verbose($@"Trapeze: Getting bounding rectangle for annotation {annotationNum}", 1);
            var rectangle = new WinRect();
            if (SendMessage(TrapezeMessage.GetAnnotationBoundingRectangle, annotationNum, ref rectangle) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to bounding rectangle"); }
            Log.Info($@"Trapeze: Got bounding rectangle successfully ({rectangle})", 1);
            return rectangle;
        }

        public DateTime? GetCreationTime(int annotationNum)
        {
            Log.Verbose($@"Trapeze: Getting creation time for annotation {annotationNum}", 1);
            DateTime creationTime = DateTime.Now;
            int result = SendMessage(TrapezeMessage.GetAnnotationCreationTime, annotationNum, ref creationTime, DateTimeKind.Utc);
            if (result != MessageSucceeded)
            {
                if (result == ErrorCancelled)
                {
                    Log.Info(@"Trapeze: The annotation doesn't have a creation time", 1);
                    return null;
                }
                throw new TrapezeException(@"Failed to get creation time");
            }
            Log.Info($@"Trapeze: Got creation time successfully ({creationTime})", 1);
            return creationTime;
        }

        public DateTime? GetModifiedTime(int annotationNum)
        {
            Log.Verbose($@"Trapeze: Getting modified time for annotation {annotationNum}", 1);
            DateTime modifiedTime = DateTime.Now;
            int result = SendMessage(TrapezeMessage.GetAnnotationModifyTime, annotationNum, ref modifiedTime, DateTimeKind.Utc);
            if (result != MessageSucceeded)
            {
                if (result == ErrorCancelled)
                {
                    Log.Info(@"Trapeze: The annotation doesn't have a modified time", 1);
                    return null;
                }
                throw new TrapezeException(@"Failed to get modified time");
            }
            Log.Info($@"Trapeze: Got modified time successfully ({modifiedTime})", 1);
            return modifiedTime;
        }

        public void DeleteAnnotations(string group)
        {
            Log.Verbose($@"Trapeze: Deleting annotation group ""{group}"" from current page", 1);
            DeleteAnnotationGroup(group, 0);
        }

        public void DeleteAnnotations(string group, int pageNum)
        {
            if (pageNum < 1) { throw new ArgumentOutOfRangeException(nameof(pageNum), @"Page numbers start at 1"); }
            Log.Verbose($@"Trapeze: Deleting annotation group ""{group}"" from page {pageNum}", 1);
            DeleteAnnotationGroup(group, pageNum);
        }

        public void DeleteAnnotationsFromAllPages(string group)
        {
            Log.Verbose($@"Trapeze: Deleting annotation group ""{group}"" from all pages", 1);
            DeleteAnnotationGroup(group, -1);
        }

        private void DeleteAnnotationGroup(string group, int pageNum)
        {
            int result = SendMessage(TrapezeMessage.DeleteGroup, pageNum, group);
            if (result != MessageSucceeded)
            {
                if (result == ErrorBusy)
                    { throw new TrapezeException(@"Failed to delete annotations, is an annotation being dragged?"); }
                throw new TrapezeException(@"Failed to delete annotations.");
            }
            Log.Verbose(@"Trapeze: Deleted annotation group successfully", 1);
        }

        public string DocOrigin
        {
            get { return Get(TrapezeProperty.DocOrigin, 1); }
            set { Set(TrapezeProperty.DocOrigin, value, 1); }
        }

        #endregion ============= Redaction and annotations =============

        #region ============= Plugin properties =============

        public bool Synchronous
        {
            get { return !Get(TrapezeProperty.AsynchronousMode, 1); }
            set { Set(TrapezeProperty.AsynchronousMode, !value, 1); }
        }

        public bool IsBusy
        {
            get
            {
                if (_hPluginWindow == IntPtr.Zero)
                    { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
                int busy = 0;
                int result = SendMessage(_hPluginWindow, TrapezeMessage.GetProperty.Code, TrapezeProperty.IsBusy.Code, ref busy);
                if (result != MessageSucceeded)
                    { throw new TrapezeException($@"Failed to get ""is busy"" property with result = {result}"); }
                return busy != 0;
            }
        }

        public ZoomFitTo ZoomFit
        {
            get { return (ZoomFitTo)Get(TrapezeProperty.ZoomFit, 1); }
            set { Set(TrapezeProperty.ZoomFit, (int)value, 1); }
        }

        public double ZoomFactor
        {
            get { return Get(TrapezeProperty.ZoomFactor, 1) / 10000d; }
            set { Set(TrapezeProperty.ZoomFactor, (int)(value * 10000d), 1); }
        }

        public ImageTool CurrentTool
        {
            get
            {
                var tool = (ImageTool)Get(TrapezeProperty.CurrentTool, 1);
                Log.Info($@"Trapeze: Currently selected image tool is ""{tool}""", 1);
                return tool;
            }
            set
            {
                switch (value)
                {
                    case ImageTool.Other:
                        throw new ArgumentException(@"Cannot set the image tool to ""other""");
                    case ImageTool.StampAnnotation:
                        throw new ArgumentException(@"Cannot set the image tool to ""stamp"", set the current stamp instead");
                    default:
                        Set(TrapezeProperty.CurrentTool, (int)value, 1);
                        return;
                }
            }
        }

        public TrapezeColour PageBackgroundColour
        {
            set { Set(TrapezeProperty.PageBackgroundColour, value, 1); }
        }

        public int PageCount => Get(TrapezeProperty.PageCount, 1);

        public int CurrentPageNum
        {
            get
            {
                if (_pageChanging) { return -1; }
                return Get(TrapezeProperty.CurrentPageNum, 1);
            }
            set { Set(TrapezeProperty.CurrentPageNum, value, 1); }
        }

        public int PageWidth => Get(TrapezeProperty.PageWidth, 1);

        public int PageHeight => Get(TrapezeProperty.PageHeight, 1);

        public AnnotationRotation Rotation => unchecked((AnnotationRotation)(short)Get(TrapezeProperty.Rotation, 1));

        public bool DocumentChanged
        {
            get { return Get(TrapezeProperty.DocumentChanged, 1); }
            set { Set(TrapezeProperty.DocumentChanged, value, 1); }
        }

        public bool ImageContextMenuEnabled
        {
            get { return Get(TrapezeProperty.ImageContextMenuEnabled, 1); }
            set { Set(TrapezeProperty.ImageContextMenuEnabled, value, 1); }
        }

        public bool ThumbContextMenuEnabled
        {
            get { return Get(TrapezeProperty.ThumbContextMenuEnabled, 1); }
            set { Set(TrapezeProperty.ThumbContextMenuEnabled, value, 1); }
        }

        public bool BookmarkContextMenuEnabled
        {
            get { return Get(TrapezeProperty.BookmarkContextMenuEnabled, 1); }
            set { Set(TrapezeProperty.BookmarkContextMenuEnabled, value, 1); }
        }

        public bool NotificationsEnabled
        {
            get { return Get(TrapezeProperty.NotificationsEnabled, 1); }
            set { Set(TrapezeProperty.NotificationsEnabled, value, 1); }
        }

        public bool ExtPageNotificationsEnabled
        {
            get { return Get(TrapezeProperty.ExtPageNotificationsEnabled, 1); }
            set { Set(TrapezeProperty.ExtPageNotificationsEnabled, value, 1); }
        }

        public bool UpdatePluginView
        {
            get { return Get(TrapezeProperty.UpdatePluginView, 1); }
            set { Set(TrapezeProperty.UpdatePluginView, value, 1); }
        }

        public bool ToolbarVisible
        {
            get { return Get(TrapezeProperty.ToolbarVisible, 1); }
            set { Set(TrapezeProperty.ToolbarVisible, value, 1); }
        }

        public bool ThumbnailPaneVisible
        {
            get { return Get(TrapezeProperty.ThumbnailPaneVisible, 1); }
            set { Set(TrapezeProperty.ThumbnailPaneVisible, value, 1); }
        }

        public bool StatusBarVisible
        {
            set { Set(TrapezeProperty.StatusBarVisible, value, 1); }
        }

        public string AuditCopyFilePath
        {
            get { return Get(TrapezeProperty.AuditCopyFilePath, 1); }
            set { Set(TrapezeProperty.AuditCopyFilePath, value, 1); }
        }

        public bool MouseWheelZooms
        {
            set { Set(TrapezeProperty.MouseWheelZooms, value, 1); }
        }

        public bool KeepRedactedPages
        {
            set { Set(TrapezeProperty.KeepRedactedPages, value, 1); }
        }

        public bool UserAnnotationsAreRedactions
        {
            set { Set(TrapezeProperty.UserAnnotationsAreRedactions, value, 1); }
        }

        public bool CanOpenWorkingFile
        {
            set { Set(TrapezeProperty.CanOpenWorkingFile, value, 1); }
        }

        public bool CanSaveRedactionsToOriginalDocument
        {
            get { return Get(TrapezeProperty.CanSaveRedactionsToOriginalDocument, 1); }
            set { Set(TrapezeProperty.CanSaveRedactionsToOriginalDocument, value, 1); }
        }

        public int LastAddedAnnotationNum => Get(TrapezeProperty.LastAddedAnnotationNum, 1);

        public bool AutoProcessAccelerators
        {
            set { Set(TrapezeProperty.AutoProcessAccelerators, value, 1); }
        }

        public TrapezeColour RedactionMixColour
        {
            set { Set(TrapezeProperty.RedactionMixColour, value, 1); }
        }

        public WinRect ToolbarMenuLocation => Get(TrapezeProperty.ToolbarMenuLocation, 1);

        public WinRect SelectedRectangle
        {
            get { return Get(TrapezeProperty.SelectedRectangle, 1); }
            set { Set(TrapezeProperty.SelectedRectangle, value, 1); }
        }

        public bool PromptToSaveThumbChanges
        {
            set { Set(TrapezeProperty.PromptToSaveThumbChanges, value, 1); }
        }

        public bool GenerateThumbnails
        {
            set { Set(TrapezeProperty.GenerateThumbnails, value, 1); }
        }

        public bool ShowThumbnailsProgress
        {
            set { Set(TrapezeProperty.ShowThumbnailsProgress, value, 1); }
        }

        public bool SaveThumbnailChanges
        {
            set { Set(TrapezeProperty.SaveThumbnailChanges, value, 1); }
        }

        public bool OverrideUpdateThumbnails
        {
            set { Set(TrapezeProperty.UpdateExistingThumbnails, value, 1); }
        }

        public bool RemoveTiffThumbnails
        {
            set { Set(TrapezeProperty.RemoveTiffThumbnails, value, 1); }
        }

        public WinPoint ThumbnailSize => Get(TrapezeProperty.ThumbnailSize, 1);

        public int ThumbnailSelectionCount => Get(TrapezeProperty.ThumbnailSelectionCount, 1);

        [Obsolete("This property has been renamed to CurrentStampId, matching the ReSharper naming rules.")]
        public short CurrentStampID
        {
            set { SetCurrentStampId(value); }
        }

        public short CurrentStampId
        {
            set { SetCurrentStampId(value); }
        }

        private void SetCurrentStampId(short value)
        {
            if (SendWindowsCommandMessage(value, 0) != 0)
                { throw new TrapezeException($@"Failed to select stamp {value}."); }
            Log.Verbose($@"Trapeze: Selected stamp {value}.", 1);
        }

        public string CurrentStampName
        {
            get { return Get(TrapezeProperty.CurrentStamp, 1); }
            set
            {
                try
                {
                    Set(TrapezeProperty.CurrentStamp, value, 1);
                }
                catch (TrapezeException exception)
                {
                    if (exception.ErrorCode != ErrorInvalidParameter) { throw; }
                    Log.Warning($@"Trapeze: Failed to select stamp, stamp name ""{value}"" not found", 1);
                }
            }
        }

        public void PopulateStampMenu(ToolStripItemCollection stampMenuItems, EventHandler onClickHandler)
        {
            WinMenuHandle stampMenu = Get(TrapezeProperty.StampMenu, 1);
            try
            {
                Stamp.PopulateStampMenu(stampMenu, stampMenuItems, onClickHandler);
                CheckCurrentStamp(stampMenuItems, CurrentStampName);
            }
            finally
            {
                DestroyMenu(stampMenu);
            }
        }

        private bool CheckCurrentStamp(ToolStripItemCollection stampMenuItems, string currentStampName)
        {
            bool anyChecked = false;
            foreach (ToolStripItem item in stampMenuItems)
            {
                var menuItem = item as ToolStripMenuItem;
                if (menuItem == null) { continue; }
                var stamp = (Stamp)menuItem.Tag;
                if (stamp == null)
                    { menuItem.Checked = CheckCurrentStamp(menuItem.DropDownItems, currentStampName); }
                else
                    { menuItem.Checked = stamp.Name == currentStampName; }
                anyChecked |= menuItem.Checked;
            }
            return anyChecked;
        }

        public PrintRange DefaultPrintRange
        {
            set { Set(TrapezeProperty.DefaultPrintRange, (int)value, 1); }
        }

        public bool AnnotationTimesEnabled
        {
            set { Set(TrapezeProperty.AnnotationTimesEnabled, value, 1); }
        }

        public ExemptionCodeSizeMethods ExemptionCodeSizeMethod
        {
            set { Set(TrapezeProperty.ExemptionCodeSizeMethod, (int)value, 1); }
        }

        public int MaxExemptionCodeFontSize
        {
            set { Set(TrapezeProperty.MaxExemptionCodeFontSize, value, 1); }
        }

        public bool RemoveExemptionCodesFromRedactedOutput
        {
            set { Set(TrapezeProperty.RemoveExemptionCodesFromRedactedOutput, value, 1); }
        }

        public string RedactedPageText
        {
            set { Set(TrapezeProperty.RedactedPageText, value, 1); }
        }

        public RedactedPageStyles RedactedPageStyle
        {
            set { Set(TrapezeProperty.RedactedPageStyle, (int)value, 1); }
        }

        public bool ShowMoreInfoButton
        {
            set { Set(TrapezeProperty.ShowMoreInfoButton, value, 1); }
        }

        public bool ExemptionCodeNotifications
        {
            set { Set(TrapezeProperty.ExemptionCodeNotifications, value, 1); }
        }

        public bool ProgressNotifications
        {
            set { Set(TrapezeProperty.ProgressNotifications, value, 1); }
        }

        public bool FontMissingNotifications
        {
            set { Set(TrapezeProperty.FontsMissingNotification, value, 1); }
        }

        public DocumentTypes TypeOfCurrentDocument
        {
            get { return _typeOfCurrentDocument; }
            set
            {
                Log.Verbose($@"Trapeze: Setting document type from {_typeOfCurrentDocument} to {value}", 1);
                if (_typeOfCurrentDocument != DocumentTypes.TIFF && _typeOfCurrentDocument != DocumentTypes.RXF)
                    { throw new InvalidOperationException(@"Failed to set document type, can only convert from TIFF or RXF."); }
                switch (value)
                {
                    case DocumentTypes.TIFF:
                    case DocumentTypes.RXF:
                        if (value == _typeOfCurrentDocument)
                        {
                            Log.Info(@"Trapeze: Document type set, nothing to do.", 1);
                            return;
                        }
                        ToggleRxfTiff();
                        _typeOfCurrentDocument = value;
                        Log.Info(@"Trapeze: Document type set successfully.", 1);
                        return;
                }
                throw new ArgumentException(@"Failed to set document type, can only convert to TIFF or RXF.");
            }
        }

        public void ToggleRapidRedactFileFlag()
        {
            ToggleRxfTiff();
        }

        private void ToggleRxfTiff()
        {
            if (SendMessage(TrapezeMessage.ToggleRxfTiff, 0, 0) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to toggle between RXF and TIFF"); }
        }

        public bool IsBusyProcessingThumbnails => Get(TrapezeProperty.IsBusyProcessingThumbnails, 1);

        public ResolutionScale XResolution => Get(TrapezeProperty.XResolution, Units.DotsPerInch, 1);

        public ResolutionScale GetXResolution(Units unit)
        {
            return Get(TrapezeProperty.XResolution, unit, 1);
        }

        public ResolutionScale YResolution => Get(TrapezeProperty.YResolution, Units.DotsPerInch, 1);

        public ResolutionScale GetYResolution(Units unit)
        {
            return Get(TrapezeProperty.YResolution, unit, 1);
        }

        #endregion ============= Plugin properties =============

        #region ============= Preferences =============

        public TrapezePreferences GetPreferences()
        {
            if (!IsInitialised)
                { throw new InvalidOperationException(@"Please initialise the plug-in before accessing preferences."); }
            return new TrapezePreferences(this);
        }

        internal void SetPreference(TrapezePreference pref, Variant value, int libCallDepth)
        {
            ++libCallDepth;
            if (SendMessage(TrapezeMessage.SetPreference, pref.regPath, value) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set ""{pref}"" to {value}"); }
            Log.Info($@"Trapeze: Set preference ""{pref}"" to {value}", libCallDepth);
        }

        internal bool GetBoolPreference(TrapezePreference pref, int libCallDepth)
        {
            ++libCallDepth;
            var value = new Variant(false);
            if (SendMessage(TrapezeMessage.GetPreference, pref.regPath, value) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get ""{pref}"""); }
            bool boolValue = value.BoolValue;
            Log.Info($@"Trapeze: Got value ""{boolValue}"" for bool preference ""{pref}""", libCallDepth);
            return boolValue;
        }

        internal void WritePrefs(int libCallDepth)
        {
            ++libCallDepth;
            if (SendMessage(TrapezeMessage.WritePrefs, 0, 0) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to write preferences"); }
            Log.Info(@"Trapeze: Wrote prefs successfully", libCallDepth);
        }

        public void ShowPreferencesPanes(PreferencesPanes panes, Form parent)
        {
            panes |= AlwaysShownPreferencesPanes;
            Log.Verbose($@"Trapeze: Showing preference panes {panes}", 1);
            if (SendMessage(TrapezeMessage.ShowPreferencesPanes, panes, parent.Handle) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to show preferences pane(s)"); }
            Log.Verbose(@"Trapeze: Showed preferences pane(s) successfully", 1);
        }

        public DialogResult ShowThumbnailSizePrefDialog(Form parent)
        {
            Log.Verbose(@"Trapeze: Showing thumbnail-size preference dialog.", 1);
            int result = SendMessage(TrapezeMessage.ShowThumbnailSizePrefDialog, 0, parent.Handle);
            if (result == MessageSucceeded)
            {
                Log.Verbose(@"Trapeze: Thumbnail size preference successfully set.", 1);
                return DialogResult.OK;
            }
            if (result == ErrorCancelled)
            {
                Log.Verbose(@"Trapeze: Thumbnail size preference dialog cancelled.", 1);
                return DialogResult.Cancel;
            }
            throw new TrapezeException(@"Failed to show preferences pane(s)");
        }

        #endregion ============= Preferences =============

        #region ============= Component Designer generated code =============

        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "TrapezePlugin";
            this.ResumeLayout(false);
        }

        #endregion ============= Component Designer generated code =============
    }
}
