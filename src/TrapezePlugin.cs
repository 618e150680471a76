/*
 * Carries the control's native plumbing: Initialise sets the licence, INI path and preferences
 * root, then creates the viewer as a child window whose handle, _hPluginWindow, gates every
 * SendMessage wrapper, and DestroyTrapezePluginWindow sets that handle back to zero. Outbound,
 * typed Get and Set overloads send GetProperty or SetProperty with the property code as wParam,
 * and they read strings and group lists in two passes, size first. Inbound, WndProc passes
 * WM_NOTIFY to GetNotification, which checks the sender and marshals the matching notification
 * type; the int from its Handle call becomes the message reply. Tell overloads raise the public
 * events and update _pageChanging, _lastSaveCommandSucceeded and LastCommandResult for other
 * members.
 */
namespace SelvaRen
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    using MIVITIX_Logging;
    using SelvaRen.Notifications;
    using SelvaRen.TrapezeProperties;

    public partial class TrapezePlugin : UserControl
    {
        /// <summary>
        /// Creates the control; <see cref="Initialise(string, string, string, string, string, string)"/> then creates its viewer.
        /// </summary>
        public TrapezePlugin()
        {
            // Only the designer layout runs here and no native viewer exists yet, so every
            // SendMessage wrapper below throws InvalidOperationException until Initialise has
            // created the window and stored its handle in _hPluginWindow.
            InitializeComponent();
        }

        #region ============= Open and close =============

        /// <summary>
        /// Bit values packed into AppendDocumentInfo._flags. They combine, so a forced-compression
        /// append that is not undoable sends 1 | 2 = 3.
        /// </summary>
        private const short AppendFlagForceCompression = 1;
        private const short AppendFlagNotUndoable = 2;

        /// <summary>
        /// Passed by reference to the viewer with AppendDocumentEx. C# structs marshal sequentially
        /// by default, so the order of these fields is the order in which the viewer receives them.
        /// </summary>
        private struct AppendDocumentInfo
        {
            short _size;
            short _flags;
            string _filePath;

            internal AppendDocumentInfo(string filePath, bool forceCompression, bool undoAble)
            {
                // Assigning a fresh default value first meets the C# rule that every field of a
                // struct must be assigned before 'this' is used, and the Marshal.SizeOf(this) call
                // on the next line needs that.
                this = new AppendDocumentInfo();
                _size = (short) Marshal.SizeOf(this);
                // Worked example: forceCompression true with undoAble true gives 1 | 0 = 1, and
                // forceCompression false with undoAble false gives 0 | 2 = 2. The undo bit is
                // inverted: it is set only when the append must not be undoable.
                _flags = (short) ((forceCompression ? AppendFlagForceCompression : 0) |
                                  (undoAble ? 0 : AppendFlagNotUndoable));
                // AppendDocument throws ArgumentNullException before building this struct, so the
                // path stored here is never null.
                _filePath = filePath;
            }
        }
        #endregion ============= Open and close =============


        #region ============= Toolbar popup locations =============

        /// <summary>
        /// Sent by reference with SetToolPopupLocation. Like AppendDocumentInfo, it starts with its
        /// own marshalled size and a flags word, and the constructor always sets those flags to 0.
        /// </summary>
        private struct ToolPopupLocation
        {
            short _size;
            short _flags;
            string _name;
            short _location;
            short _adjustment;

            internal ToolPopupLocation(string toolPopupName, short toolPopupLocation, short adjustment)
            {
                // The same struct rule applies: all fields get default values first so that
                // Marshal.SizeOf(this) may read the struct before the real values are stored.
                this = new ToolPopupLocation();
                _size = (short) Marshal.SizeOf(this);
                _flags = 0;
                // Names the toolbar popup button to move. SetToolPopupLocation rejects a null name
                // before this struct is built.
                _name = toolPopupName;
                // Holds PopupLocationTop (2) when the caller asked for top alignment and
                // PopupLocationLeft (1) otherwise, so only these two values ever reach the viewer.
                _location = toolPopupLocation;
                // The signed horizontal shift is passed through unchanged: per the caller's
                // contract, +10 shifts right and -10 shifts left.
                _adjustment = adjustment;
            }
        }
        #endregion ============= Toolbar popup locations =============


        #region ============= Output =============

        /// <summary>
        /// Determines how a redacted page is marked.
        /// </summary>
        public enum RedactedPageStyles
        {
			/// <summary>
			/// The RedactedPageStyle setter casts the chosen member to int and sends it as an
			/// integer property, so these numbers are the values the viewer receives.
			/// </summary>
			RedCross = 0,
            TextOnly = 1,
        }
        #endregion ============= Output =============


        #region ============= Redaction and annotations =============

        /// <summary>
        /// Determines how an annotation is displayed.
        /// </summary>
        public enum DisplayModes : byte
        {
            /// <summary>
            /// SetAnnotationDisplayMode widens these byte values to int before sending them as
            /// lParam. SetAnnotationWatermarkProperties always applies Normal.
            /// </summary>
            Normal = 0,
            Mixed = 1,
            Hidden = 2,
        }

        /// <summary>
        /// Filled by the annotation-property setters. The value field points to a Variant that the
        /// caller copies into memory from Marshal.AllocHGlobal with StructureToPtr, and the caller
        /// frees it with FreeHGlobal in a finally block once the send returns, so the pointer is
        /// valid only during that one call.
        /// </summary>
        internal struct TrapezeAnnotationPropertyInfo
        {
            public uint annotationNo;
            /// <summary>
            /// Names the annotation property to change, for example WhiteTransparent, Selectable or
            /// AdjustedRotation, as set by the watermark helpers.
            /// </summary>
            public string property;
            public IntPtr value;
        }
        #endregion ============= Redaction and annotations =============


        #region ============= Text operations =============

        /// <summary>
        /// Determines how the size of exemption code text is determined.
        /// </summary>
        public enum ExemptionCodeSizeMethods
        {
            /// <summary>
            /// The ExemptionCodeSizeMethod setter sends the member cast to int, so these numbers
            /// are what the viewer receives.
            /// </summary>
            Auto = 0,
            RedactionWidth = 1,
            RedactionSize = 2,
        }
        #endregion ============= Text operations =============


        #region ============= Properties not directly used by messages =============

        /// <summary>
        /// Used to define the currently selected image tool, or to request that an image tool is selected.
        /// </summary>
        public enum ImageTool
        {
            /// <summary>
            /// The CurrentTool getter casts the raw integer property to this enum, so a number
            /// outside this list comes back as an unnamed ImageTool value instead of failing.
            /// </summary>
            None = 0,
            ZoomIn = 1,
            ZoomOut = 2,
            Drag = 3,
            RectangleSelection = 4,
            ZoomArea = 5,
            AnnotationSelection = 6,
            ArrowAnnotation = 7,
            FilledRectangleAnnotation = 8,
            HighlighterAnnotation = 9,
            HollowRectangleAnnotation = 10,
            LineAnnotation = 11,
            PictureAnnotation = 12,
            PolygonAnnotation = 13,
            PolylineAnnotation = 14,
            RectangleAnnotationTool = 15,
            ScribbleAnnotation = 16,
            StickyNoteAnnotation = 17,
            StraightLineAnnotation = 18,
            TextAnnotation = 19,
            Magnify = 20,
            /// <summary>
            /// The CurrentTool setter rejects Other with ArgumentException, so this value can only
            /// come from the getter.
            /// </summary>
            Other = 21,
            Measurement = 22,
            Calibration = 23,
            OcrTextSelection = 24,
            /// <summary>
            /// The CurrentTool setter also refuses this value; as its exception message says, a
            /// stamp is chosen through CurrentStampId or CurrentStampName instead.
            /// </summary>
            StampAnnotation = 25,
            RectangleRedaction = 26,
            EllipseAnnotation = 27,
            FilledEllipseAnnotation = 28,
            HollowEllipseAnnotation = 29,
            EllipseRedaction = 30,
            CircleMeasurement = 31,
            ScribbleRedaction = 32,
            LightTable = 33,
            Deskew = 34,
            LineMeasurementAnnotation = 35,
            RecessionPlaneAnnotation = 36,
            HorizontalConeOfVisionAnnotation = 37,
        }

        /// <summary>
        /// Determines how an image is fitted to the preview area.
        /// </summary>
        public enum ZoomFitTo
        {
            /// <summary>
            /// ZoomFit casts to and from int using these numbers. Height is 0, so a zero read from
            /// the viewer reports Height.
            /// </summary>
            Height = 0,
            None = 1,
            Width = 2,
            Window = 3,
            WindowIfLarger = 4,
        }
        #endregion ============= Properties not directly used by messages =============


        #region ============= Printing =============
        /// <summary>
        /// Determines what is printed when the print command is executed 
        /// </summary>
        public enum PrintRange
        {
            /// <summary>
            /// Print the current page or the current thumbnail selection.
            /// </summary>
            CurrentSelectionOrPage = 0,

            /// <summary>
            /// The all-pages range (whole document).
            /// </summary>
            AllPages = 1,

            /// <summary>
            /// Print just the displayed image.
            /// </summary>
            VisibleArea = 2,
        }
        #endregion ============= Printing =============

        #region ============= Preferences (Excluding AsynchronousMode) =============
        /// <summary>
        /// Determines the panes of the preferences dialog to show.
        /// </summary>
        [Flags]
        public enum PreferencesPanes
        {
            /// <summary>
            /// Flags are combined with |. Before sending, ShowPreferencesPanes always ORs in
            /// AlwaysShownPreferencesPanes (0x40), a bit with no named member here, so Image | Pdf
            /// goes out as 0x2 | 0x10000 | 0x40 = 0x10042.
            /// </summary>
            Compression         = 0x1,
            Image               = 0x2,
            Measuring           = 0x4,
            Thumbnail           = 0x8,
            ExemptionCodes      = 0x10,
            RedactionOnly       = 0x20,
            Tablet              = 0x80,
            Language            = 0x100,
            Printing            = 0x200,
            Scanning            = 0x400,
            Trim                = 0x800,
            NoEllipseRedaction  = 0x2000,
            Odma                = 0x4000,
            Despeckle           = 0x8000,
            Pdf                 = 0x10000,
            Bookmarks           = 0x20000,
        }
        #endregion ============= Preferences (Excluding AsynchronousMode) =============


        #region ============= New methods that work in managed code, unlike GetString  =============

        /// <summary>
        /// Writes an annotation-groups property. SetAnnotationGroupsInfo wraps the list for the
        /// viewer and is disposed in the finally block, whether the send succeeds or throws.
        /// </summary>
        private void Set(TrapezeProperties.GroupsProperty property, List<string> value, int libCallDepth)
        {
            // Each helper increments libCallDepth before logging. A call made from a public member
            // at depth 1 therefore logs at depth 2, and anything it calls logs deeper still.
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Setting property {property}", libCallDepth);
            var info = new SetAnnotationGroupsInfo(value);
            try
            {
                if (SendMessage(TrapezeMessage.SetProperty, property.Code, ref info) != MessageSucceeded)
                    { throw new TrapezeException($@"Failed to set annotation groups property to {string.Join(", ", value)}"); }
            }
            finally
            {
                info.Dispose();
            }
            // Only the number of names is logged, not the names themselves.
            Log.Info($@"Trapeze: Set property {property} to {value.Count} names", libCallDepth);
        }

        /// <summary>
        /// Returns a menu handle that the caller then owns. PopulateStampMenu copies the menu into
        /// ToolStrip items and then passes the handle to DestroyMenu in a finally block.
        /// </summary>
        private WinMenuHandle Get(MenuProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            var value = new WinMenuHandle();
            if (SendMessage(TrapezeMessage.GetProperty, property.Code, ref value) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get menu property {property}"); }
            Log.Info($@"Trapeze: Got value {value} for property {property}", libCallDepth);
            return value;
        }

        public TrapezeColour GetAnnotationDisplayBackgroundColour(int annotationNum)
        {
            // Starts as NoColour and is overwritten through the ref parameter. If the send fails,
            // the method throws instead of returning this starting value.
            var colour = TrapezeColour.NoColour;
            if (SendMessage(TrapezeMessage.GetDisplayBackColour, annotationNum, ref colour) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get display background colour for annotation {annotationNum}"); }
            return colour;
        }

        /// <summary>
        /// Sets the display background colour of an annotation.
        /// </summary>
        /// <param name="annotationNum">Annotation number</param>
        /// <param name="colour">Trapeze colour to set</param>
        /// <exception cref="TrapezeException">Thrown if the annotation colour could not be set.</exception>
        public void SetAnnotationDisplayBackgroundColour(int annotationNum, TrapezeColour colour)
        {
            // The colour goes by value here, unlike the getter, which passes it by reference so
            // the viewer can write into it.
            int result = SendMessage(TrapezeMessage.SetDisplayBackColour, annotationNum, colour);
            if (result != MessageSucceeded)
            {
                // SetAnnotationDisplayMode only logs an invalid-parameter reply, but this method
                // turns it into InvalidOperationException, so callers can tell an unsupported
                // annotation type apart from other failures, which raise TrapezeException.
                if (result == ErrorInvalidParameter)
                {
                    throw new InvalidOperationException(
                        $@"Cannot set display background colour on this type of annotation (No. {annotationNum}).");
                }
                throw new TrapezeException(
                    $@"Failed to set display background colour for annotation {annotationNum} to {colour}");
            }
            Log.Verbose(
                $@"Trapeze: Set display background colour for annotation {annotationNum} to {colour}");
        }

        /// <summary>
        /// Enables or disables the message bar.
        /// </summary>
        public bool EnableMessageBar
        {
            // true sends flags 0 and null text, the same call HideMessageBar makes. false sets
            // MessageBarDisabledFlag and sends non-null text, because, as the string itself
            // records, the flag has no effect when the text is null.
            set
            {
                string text = null;
                int flags = 0;
                if (!value)
                {
                    flags |= MessageBarDisabledFlag;
                    text = @"The noShowTrapezeMessageBar flag doesn't work if this string is null";
                }
                SetMessageBarText(flags, text, 1);
            }
        }

        /// <summary>
        /// Displays a message above the status bar.
        /// </summary>
        /// <param name="message">The message to be displayed</param>
        public void ShowMessageBar(string message)
        {
            // Flags 0 with non-null text shows the message. Passing null here does the same as
            // HideMessageBar.
            SetMessageBarText(0, message, 1);
        }

        public void HideMessageBar()
        {
            SetMessageBarText(0, null, 1);
        }

        /// <summary>
        /// Shared by every message-bar member: the flags go as wParam and the text goes as the
        /// string lParam.
        /// </summary>
        private void SetMessageBarText(int flags, string value, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Setting message bar text to '{value}' ({flags})", libCallDepth);
            if (SendMessage(TrapezeMessage.SetMessageBarText, flags, value) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to set message bar text"); }
            Log.Verbose(@"Trapeze: Set message bar text successfully");
        }

        /// <summary>
        /// Gets or sets the automatic exemption code action.
        /// </summary>
        public AutoExemptionCodeAction AutoExemptionCodeAction
        {
            // Reading goes through GetExemptionCodeAction, which takes a second round trip when
            // the action is FromSettings.
            get { return Get(TrapezeProperty.ExemptionCodeAction, 1); }
            // Writing sends the supplied object's ActionInfo by reference in a single SetProperty
            // message.
            set { Set(TrapezeProperty.ExemptionCodeAction, value, 1); }
        }

        /// <summary>
        /// Gets the most recent Exemption Codes.
        /// </summary>
        public TrapezeExemptionCodes MostRecentExemptionCodes
        {
            // Read-only. Get(ExemptionCodesProperty) builds the value from a TrapezeExemptionCodes
            // constructed with false, which the viewer then fills.
            get { return Get(TrapezeProperty.MostRecentExemptionCodes, 1); }
        }

        /// <summary>
        /// Sets the exemption codes of the specified annotation.
        /// </summary>
        /// <param name="annotationNum"></param>
        /// <param name="tpzExemptionCodes"></param>
        /// <exception cref="TrapezeException"></exception>
        public void SetExemptionCodes(int annotationNum, TrapezeExemptionCodes tpzExemptionCodes)
        {
            // The codes are passed by reference to the wrapper, but they arrive here as a by-value
            // parameter, so anything the viewer writes changes only this method's copy, not the
            // caller's variable.
            if (SendMessage(TrapezeMessage.SetExemptionCodes, annotationNum, ref tpzExemptionCodes) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set exemption codes of annotation {annotationNum}"); }
        }

        /// <summary>
        /// Displays the exemption codes dialog.
        /// </summary>
        /// <param name="tpzExemptionCodes">An initialised TrapezeExemptionCodes object with information required by the dialog.</param>
        /// <param name="hParentWindow">The parent window of the dialog.</param>
        /// <exception cref="TrapezeException">Thrown if the exemption code dialog could not be displayed.</exception>
        public void ShowExemptionCodeDialog(ref TrapezeExemptionCodes tpzExemptionCodes, IntPtr hParentWindow)
        {
            // A zero parent handle is only logged as an error; the dialog is still requested.
            if (hParentWindow == IntPtr.Zero)
            {
                Log.Error(@"Trapeze: Displaying exemption code dialog without a parent window.", 1);
            }
            // The pairs handle is captured before the call and handed to UpdatePairsHandle in the
            // finally block, whether the send succeeds or throws.
            var pairsHandle = tpzExemptionCodes.PairsHandle;
            // ParentWindow is written into the caller's struct, which is passed by ref, so it
            // stays set after the method returns.
            tpzExemptionCodes.ParentWindow = hParentWindow;
            try
            {
                if (SendMessage(TrapezeMessage.ExemptionCodesDialog, 0, ref tpzExemptionCodes) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to show exemption code dialog ({tpzExemptionCodes})"); }
            }
            finally
            {
                tpzExemptionCodes.UpdatePairsHandle(pairsHandle);
            }
        }


        /// <summary>
        /// Displays the exemption code pop-up menu.
        /// </summary>
        /// <param name="topLeft">Position of the menu</param>
        /// <param name="hParentWindow">Parent window</param>
        /// <returns>An object containing the code/description pair selected by the user, also when the user cancelled the pop-up menu.</returns>
        /// <exception cref="TrapezeException">Thrown if the pop-up menu couldn't be shown.</exception>
        public TrapezeExemptionCodes ShowExemptionCodeMenu(WinPoint topLeft, IntPtr hParentWindow)
        {
            // A fresh codes struct carries only the parent window; the viewer fills in the rest by
            // reference.
            var tpzExemptionCodes = new TrapezeExemptionCodes(false)
            { ParentWindow = hParentWindow };
            int result = SendMessage(TrapezeMessage.ShowExemptionCodeMenu, ref topLeft, ref tpzExemptionCodes);
            // Success and cancel both return the struct, so the caller must inspect its contents
            // to tell a selection from a dismissed menu. Only other replies throw.
            if (result == MessageSucceeded) { return tpzExemptionCodes; }
            if (result == ErrorCancelled) { return tpzExemptionCodes; }
            throw new TrapezeException($@"Failed to show exemption code menu ({tpzExemptionCodes}) at {topLeft}");
        }

        /// <summary>
        /// Gets all of the exemption codes and description pairs of the specified annotation.
        /// </summary>
        /// <param name="annotationNum">Annotation number</param>
        /// <returns>The exemption codes that are present for the specified annotation.</returns>
        /// <exception cref="TrapezeException">Thrown if the exemption codes cannot be retrieved.</exception>
        public TrapezeExemptionCodes GetExemptionCodes(int annotationNum)
        {
            // A fresh struct is filled by the viewer; after a successful read,
            // Update(WinHandle.Null) is called on its PairsHandle before it is returned.
            var tpzExemptionCodes = new TrapezeExemptionCodes();
            if (SendMessage(TrapezeMessage.GetExemptionCodes, annotationNum, ref tpzExemptionCodes) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get exemption codes of annotation {annotationNum}"); }
            tpzExemptionCodes.PairsHandle.Update(WinHandle.Null);
            return tpzExemptionCodes;
        }
        #endregion ============= New methods that work in managed code, unlike GetString  =============

        #region ============= Documents to TRIM  =============

        /// <summary>
        /// Indicates whether TRIM is configured.
        /// </summary>
        public bool TrimIsConfigured
        {
            get
            {
                // Only a reply of exactly 1 counts as configured; 0 or any other number reads as
                // false.
                int result = 0;
                if (SendMessage(TrapezeMessage.IsTrimConfigured, 0, ref result) != MessageSucceeded)
                    { throw new TrapezeException(@"Failed to determine if TRIM is configured"); }
                return result == 1;
            }
        }

		/// <summary>
		/// Forwards unchanged to SaveToTrimOk; the Obsolete attribute points callers at compile
		/// time to the renamed method.
		/// </summary>
		[Obsolete(@"This method has been renamed to SaveToTrimOk, matching the ReSharper naming rules.")]
		public bool SaveToTrimOK()
		{
			return SaveToTrimOk();
		}

		/// <summary>
        /// Saves the current document to TRIM as a new record.
        /// </summary>
		/// <returns><c>true</c> if the document was saved, or <c>false</c> if the user cancelled the save.</returns>
        /// <exception cref="TrapezeException">Thrown if the document could not be saved.</exception>
        public bool SaveToTrimOk()
        {
            Log.Verbose(@"Trapeze: saving current document to TRIM as new record");
            // The reply picks one of three outcomes: 0 returns true, the cancel code returns
            // false, and any other reply throws TrapezeException.
            switch (SendMessage(TrapezeMessage.SaveAsTrim, 0, 0))
            {
                case 0:
                    Log.Info(@"Trapeze: saved to TRIM successfully");
                    return true;

                case ErrorCancelled:
                    Log.Verbose(@"Trapeze: save to TRIM cancelled by user");
                    return false;

                default:
                    throw new TrapezeException(@"Failed to save document to TRIM");
            }
        }
        #endregion ============= Documents to TRIM  =============


        #region ~~~~~~ Notifications ~~~~~~

        /// <summary>
        /// With no subscriber, the request is ignored without any error or log entry.
        /// </summary>
        internal void ShowAboutBox()
        {
            if (AboutBoxEvent != null) { AboutBoxEvent(this, new EventArgs()); }
        }

        internal void ShowHelpTopics()
        {
            if (HelpTopicsEvent != null) { HelpTopicsEvent(this, new EventArgs()); }
        }

        /// <summary>
        /// The toolbar menu rectangle is read from the viewer only when a handler is attached,
        /// which saves a property round trip otherwise. The rectangle then reaches the handler in
        /// ToolbarMenuEventArgs.
        /// </summary>
        internal void ShowToolbarMenu()
        {
            if (ToolbarMenuEvent != null)
            {
                WinRect location = Get(TrapezeProperty.ToolbarMenuLocation, 1);
                ToolbarMenuEvent(this, new ToolbarMenuEventArgs(location));
            }
        }

        /// <summary>
        /// Maps the viewer's custom command number to its event, so 3 raises CustomCommand3Event.
        /// Numbers outside 1 to 8 throw ArgumentOutOfRangeException.
        /// </summary>
        internal void ExecuteCustomCommand(int customCommandNum)
        {
            switch (customCommandNum)
            {
                case 1: ExecuteCustomCommand(CustomCommand1Event, customCommandNum); return;
                case 2: ExecuteCustomCommand(CustomCommand2Event, customCommandNum); return;
                case 3: ExecuteCustomCommand(CustomCommand3Event, customCommandNum); return;
                case 4: ExecuteCustomCommand(CustomCommand4Event, customCommandNum); return;
                case 5: ExecuteCustomCommand(CustomCommand5Event, customCommandNum); return;
                case 6: ExecuteCustomCommand(CustomCommand6Event, customCommandNum); return;
                case 7: ExecuteCustomCommand(CustomCommand7Event, customCommandNum); return;
                case 8: ExecuteCustomCommand(CustomCommand8Event, customCommandNum); return;
                default:
                    throw new ArgumentOutOfRangeException(nameof(customCommandNum), customCommandNum, @"Custom command number must be in range 1 - 8 inclusive");
            }
        }

        private void ExecuteCustomCommand(EventHandler eventHandler, int customCommandNum)
        {
            // A command with no subscriber is logged at info level and dropped rather than treated
            // as an error.
            if (eventHandler == null)
            {
                Log.Info($@"Trapeze: Custom command {customCommandNum} dropped, no handler", 1);
                return;
            }
            eventHandler(this, new EventArgs());
        }

        /// <summary>
        /// Tell overloads without a return value only raise the matching event when someone has
        /// subscribed; nothing is returned from them.
        /// </summary>
        internal void Tell(ContextMenuNotification notification)
        {
            if (ContextMenuEvent != null) { ContextMenuEvent(this, new ContextMenuEventArgs(notification)); }
        }

        internal void Tell(ImageSelectionChangedNotification notification)
        {
            if (ImageSelectionChangedEvent != null) { ImageSelectionChangedEvent(this, new EventArgs()); }
        }

        internal void Tell(DocumentClosedNotification notification)
        {
            if (DocumentClosedEvent != null) { DocumentClosedEvent(this, new EventArgs()); }
        }

        internal void Tell(PageChangedNotification notification)
        {
            // Clearing the flag before raising the event means CurrentPageNum queries the viewer
            // again inside PageChanged handlers instead of returning -1.
            _pageChanging = false;
            if (PageChangedEvent != null) { PageChangedEvent(this, new PageChangedEventArgs(notification)); }
        }

        internal int Tell(PageChangingNotification notification)
        {
            // The flag is set before handlers run, so CurrentPageNum returns -1 inside a
            // PageChanging handler. If the change is cancelled, no page-changed notification
            // follows, so the flag is cleared here.
            _pageChanging = true;
            var notificationArgs = new PageChangingEventArgs(notification);
            if (PageChangingEvent != null) { PageChangingEvent(this, notificationArgs); }
            if (notificationArgs.Cancel) { _pageChanging = false; }
            return notificationArgs.Cancel ? 1 : 0;
        }

        /// <summary>
        /// Returns 1 when a handler set Cancel and 0 otherwise, including when no handler is
        /// attached.
        /// </summary>
        internal int Tell(AnnotationSizingNotification notification)
        {
            var notificationArgs = new AnnotationChangingEventArgs(notification);
            if (AnnotationSizingEvent != null) { AnnotationSizingEvent(this, notificationArgs); }
            return notificationArgs.Cancel ? 1 : 0;
        }

        /// <summary>
        /// Same contract as the sizing notification: 1 only when a handler set Cancel on the shared
        /// args.
        /// </summary>
        internal int Tell(AnnotationEditingNotification notification)
        {
            var notificationArgs = new AnnotationChangingEventArgs(notification);
            if (AnnotationEditingEvent != null) { AnnotationEditingEvent(this, notificationArgs); }
            return notificationArgs.Cancel ? 1 : 0;
        }

        /// <summary>
        /// Same contract again: the drag is reported as cancelled (1) only when a subscriber set
        /// Cancel.
        /// </summary>
        internal int Tell(AnnotationBeginDragNotification notification)
        {
            var notificationArgs = new AnnotationChangingEventArgs(notification);
            if (AnnotationBeginDragEvent != null) { AnnotationBeginDragEvent(this, notificationArgs); }
            return notificationArgs.Cancel ? 1 : 0;
        }

        internal void Tell(AnnotationCreatedNotification notification)
        {
            if (AnnotationCreatedEvent != null) { AnnotationCreatedEvent(this, new AnnotationCreatedEventArgs(notification)); }
        }

        internal int Tell(AnnotationChangedNotification notification)
        {
            // An annotation number of MultipleSelected (-1) means several annotations changed at
            // once and raises AnnotationsChangedEvent instead. With no handler for it, the method
            // returns 1 rather than 0.
            if (notification.AnnotationNum == MultipleSelected)
            {
                if (AnnotationsChangedEvent == null) { return 1; }
                AnnotationsChangedEvent(this, new EventArgs());
                return 0;
            }
            // For a single annotation the result is always 0, whether or not anyone handles the
            // event.
            if (AnnotationChangedEvent != null) { AnnotationChangedEvent(this, new AnnotationChangedEventArgs(notification)); }
            return 0;
        }

        internal int Tell(AnnotationDeletingNotification notification)
        {
            bool cancel;
            // Deletes of several annotations go to AnnotationsDeletingEvent. With no subscriber
            // the method returns 2, a value distinct from both 0 and the 1 used for cancel.
            if (notification.AnnotationNum == MultipleSelected)
            {
                if (AnnotationsDeletingEvent == null) { return 2; }
                var multipleArgs = new AnnotationsDeletingEventArgs(notification);
                AnnotationsDeletingEvent(this, multipleArgs);
                cancel = multipleArgs.Cancel;
            }
            else
            {
                // For a single annotation the args are built even when no one has subscribed, and
                // their Cancel value decides the result.
                var singleArgs = new AnnotationDeletingEventArgs(notification);
                if (AnnotationDeletingEvent != null) { AnnotationDeletingEvent(this, singleArgs); }
                cancel = singleArgs.Cancel;
            }
            return cancel ? 1 : 0;
        }

        internal void Tell(PagesMovedNotification notification)
        {
            if (PagesMovedEvent != null) { PagesMovedEvent(this, new PagesMovedEventArgs(notification)); }
        }

        internal void Tell(PagesDeletedNotification notification)
        {
            if (PagesDeletedEvent != null) { PagesDeletedEvent(this, new PagesDeletedEventArgs(notification)); }
        }

        internal void Tell(PagesInsertedNotification notification)
        {
            if (PagesInsertedEvent != null) { PagesInsertedEvent(this, new PagesInsertedEventArgs(notification)); }
        }

        internal void Tell(ExemptionCodeActionNotification notification)
        {
            if (AddingAutoExemptionCodesEvent != null) { AddingAutoExemptionCodesEvent(this, new AddingAutoExemptionCodesEventArgs(notification)); }
        }

        /// <summary>
        /// Assigned by the command-complete notification before the event is raised, so handlers
        /// and later readers see the same object. It keeps the most recent result until the next
        /// such notification.
        /// </summary>
        public CommandCompleteEventArgs LastCommandResult { get; set; }

        internal void Tell(CommandCompleteNotification notification)
        {
            LastCommandResult = new CommandCompleteEventArgs(notification);
            if (CommandCompleteEvent != null) { CommandCompleteEvent(this, LastCommandResult); }
        }


        internal void Tell(SaveCompletedNotification notification)
        {
            // Save reads this flag straight after executing the save command. It starts true and
            // then mirrors each save-completed notification, so it holds whatever the latest one
            // reported.
            _lastSaveCommandSucceeded = notification.Succeeded;
        }

        /// <summary>
        /// Both outputs are read from the args after any handler has run. With no subscriber they
        /// are the args' own initial values.
        /// </summary>
        internal void Tell(NonFileDocRetrievedNotification notification, out bool cancel, out bool deleteTempFile)
        {
            var notificationArgs = new NonFileDocRetrievedEventArgs(notification);
            if (NonFileDocRetrievedEvent != null) { NonFileDocRetrievedEvent(this, notificationArgs); }
            cancel = notificationArgs.Cancel;
            deleteTempFile = notificationArgs.DeleteTempFile;
        }

        internal void Tell(StatusTextNotification notification)
        {
            if (StatusTextChangingEvent != null) { StatusTextChangingEvent(this, new StatusTextChangingEventArgs(notification)); }
        }

        /// <summary>
        /// cancel reflects the args after any handler has run, and the caller decides what to do
        /// with it.
        /// </summary>
        internal void Tell(ProgressNotification notification, out bool cancel)
        {
            ProgressEventArgs notificationArgs = new ProgressEventArgs(notification);
            if (ProgressEvent != null) { ProgressEvent(this, notificationArgs); }
            cancel = notificationArgs.Cancel;
        }

        #endregion ~~~~~~ Notifications ~~~~~~


        #region ~~~~~~ Messaging ~~~~~~

        /// <summary>
        /// Standard Win32 message numbers for WM_NOTIFY and WM_COMMAND.
        /// </summary>
        private const int WmNotify = 0x4E;
        private const int WmCommand = 0x111;

        /// <summary>
        /// Notification codes matched against PluginNotification.NotificationCode in
        /// GetNotification. A code with no case there is logged as unhandled, and its message falls
        /// through to base processing.
        /// </summary>
        private const int TpnSetFocus = -7;
        private const int TpnPageChanged = 6;
        private const int TpnDocumentOpened = 8;
        private const int TpnSaveCompleted = 11;
        private const int TpnDocumentClosed = 12;
        private const int TpnPagesDeleted = 13;
        private const int TpnPagesInserted = 14;
        private const int TpnPagesMoved = 15;
        private const int TpnImageSelectionChanged = 18;
        private const int TpnCommand = 19;
        private const int TpnPageChanging = 21;
        private const int TpnContextMenu = 23;
        private const int TpnAnnotationBeginDrag = 24;
        private const int TpnAnnotationEditing = 25;
        private const int TpnAnnotationSizing = 26;
        private const int TpnCommandComplete = 27;
        private const int TpnAnnotationCreated = 31;
        private const int TpnNonFileDocRetrieved = 37;
        /// <summary>
        /// Status text arrives under two codes, one per character set. Both produce a
        /// StatusTextNotification, but each is read through a different structure type.
        /// </summary>
        private const int TpnStatusTextAnsi = 39;
        private const int TpnStatusTextWide = 45;
        private const int TpnAddingAutoExemptionCodes = 48;
        private const int TpnProgress = 50;
        private const int TpnAnnotationChanged = 54;
        private const int TpnAnnotationDeleting = 55;

        /// <summary>
        /// Override WndProc to intercept windows messages.
        /// </summary>
        /// <param name="message">The reference to the message structure that was sent to the system.</param>
        protected override void WndProc(ref Message message)
        {
            // Catching every exception keeps managed exceptions from leaving the window procedure.
            // A message whose handling throws is logged and gets no further processing.
            try
            {
                HandleWindowMessage(ref message);
            }
            catch (Exception ex)
            {
                Log.Error(ex, @"Trapeze: Failed to process window message");
            }
        }

        private void HandleWindowMessage(ref Message message)
        {
            // Only WM_NOTIFY is intercepted; one that is not the viewer's goes on to the normal
            // UserControl processing, as all other messages do.
            if (message.Msg == WmNotify)
            {
                HandleNotificationMessage(ref message);
            }
            else
            {
                base.WndProc(ref message);
            }
        }

        /// <summary>
        /// Handles a Trapeze notification message, keeping the notification in _currentNotification
        /// while it is being handled and clearing it afterwards.
        /// </summary>
        /// <param name="message">The message.</param>
        private void HandleNotificationMessage(ref Message message)
        {
            try
            {
                _currentNotification = GetNotification(ref message);
                if (_currentNotification != null)
                {
                    // message.Result carries the handler's int back to the viewer as the reply to
                    // its SendMessage.
                    message.Result = HandleNotificationMessage(_currentNotification, ref message);
                }
                else
                {
                    // Notifications from other windows, notifications with unknown codes, and
                    // notifications that arrive before initialisation all get default UserControl
                    // processing.
                    base.WndProc(ref message);
                }
            }
            catch (Exception exception)
            {
                // The catch runs before the finally block, so _currentNotification is still set
                // and appears in the error log.
                Log.Error(exception, $@"Trapeze: Failed to handle message {message} for notification {_currentNotification}");
            }
            finally
            {
                // Cleared after every message, so outside notification handling this field is
                // null.
                _currentNotification = null;
            }
        }

        /// <summary>
        /// Handles the notification message.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="message">The Windows message.</param>
        /// <returns></returns>
        private IntPtr HandleNotificationMessage(PluginNotification notification, ref Message message)
        {
            // LogTimer wraps the handling so that the time taken is logged for each notification
            // type.
            using (new LogTimer($@"Handling {notification.GetType()}"))
            {
                int result = notification.Handle(this);
                // UpdateLParam runs after Handle, so whatever the handlers changed on the
                // notification object is available to it along with the message's LParam.
                notification.UpdateLParam(message.LParam);
                return (IntPtr) result;
            }
        }

        /// <summary>
        /// Converts the LParam of a Windows message (as a pointer to a Trapeze notification structure) to
        /// an instance of the appropriate PluginNotification sub-class.
        /// </summary>
        /// <param name="message">The Windows message received.</param>
        /// <returns>A Trapeze notification, or null if the message couldn't be handled by
        /// this plugin, e.g. if the message comes from a different window.</returns>
        private PluginNotification GetNotification(ref Message message)
        {
            // Without a viewer handle there is nothing to compare the sender with, so every
            // WM_NOTIFY goes to base processing.
            if (_hPluginWindow == IntPtr.Zero) { return null; }
            // The LParam is first read as the common PluginNotification header only to check the
            // sender and the code. The matching subclass is then marshalled from the same pointer
            // in the switch below.
            var notification = (PluginNotification) message.GetLParam(typeof (PluginNotification));
            // Worked case: a WM_NOTIFY from another child control carries a different
            // FromWindowHandle, so it is logged at verbose level and null is returned.
            if ((IntPtr) notification.FromWindowHandle != _hPluginWindow)
            {
                Log.Verbose(
                    $@"Trapeze: Notification {notification} from window {notification.FromWindowHandle}, not plugin window {_hPluginWindow}");
                return null;
            }
            switch (notification.NotificationCode)
            {
                case TpnSetFocus:
                    return (SetFocusNotification) message.GetLParam(typeof (SetFocusNotification));
                case TpnPageChanged:
                    return (PageChangedNotification) message.GetLParam(typeof (PageChangedNotification));
                case TpnPageChanging:
                    return (PageChangingNotification) message.GetLParam(typeof (PageChangingNotification));
                case TpnCommand:
                    return (CommandNotification) message.GetLParam(typeof (CommandNotification));
                case TpnContextMenu:
                    return (ContextMenuNotification) message.GetLParam(typeof (ContextMenuNotification));
                case TpnAnnotationSizing:
                    return (AnnotationSizingNotification) message.GetLParam(typeof (AnnotationSizingNotification));
                case TpnAnnotationEditing:
                    return (AnnotationEditingNotification) message.GetLParam(typeof (AnnotationEditingNotification));
                case TpnAnnotationBeginDrag:
                    return (AnnotationBeginDragNotification) message.GetLParam(typeof (AnnotationBeginDragNotification));
                case TpnAnnotationCreated:
                    return (AnnotationCreatedNotification) message.GetLParam(typeof (AnnotationCreatedNotification));
                case TpnAnnotationChanged:
                    return (AnnotationChangedNotification) message.GetLParam(typeof (AnnotationChangedNotification));
                case TpnAnnotationDeleting:
                    return (AnnotationDeletingNotification) message.GetLParam(typeof (AnnotationDeletingNotification));
                case TpnPagesDeleted:
                    return (PagesDeletedNotification) message.GetLParam(typeof (PagesDeletedNotification));
                case TpnPagesInserted:
                    return (PagesInsertedNotification) message.GetLParam(typeof (PagesInsertedNotification));
                case TpnPagesMoved:
                    return (PagesMovedNotification) message.GetLParam(typeof (PagesMovedNotification));
                case TpnCommandComplete:
                    return (CommandCompleteNotification) message.GetLParam(typeof (CommandCompleteNotification));
                case TpnImageSelectionChanged:
                    return (ImageSelectionChangedNotification) message.GetLParam(typeof (ImageSelectionChangedNotification));
                case TpnDocumentClosed:
                    return (DocumentClosedNotification) message.GetLParam(typeof (DocumentClosedNotification));
                case TpnDocumentOpened:
                    return (DocumentOpenedNotification) message.GetLParam(typeof (DocumentOpenedNotification));
                case TpnSaveCompleted:
                    return (SaveCompletedNotification) message.GetLParam(typeof (SaveCompletedNotification));
                case TpnStatusTextWide:
                    return (StatusTextNotification) message.GetLParam(typeof (StatusTextNotification_Wide));
                case TpnStatusTextAnsi:
                    return (StatusTextNotification) message.GetLParam(typeof (StatusTextNotification_Ansi));
                case TpnNonFileDocRetrieved:
                    return (NonFileDocRetrievedNotification) message.GetLParam(typeof (NonFileDocRetrievedNotification));
                case TpnProgress:
                    return (ProgressNotification) message.GetLParam(typeof (ProgressNotification));
                case TpnAddingAutoExemptionCodes:
                    return (ExemptionCodeActionNotification) message.GetLParam(typeof (ExemptionCodeActionNotification));
                default:
                    notification.LogUnhandled();
                    return null;
            }
        }


        /// <summary>
        /// Reads a string in two passes. The first send, with an empty GetStringPropertyInfo, only
        /// learns sizeInChars; a second send then fills a buffer of that size. For example, a reply
        /// of 12 leads to a 12-character buffer, and the result is read from info.Value.
        /// </summary>
        private string GetString(TrapezeMessage message, int id, string description, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose(
                $@"Trapeze: Getting size of string for message ""{message}"", id {id} ({description})",
                libCallDepth);
            GetStringPropertyInfo info = new GetStringPropertyInfo();
            if (SendMessage(message, id, ref info) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get size of string."); }
            int size = info.sizeInChars;
            Log.Verbose(
                $@"Trapeze: Getting {size}-character string for message ""{message}"", id {id} ({description})",
                libCallDepth);
            // The sized instance is owned by the using block and is released after Value has been
            // read or after the second send throws.
            info = new GetStringPropertyInfo(size, description);
            using (info)
            {
                if (SendMessage(message, id, ref info) != MessageSucceeded)
                    { throw new TrapezeException(@"Failed to get string"); }
                return info.Value;
            }
        }

        /// <summary>
        /// Uses the same two-pass pattern as GetString, but for group lists. It calls the extern
        /// SendMessage directly, which is why the initialisation check is repeated here.
        /// </summary>
        private List<string> GetAnnotationGroups(TrapezeMessage message, int wParam)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException("Trapeze plugin not initialised"); }
            GetAnnotationGroupsInfo info = new GetAnnotationGroupsInfo();
            if (SendMessage(_hPluginWindow, message.Code, wParam, ref info) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get count of annotation groups ({message}, {wParam})"); }
            // A group count of zero returns an empty list at once, skipping the second send and
            // any buffer allocation.
            if (info.groupCount == 0)
                { return new List<string>(); }
            int size = info.sizeInChars;
            info = new GetAnnotationGroupsInfo(size);
            using (info)
            {
                if (SendMessage(_hPluginWindow, message.Code, wParam, ref info) != MessageSucceeded)
                    { throw new TrapezeException($@"Failed to get annotation groups ({message}, {wParam}), reqd size = {size}"); }
                return info.Groups;
            }
        }

        /// <summary>
        /// Reads an exemption-code action through the raw extern. The first GetProperty fills in
        /// the action and a size; only when the action is FromSettings is a WinPointer of that size
        /// attached and the property read again to fill in the code/description pairs.
        /// </summary>
        private ExemptionCodeActionInfo GetExemptionCodeAction(int propertyCode)
        {
            ExemptionCodeActionInfo info = new ExemptionCodeActionInfo();
            if (SendMessage(_hPluginWindow, TrapezeMessage.GetProperty.Code, propertyCode, ref info) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get exemption code action ({propertyCode})"); }
            // Actions other than FromSettings need no pair list, so the first reply is returned as
            // it is.
            if (info.Action != ExemptionCodeActions.FromSettings) { return info; }
            info.exemptionCodePairs = new WinPointer(info.Size, @"Code/description pairs for exemption code action");
            if (SendMessage(_hPluginWindow, TrapezeMessage.GetProperty.Code, propertyCode, ref info) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get exemption code action ({propertyCode}) exemption codes"); }
            return info;
        }
        #endregion ~~~~~~ Messaging ~~~~~~

        #region ~~~~~~ Construction ~~~~~~

        /// <exception cref="ArgumentNullException">licenceKey</exception>
        /// <exception cref="TrapezeException">Failed to set the Trapeze licence.</exception>
        private void SetLicence(string customer, string location, string licenceKey, int libCallDepth)
        {
            ++libCallDepth;
            if (licenceKey == null) { throw new ArgumentNullException(nameof(licenceKey)); }
            // Only the location is written to the log; the customer and the key are not.
            Log.Verbose(
                $@"Trapeze: Setting licence, Location: ""{location}""");
            if (!SetTrapezeLicense(customer, location, licenceKey))
            {
                // ErrorAlreadyExists is raised as a plain Exception rather than TrapezeException,
                // so handlers that catch only TrapezeException do not catch a repeated licence
                // call.
                if (Trapeze.GetLastTrapezeErrorCode() == ErrorAlreadyExists)
                { throw new Exception(@"Failed to set the Trapeze licence, the licence has already been set."); }
                throw new TrapezeException(@"Failed to set the Trapeze licence");
            }
            Log.Info(@"Trapeze: Trapeze licence set", libCallDepth);
        }

        /// <summary>
        /// Sets the path to the Trapeze INI file, relative to the directory of the executing assembly.
        /// </summary>
        /// <exception cref="TrapezeException"></exception>
        private static void SetIniFilePath(string iniFilePath, int libCallDepth)
        {
            ++libCallDepth;
            // The INI path is resolved against the folder holding this assembly, not the current
            // directory, so "Trapeze.ini" becomes <assembly folder>\Trapeze.ini. Path.Combine
            // returns iniFilePath itself when it is already rooted.
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var iniPath = Path.Combine(directory, iniFilePath);
            Log.Verbose($@"Trapeze: Setting plugin ini file to ""{iniPath}""");
            if (!SetTrapezeIniFile(iniPath))
                { throw new TrapezeException(@"Failed to set Trapeze INI file path"); }
            Log.Info($@"Trapeze: Trapeze INI file path set to {iniPath}", libCallDepth);
        }

        /// <exception cref="TrapezeException"></exception>
        internal static void SetPreferencesRegistryRoot(string preferencesRegistryRoot, int libCallDepth)
        {
            ++libCallDepth;
            // rootKey is built only for log and error text, quoted and prefixed with HKCU; the
            // native call receives the caller's string unchanged.
            var rootKey = $@"""HKCU\{preferencesRegistryRoot}""";
            Log.Verbose($@"Trapeze: Setting plugin preferences root key to {rootKey}", libCallDepth);
            if (!SetTrapezeWindowPrefsRoot(preferencesRegistryRoot))
                { throw new TrapezeException($@"Failed to set Trapeze preferences root to {rootKey}"); }
            Log.Info($@"Trapeze: Set Trapeze preferences root to {rootKey}", libCallDepth);
        }

        /// <summary>
        /// Creates the Trapeze window to be associated with the plugin window.
        /// </summary>
        /// <param name="libCallDepth">The number of layers of Trapeze-calling methods currently executing.</param>
        /// <exception cref="TrapezeException">Thrown if the Trapeze window cannot be created.</exception>
        private void CreateTrapezePluginWindow(int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose(@"Trapeze: Creating Trapeze window");
            // The viewer is created as a child of this control's Handle, at 0,0 with the control's
            // current Width and Height. Reading Handle makes WinForms create the control's own
            // window if it does not exist yet.
            _hPluginWindow = CreateTrapezeWindow(WindowStyle.Child | WindowStyle.Visible | WindowStyle.PlugIn |
                                       WindowStyle.FillParent | WindowStyle.NoToolbarCustomize |
                                       WindowStyle.OwnTooltips | WindowStyle.NoDragDrop, 0, 0, Width, Height,
                                       Handle, 0);
            // A zero handle is the only failure signal checked. On failure _hPluginWindow stays
            // zero, so IsInitialised stays false and the wrappers keep refusing calls.
            if (_hPluginWindow == IntPtr.Zero)
                { throw new TrapezeException(@"Failed to create a plug-in TrapezeWindow"); }
            Log.Info($@"Trapeze: Created Trapeze plugin window (handle = {_hPluginWindow}) with style {WindowStyle.Child | WindowStyle.Visible | WindowStyle.PlugIn | WindowStyle.FillParent | WindowStyle.NoToolbarCustomize | WindowStyle.OwnTooltips | WindowStyle.NoDragDrop}", libCallDepth);
        }

        private void DestroyTrapezePluginWindow()
        {
            // A second call, or a call before Initialise, returns at once because the handle is
            // already zero.
            if (_hPluginWindow == IntPtr.Zero) { return; }
            // A failed destroy is logged, not thrown, and the handle is set to zero either way, so
            // every wrapper refuses further calls after ShutDown.
            if (!DestroyTrapezeWindow(_hPluginWindow))
            {
                Windows.LogHResult(Trapeze.GetLastTrapezeErrorCode(),
                    $@"Failed to destroy Trapeze Window {_hPluginWindow}");
            }
            _hPluginWindow = IntPtr.Zero;
        }

        /// <summary>
        /// Used by SetCurrentStampId, which treats a reply of zero as success. The TrapezeMessage
        /// wrappers instead compare their replies with MessageSucceeded (-1).
        /// </summary>
        private int SendWindowsCommandMessage(int wParam, int lParam)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending WM_COMMAND message, wParam = {wParam}, lParam = {lParam}");
            return SendMessage(_hPluginWindow, WmCommand, wParam, lParam);
        }

        /// <summary>
        /// Every wrapper below follows the same pattern: it throws InvalidOperationException before
        /// Initialise, logs, then forwards message.Code and its arguments to the matching user32
        /// SendMessage import, returning the raw reply for the caller to compare with
        /// MessageSucceeded.
        /// </summary>
        private int SendMessage(TrapezeMessage message, int wParam, int value)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, value = {value} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, value);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref int value)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for int (wParam = {wParam})");
            // value is passed by reference, so the viewer writes its answer straight into the
            // caller's int; Get(IntProperty) and TrimIsConfigured read their results this way.
            return SendMessage(_hPluginWindow, message.Code, wParam, ref value);
        }

        private int SendMessage(TrapezeMessage message, int wParam, string value)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, value = ""{value}"" (wParam = {wParam})");
            // A null string, which HideMessageBar and ReloadStamps can pass, is marshalled as a
            // null pointer.
            return SendMessage(_hPluginWindow, message.Code, wParam, value);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref GetStringPropertyInfo value)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for string (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref value);
        }

        private int SendMessage(TrapezeMessage message, int wParam, bool value)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            // true travels as -1 and false as 0. Execute sends its force argument this way, while
            // Set(BoolProperty) uses the int overload and sends 1 for true.
            int messageValue = value ? -1 : 0;
            Log.Verbose($@"Trapeze: Sending {message}, value = {value} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, messageValue);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref bool value)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            // reply starts nonzero and is replaced when the viewer writes to it. value is derived
            // from reply after the call whatever the result, so callers rely on it only once the
            // result is MessageSucceeded.
            int reply = 0x37;
            Log.Verbose($@"Trapeze: Sending {message} for bool (wParam = {wParam})");
            int result = SendMessage(_hPluginWindow, message.Code, wParam, ref reply);
            // Any nonzero int reads as true, so both 1 and -1 give true.
            value = reply != 0;
            return result;
        }

        private int SendMessage(TrapezeMessage message, int wParam, IntPtr value)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, value = {value} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, value);
        }

        private int SendMessage(TrapezeMessage message, string wParam, Variant value)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            // Here the preference's registry path goes as the string wParam and the Variant goes
            // as lParam; SetPreference and GetBoolPreference use this overload.
            Log.Verbose($@"Trapeze: Sending {message}, variant = ""{value}"", wParam = ""{wParam}""");
            return SendMessage(_hPluginWindow, message.Code, wParam, value);
        }

        private int SendMessage(TrapezeMessage message, int wParam, TrapezeColour colour)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, colour = ""{colour}"", wParam = {wParam}");
            return SendMessage(_hPluginWindow, message.Code, wParam, colour);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref TrapezeColour colour)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for colour (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref colour);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref WinRect rectangle)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for rectangle (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref rectangle);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref DateTime dateTime, DateTimeKind dateTimeKind)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for date/time (wParam = {wParam})");
            // The DateTime is converted to a SystemTime for the call and read back with the
            // caller's DateTimeKind. The annotation time getters pass Utc and seed the value with
            // DateTime.Now, which the read-back overwrites.
            SystemTime systemTime = new SystemTime(dateTime);
            int result = SendMessage(_hPluginWindow, message.Code, wParam, ref systemTime);
            dateTime = systemTime.GetDateTime(dateTimeKind);
            return result;
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref WinPoint point)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for point {point} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref point);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref WinMenuHandle menu)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for menu {menu} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref menu);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref ResolutionScale resolutionScale)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for resolution/scale (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref resolutionScale);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref TiffDocument.ResolutionScale resolutionScale)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for resolution/scale (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref resolutionScale);
        }

        private int SendMessage(TrapezeMessage message, int annotationType, ref RectangleRedactionInfo redactionInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, type = {annotationType}, redaction = {redactionInfo}");
            return SendMessage(_hPluginWindow, message.Code, annotationType, ref redactionInfo);
        }

        private int SendMessage(TrapezeMessage message, int annotationType, ref RectangleAnnotationInfo annotationInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, type = {annotationType}, annotation = {annotationInfo}");
            return SendMessage(_hPluginWindow, message.Code, annotationType, ref annotationInfo);
        }

        private int SendMessage(TrapezeMessage message, int annotationType, ref PictureAnnotationInfo annotationInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, type = {annotationType}, annotation = {annotationInfo}");
            return SendMessage(_hPluginWindow, message.Code, annotationType, ref annotationInfo);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref SetAnnotationGroupsInfo groupsInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, annotation groups = {groupsInfo} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref groupsInfo);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref TrapezeAnnotationPropertyInfo propsInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, annotation property = {propsInfo} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref propsInfo);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref FileOpenInfo fileInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, file open = {fileInfo} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref fileInfo);
        }

        private int SendMessage(TrapezeMessage message, int annotationNum, ref TrapezeExemptionCodes tpzExemptionCodes)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, annotation #{annotationNum}, exemption codes = {tpzExemptionCodes}");
            return SendMessage(_hPluginWindow, message.Code, annotationNum, ref tpzExemptionCodes);
        }

        private int SendMessage(TrapezeMessage message, ref WinPoint point, ref TrapezeExemptionCodes tpzExemptionCodes)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, at {point}");
            return SendMessage(_hPluginWindow, message.Code, ref point, ref tpzExemptionCodes);
        }

        private int SendMessage(TrapezeMessage message, AnnotationPreferenceTypes annotationPreferencesType, IntPtr hParentWindow)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, annotation preferences type #{annotationPreferencesType}, parent window = {hParentWindow}");
            // The preference type is narrowed to short with unchecked, to fit the short-wParam
            // import, so a value outside the short range wraps instead of throwing.
            return SendMessage(_hPluginWindow, message.Code, unchecked((short) annotationPreferencesType), hParentWindow);
        }

        private int SendMessage(TrapezeMessage message, bool copy, ref WinHandle handle)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, handle = {handle} (wParam (copy) = {copy})");
            // copy travels as 1 or 0 here, not as the -1 used by the bool-value overload; GetDib
            // passes true.
            return SendMessage(_hPluginWindow, message.Code, copy ? 1 : 0, ref handle);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref AppendDibInfo appendDibInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, DIB = {appendDibInfo} (wParam = {wParam})");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref appendDibInfo);
        }

        private int SendMessage(TrapezeMessage message, int pageNum, ref OcrInfoRec ocrInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, page #{pageNum}, OCR info = {ocrInfo}");
            return SendMessage(_hPluginWindow, message.Code, pageNum, ref ocrInfo);
        }

        private int SendMessage(TrapezeMessage message, int pageNum, ref OcrTextDataRec ocrText)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, page #{pageNum}, OCR text = {ocrText}");
            return SendMessage(_hPluginWindow, message.Code, pageNum, ref ocrText);
        }

        private int SendMessage(TrapezeMessage message, int pageNum, ref Trapeze.BarcodeFindInfo barcodeFindInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, page #{pageNum}, barcode find info = {barcodeFindInfo}");
            return SendMessage(_hPluginWindow, message.Code, pageNum, ref barcodeFindInfo);
        }

        private int SendMessage(TrapezeMessage message, int annotationNum, ref AnnotationTypes annotationType)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for annotation type, annotation #{annotationNum}");
            return SendMessage(_hPluginWindow, message.Code, annotationNum, ref annotationType);
        }

        private int SendMessage(TrapezeMessage message, ref int size, ref TrapezeAnnotations annotations)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for annotations");
            // Both size and annotations are passed by reference, so GetCurrentPageAnnotations
            // receives both straight into its PageAnnotations fields.
            return SendMessage(_hPluginWindow, message.Code, ref size, ref annotations);
        }

        private int SendMessage(TrapezeMessage message, int size, TrapezeAnnotations annotations)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, size = {size}");
            // The setting counterpart passes size and annotations by value, taken from the
            // PageAnnotations the caller supplies.
            return SendMessage(_hPluginWindow, message.Code, size, annotations);
        }

        private int SendMessage(TrapezeMessage message, int pageNumber, ref AnnotationsInfo annotationsInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, pageNumber = {pageNumber}");
            return SendMessage(_hPluginWindow, message.Code, pageNumber, ref annotationsInfo);
        }

        private int SendMessage(TrapezeMessage message, int pageNumber, AnnotationsInfo annotationsInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, pageNumber = {pageNumber}");
            return SendMessage(_hPluginWindow, message.Code, pageNumber, annotationsInfo);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref ExemptionCodeActionInfo actionInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for action {actionInfo}");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref actionInfo);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref AppendDocumentInfo appendInfo)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for append {appendInfo}");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref appendInfo);
        }

        private int SendMessage(TrapezeMessage message, int wParam, ref ToolPopupLocation location)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message}, location = {location}");
            return SendMessage(_hPluginWindow, message.Code, wParam, ref location);
        }

        private int SendMessage(TrapezeMessage message, PreferencesPanes panes, IntPtr parent)
        {
            if (_hPluginWindow == IntPtr.Zero)
                { throw new InvalidOperationException(@"Trapeze plugin not initialised"); }
            Log.Verbose($@"Trapeze: Sending {message} for prefs panes {panes}", 1);
            // The panes value goes as wParam and the parent form's handle as lParam. This log call
            // passes depth 1 explicitly, unlike the other wrappers.
            return SendMessage(_hPluginWindow, message.Code, panes, parent);
        }
        #endregion ~~~~~~ Construction ~~~~~~

        #region ~~~~~~~~~~~~ Events ~~~~~~~~~~~~

        /// <summary>
        /// Occurs each time custom command 1 is executed in the plugin's Trapeze window.
        /// </summary>
        public event EventHandler CustomCommand1Event;

        /// <summary>
        /// Occurs each time custom command 2 is executed in the plugin's Trapeze window.
        /// </summary>
        public event EventHandler CustomCommand2Event;

        /// <summary>
        /// Occurs each time custom command 3 is executed in the plugin's Trapeze window.
        /// </summary>
        public event EventHandler CustomCommand3Event;

        /// <summary>
        /// Occurs each time custom command 4 is executed in the plugin's Trapeze window.
        /// </summary>
        public event EventHandler CustomCommand4Event;

        /// <summary>
        /// Occurs each time custom command 5 is executed in the plugin's Trapeze window.
        /// </summary>
        public event EventHandler CustomCommand5Event;

        /// <summary>
        /// Occurs each time custom command 6 is executed in the plugin's Trapeze window.
        /// </summary>
        public event EventHandler CustomCommand6Event;

        /// <summary>
        /// Occurs each time custom command 7 is executed in the plugin's Trapeze window.
        /// </summary>
        public event EventHandler CustomCommand7Event;

        /// <summary>
        /// Occurs each time custom command 8 is executed in the plugin's Trapeze window.
        /// </summary>
        public event EventHandler CustomCommand8Event;

        /// <summary>
        /// Occurs each time the about box is requested.
        /// </summary>
        public event EventHandler AboutBoxEvent;

        /// <summary>
        /// Occurs each time help topics are requested.
        /// </summary>
        public event EventHandler HelpTopicsEvent;

        /// <summary>
        /// Occurs each time the toolbar menu is requested.
        /// </summary>
        public event ToolbarMenuHandler ToolbarMenuEvent;

        /// <summary>
        /// Occurs each time the plugin's Trapeze window's context menu is requested.
        /// </summary>
        public event ContextMenuHandler ContextMenuEvent;

        /// <summary>
        /// Occurs each time the current page has changed.
        /// </summary>
        public event PageChangedHandler PageChangedEvent;

        /// <summary>
        /// Occurs each time the current page is about to change.
        /// </summary>
        public event PageChangingHandler PageChangingEvent;

        /// <summary>
        /// Occurs each time the image selection has changed.
        /// </summary>
        public event ImageSelectionChangedHandler ImageSelectionChangedEvent;

        /// <summary>
        /// Occurs each time the open document has been closed.
        /// </summary>
        public event DocumentClosedHandler DocumentClosedEvent;

        /// <summary>
        /// Occurs each time a new annotation has been created.
        /// </summary>
        public event AnnotationCreatedHandler AnnotationCreatedEvent;

        /// <summary>
        /// Occurs each time a single annotation has been changed.
        /// </summary>
        public event AnnotationChangedHandler AnnotationChangedEvent;

        /// <summary>
        /// Occurs each time multiple annotations have been changed.
        /// </summary>
        public event AnnotationsChangedHandler AnnotationsChangedEvent;

        /// <summary>
        /// Occurs each time a single annotation is being deleted.
        /// </summary>
        public event AnnotationDeletingHandler AnnotationDeletingEvent;

        /// <summary>
        /// Occurs each time multiple annotations are being deleted.
        /// </summary>
        public event AnnotationsDeletingHandler AnnotationsDeletingEvent;

        /// <summary>
        /// Occurs each time an annotation is about to be re-sized.
        /// </summary>
        public event AnnotationSizingHandler AnnotationSizingEvent;

        /// <summary>
        /// Occurs each time an annotation is about to be edited.
        /// </summary>
        public event AnnotationEditingHandler AnnotationEditingEvent;

        /// <summary>
        /// Occurs each time an annotation is about to be dragged.
        /// </summary>
        public event AnnotationBeginDragHandler AnnotationBeginDragEvent;

        /// <summary>
        /// Occurs each time pages have been moved.
        /// </summary>
        public event PagesMovedHandler PagesMovedEvent;

        /// <summary>
        /// Occurs each time pages have been deleted.
        /// </summary>
        public event PagesDeletedHandler PagesDeletedEvent;

        /// <summary>
        /// Occurs each time pages have been inserted.
        /// </summary>
        public event PagesInsertedHandler PagesInsertedEvent;
        
        /// <summary>
        /// Occurs each time automatic exemption codes are being added.
        /// </summary>
        public event AddingAutoExemptionCodesHandler AddingAutoExemptionCodesEvent;

        /// <summary>
        /// Occurs each time a command has completed.
        /// </summary>
        public event CommandCompleteHandler CommandCompleteEvent;
        
        /// <summary>
        /// Occurs each time a non-file document has been retrieved.
        /// </summary>
        public event NonFileDocRetrievedHandler NonFileDocRetrievedEvent;

        /// <summary>
        /// Occurs each time the status text is about to change.
        /// </summary>
        public event StatusTextChangingHandler StatusTextChangingEvent;
        
        /// <summary>
        /// Occurs each time progress is reported.
        /// </summary>
        public event ProgressHandler ProgressEvent;
        #endregion  ~~~~~~~~~~~~ Events ~~~~~~~~~~~~


        #region ~~~~~~ Boolean Properties ~~~~~~
        /// <summary>
        /// Reads a boolean through the ref-bool wrapper, which turns any nonzero reply into true. A
        /// failure throws TrapezeException, with no default fallback, unlike the integer getter.
        /// </summary>
        private bool Get(BoolProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            bool result = false;
            if (SendMessage(TrapezeMessage.GetProperty, property.Code, ref result) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get boolean property {property}"); }
            Log.Info($@"Trapeze: Got value {result} for property {property}", libCallDepth);
            return result;
        }

        private void Set(BoolProperty property, bool value, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Setting property {property} to ""{value}""", libCallDepth);
            // Booleans are written as 1 or 0 through the int overload, not with the -1 convention
            // of the bool wrapper. Inverted properties such as Synchronous negate their value
            // before calling this.
            int messageValue = value ? 1 : 0;
            if (SendMessage(TrapezeMessage.SetProperty, property.Code, messageValue) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set boolean property {property} to {value}"); }
            Log.Info($@"Trapeze: Set property {property} to ""{value}""", libCallDepth);
        }
        #endregion ~~~~~~ Boolean Properties ~~~~~~


        #region ~~~~~~ String Properties ~~~~~~

        /// <summary>
        /// String properties use the two-pass GetString, with GetProperty as the message and the
        /// property code as the id.
        /// </summary>
        private string Get(StringProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            string description = $@"property {property}";
            string value = GetString(TrapezeMessage.GetProperty, property.Code, description, libCallDepth);
            Log.Info($@"Trapeze: Got value ""{value}"" for property {property}", libCallDepth);
            return value;
        }

        private void Set(StringProperty property, string value, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Setting property {property} to ""{value}""", libCallDepth);
            // A null value is sent as a null pointer; setters such as DocOrigin and
            // AuditCopyFilePath forward the caller's string as it is.
            if (SendMessage(TrapezeMessage.SetProperty, property.Code, value) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set string property {property} to {value}"); }
            Log.Info($@"Trapeze: Set property {property} to ""{value}""", libCallDepth);
        }
        #endregion ~~~~~~ String Properties ~~~~~~


        #region ~~~~~~ 32-bit Integer Properties ~~~~~~

        /// <summary>
        /// Integer getter with a fallback. When the send fails, the error code is read from
        /// TrapezeException.LastTrapezeErrorCode; file-not-found and no-current-document both yield
        /// property.DefaultValue, so PageCount with no document open returns that default instead
        /// of throwing. Any other error throws.
        /// </summary>
        private int Get(IntProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            int value = 0;
            if (SendMessage(TrapezeMessage.GetProperty, property.Code, ref value) != MessageSucceeded)
            {
                int lastTrapezeErrorCode = TrapezeException.LastTrapezeErrorCode;
                if (lastTrapezeErrorCode == ErrorFileNotFound)
                {
                    // Both fallback branches log at depth 1 rather than at the incremented
                    // libCallDepth.
                    Log.Info($@"Trapeze: Property {property} not found, using default ({property.DefaultValue})",
                        1);
                    value = property.DefaultValue;
                }
                else if (lastTrapezeErrorCode == ErrorNoCurrentDocument)
                {
                    Log.Info(
                        $@"Trapeze: No document open, using default ({property.DefaultValue}) for property {property}",
                        1);
                    value = property.DefaultValue;
                }
                else
                {
                    throw new TrapezeException($@"Failed to get integer property {property}");
                }
            }
            Log.Info($@"Trapeze: Got value {value} for property {property}", libCallDepth);
            return value;
        }

        private void Set(IntProperty property, int value, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Setting property {property} to ""{value}""", libCallDepth);
            // Callers convert enums to int before arriving here; ZoomFit, DefaultPrintRange and
            // DocumentSaveType all cast their values.
            if (SendMessage(TrapezeMessage.SetProperty, property.Code, value) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set integer property {property} to {value}"); }
            Log.Info($@"Trapeze: Set property {property} to ""{value}""", libCallDepth);
        }

        /// <summary>
        /// Colours go by value as lParam through the TrapezeColour overload of the wrapper.
        /// </summary>
        private void Set(ColourProperty property, TrapezeColour value, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Setting property {property} to ""{value}""", libCallDepth);
            if (SendMessage(TrapezeMessage.SetProperty, property.Code, value) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set colour property {property} to {value}"); }
            Log.Info($@"Trapeze: Set property {property} to ""{value}""", libCallDepth);
        }
        #endregion ~~~~~~ 32-bit Integer Properties ~~~~~~


        #region ~~~~~~ Annotation Groups Properties ~~~~~~

        private List<string> Get(GroupsProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            // Delegates to the two-pass GetAnnotationGroups with GetProperty as the message, so an
            // empty group property returns an empty list after a single round trip.
            List<string> value = GetAnnotationGroups(TrapezeMessage.GetProperty, property.Code);
            Log.Info($@"Trapeze: Got {value.Count} names for property {property}", libCallDepth);
            return value;
        }
        #endregion ~~~~~~ Annotation Groups Properties ~~~~~~


        #region ~~~~~~ Rectangle (x,y,width,height) properties ~~~~~~

        private WinRect Get(RectProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            // Filled in place through the ref wrapper; a failed send throws rather than returning
            // an empty rectangle.
            WinRect value = new WinRect();
            if (SendMessage(TrapezeMessage.GetProperty, property.Code, ref value) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get rectangle-valued property {property}"); }
            Log.Info($@"Trapeze: Got value {value} for property {property}", libCallDepth);
            return value;
        }

        private void Set(RectProperty property, WinRect rectangle, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Setting property {property}", libCallDepth);
            // The rectangle is passed by ref to the wrapper, but because this method receives it
            // by value, the caller's own WinRect is not changed.
            if (SendMessage(TrapezeMessage.SetProperty, property.Code, ref rectangle) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set rectangle-valued property {property}"); }
            Log.Info($@"Trapeze: Set property {property} to WinRect: {rectangle}", libCallDepth);
        }
        #endregion ~~~~~~ Rectangle (x,y,width,height) properties ~~~~~~


        #region ~~~~~~ 64-bit Point (x,y) Properties ~~~~~~

        private WinPoint Get(PointProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            WinPoint value = new WinPoint();
            if (SendMessage(TrapezeMessage.GetProperty, property.Code, ref value) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to get point-valued property {property}"); }
            Log.Info($@"Trapeze: Got value {value} for property {property}", libCallDepth);
            return value;
        }
        #endregion ~~~~~~ 64-bit Point (x,y) Properties ~~~~~~


        #region ~~~~~~ TPZE_ResolutionScale Properties ~~~~~~

        private ResolutionScale Get(ResolutionScaleProperty property, Units unit, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            // The requested unit is placed in the structure before sending, so the unit travels to
            // the viewer with the request. XResolution and YResolution use DotsPerInch when no
            // unit is given.
            ResolutionScale value = new ResolutionScale(unit);
            if (SendMessage(TrapezeMessage.GetProperty, property.Code, ref value) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get resolution/scale property"); }
            Log.Info($@"Trapeze: Got value {value} for property {property}", libCallDepth);
            return value;
        }
        #endregion ~~~~~~ TPZE_ResolutionScale Properties ~~~~~~


        #region ~~~~~~ Exemption Code Action Properties ~~~~~~

        private AutoExemptionCodeAction Get(ExemptionCodeActionProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            // Delegates to GetExemptionCodeAction and then wraps the raw info in a new
            // AutoExemptionCodeAction.
            ExemptionCodeActionInfo actionInfo = GetExemptionCodeAction(property.Code);
            Log.Info($@"Trapeze: Got action {actionInfo} successfully", libCallDepth);
            return new AutoExemptionCodeAction(actionInfo);
        }

        private void Set(ExemptionCodeActionProperty property, AutoExemptionCodeAction action, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Setting property {property} to {action}", libCallDepth);
            // ActionInfo is read into a local because a property value cannot be passed by ref.
            ExemptionCodeActionInfo actionInfo = action.ActionInfo;
            if (SendMessage(TrapezeMessage.SetProperty, property.Code, ref actionInfo) != MessageSucceeded)
                { throw new TrapezeException($@"Failed to set ExemptionCodeAction-valued property {property}"); }
            Log.Info("Trapeze: Set property successfully", libCallDepth);
        }
        #endregion ~~~~~~ Exemption Code Action Properties ~~~~~~

        #region ~~~~~~ TPZEEXEMPTIONCODES ~~~~~~

        internal TrapezeExemptionCodes Get(ExemptionCodesProperty property, int libCallDepth)
        {
            ++libCallDepth;
            Log.Verbose($@"Trapeze: Getting property {property}", libCallDepth);
            // Constructed with false before the viewer fills it by ref; MostRecentExemptionCodes
            // is the public member that reads it.
            TrapezeExemptionCodes tpzExemptionCodes = new TrapezeExemptionCodes(false);
            if (SendMessage(TrapezeMessage.GetProperty, property.Code, ref tpzExemptionCodes) != MessageSucceeded)
                { throw new TrapezeException(@"Failed to get ""exemption codes"" valued property"); }
            Log.Info("Trapeze: Got exemption codes successfully", libCallDepth);
            return tpzExemptionCodes;
        }
        #endregion ~~~~~~ TPZEEXEMPTIONCODES ~~~~~~
    }
}
