using System;

namespace SelvaRen {
    #region Annotations

    /// <summary>
    /// Provides information about the action status when auto exemption codes
    /// are being added by a redaction created notification. This event can be used to
    /// modify the action per redaction.
    /// </summary>
    /// <seealso cref="AutoExemptionCodeAction"/>
    public class AddingAutoExemptionCodesEventArgs : EventArgs
    {
        private SelvaRen.Notifications.ExemptionCodeActionNotification notification;

        internal AddingAutoExemptionCodesEventArgs(SelvaRen.Notifications.ExemptionCodeActionNotification notification) {
            this.notification = notification;
        }

        /// <summary>The action type to be used for the most recently created redaction.</summary>
        /// <seealso cref="ExemptionCodeActions"/>
        public ExemptionCodeActions Action {
            get { return notification.Action; }
            // The setter writes through to the notification object rather than to a copy.
            set { notification.Action = value; }
        }

        /// <summary>With what the action will be applied.</summary>
        public int AnnotationNum { get { return notification.AnnotationNum; } }
    }


    /// <summary>
    /// Provides details for an event where an annotation has been modified. <seealso cref="TrapezePlugin.AnnotationChanged"/>
    /// </summary>
    public class AnnotationChangedEventArgs : EventArgs {

        private SelvaRen.Notifications.AnnotationChangedNotification notification;

        internal AnnotationChangedEventArgs(SelvaRen.Notifications.AnnotationChangedNotification notification) {
            this.notification = notification;
        }

        public int AnnotationNum { get { return notification.AnnotationNum; } }
    }


    /// <summary>
    /// Provides details for events when an annotation is about to be changed.
    /// <seealso cref="TrapezePlugin.AnnotationMoving"/>
    /// <seealso cref="TrapezePlugin.AnnotationSizing"/>
    /// <seealso cref="TrapezePlugin.AnnotationEditing"/>
    /// </summary>
    public class AnnotationChangingEventArgs : EventArgs {

        /// <summary>
        /// Sizing, editing and drag notifications all reduce to the same annotation number, with
        /// Cancel starting out false.
        /// </summary>
        internal AnnotationChangingEventArgs(SelvaRen.Notifications.AnnotationSizingNotification notification)
            : this(notification.AnnotationNum) {
        }

        internal AnnotationChangingEventArgs(SelvaRen.Notifications.AnnotationEditingNotification notification)
            : this(notification.AnnotationNum) {
        }

        internal AnnotationChangingEventArgs(SelvaRen.Notifications.AnnotationBeginDragNotification notification)
            : this(notification.AnnotationNum) {
        }

        /// <summary>
        /// Setting this to true asks for the pending move, size or edit to be cancelled.
        /// </summary>
        public bool Cancel { get; set; }

        public int AnnotationNum { get; private set; }

        private AnnotationChangingEventArgs(int annotationNum) {
            this.Cancel = false;
            this.AnnotationNum = annotationNum;
        }
    }

    /// <summary>
    /// Provides details for an event where a new annotation has been created.
    /// <seealso cref="TrapezePlugin.AnnotationCreated"/>
    /// </summary>
    public class AnnotationCreatedEventArgs : EventArgs {

        private SelvaRen.Notifications.AnnotationCreatedNotification notification;

        internal AnnotationCreatedEventArgs(SelvaRen.Notifications.AnnotationCreatedNotification notification) {
            this.notification = notification;
        }

        /// <summary>The index of the new annotation.</summary>
        public int AnnotationNum { get { return notification.AnnotationNum; } }
    }

    /// <summary>
    /// Provides details for events where an annotation or set of annotations
    /// have been or are about to be deleted.
    /// <seealso cref="TrapezePlugin.AnnotationsDeleted"/>
    /// <seealso cref="TrapezePlugin.CurrentAnnotationDeleting"/>
    /// <seealso cref="TrapezePlugin.AnnotationDeleting"/>
    /// </summary>
    public class AnnotationDeletingEventArgs : EventArgs {

        private SelvaRen.Notifications.AnnotationDeletingNotification notification;

        internal AnnotationDeletingEventArgs(SelvaRen.Notifications.AnnotationDeletingNotification notification) {
            this.notification = notification;
        }

        /// <summary>The index of the annotation being deleted.</summary>
        /// <value>The annotation being deleted.</value>
        public int AnnotationNum { get { return notification.AnnotationNum; } }

        /// <summary>When true, deleting the annotation will be cancelled.</summary>
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Provides details for events where multiple annotations have been or are
    /// about to be deleted.
    /// <seealso cref="TrapezePlugin.AnnotationsDeleted"/>
    /// <seealso cref="TrapezePlugin.CurrentAnnotationDeleting"/>
    /// <seealso cref="TrapezePlugin.AnnotationDeleting"/>
    /// </summary>
    public class AnnotationsDeletingEventArgs : EventArgs {

        private SelvaRen.Notifications.AnnotationDeletingNotification notification;

        internal AnnotationsDeletingEventArgs(SelvaRen.Notifications.AnnotationDeletingNotification notification) {
            this.notification = notification;
        }

        /// <summary>When true, all deletions will be cancelled.</summary>
        public bool Cancel { get; set; }
    }
    #endregion

    /// <summary>Provides information when a command completes. <seealso cref="TrapezePlugin.CommandComplete"/> </summary>
    public class CommandCompleteEventArgs : EventArgs {

        private SelvaRen.Notifications.CommandCompleteNotification notification;

        internal CommandCompleteEventArgs(SelvaRen.Notifications.CommandCompleteNotification notification) {
            this.notification = notification;
        }

        /// <summary>The commmand's code.</summary>
        /// <value>The finishing command's identifier code, as defined in <see cref="TrapezeConstants"/></value>
        public int CommandCode { get { return notification.CommandCode; } }

        /// <summary>The command's success status.</summary>
        /// <value>True if the command completed without failure, false otherwise.</value>
        public bool CommandSucceeded { get { return notification.Succeeded; } }
    }

    /// <summary>
    /// Provides additional details related to a <see cref="T:TrapezePlugin.ContextMenu"/>
    /// event. This event is raised when the user right clicks (context menu
    /// display event) or presses the context menu key (display event).
    /// </summary>
    public class ContextMenuEventArgs : EventArgs {

        private SelvaRen.Notifications.ContextMenuNotification notification;

        internal ContextMenuEventArgs(SelvaRen.Notifications.ContextMenuNotification notification) {
            this.notification = notification;
        }

        public int MouseX { get { return notification.MouseX; } }

        public int MouseY { get { return notification.MouseY; } }

        public Pane Pane { get { return notification.Pane; } }
    }

    /// <summary>
    /// Provides details for an event where a non-file-system document has been retrieved.
    /// </summary><seealso cref="TrapezePlugin.NonFileDocRetrieved" />
    public class NonFileDocRetrievedEventArgs : EventArgs {

        private bool cancel = false;
        /// <summary>
        /// Defaults to true, but only takes effect once CancelOpen has been called.
        /// </summary>
        private bool deleteTempFile = true;

        private SelvaRen.Notifications.NonFileDocRetrievedNotification notification;

        internal NonFileDocRetrievedEventArgs(SelvaRen.Notifications.NonFileDocRetrievedNotification notification) {
            this.notification = notification;
        }

        /// <summary>
        /// Cancel the opening of the file. Allows the user to cancel opening
        /// a file they don't wish to view which has been retrieved to a file
        /// or an application to delete a temporary copy of a document that it
        /// no longer needs.
        /// </summary>
        /// <param name="deleteTempFile">When true, a temporary file is deleted, otherwise the file remains.
        ///     Has no effect if the file is not a temporary one.</param>
        public void CancelOpen(bool deleteTempFile) {
            this.cancel = true;
            // Holds the caller's choice. It has no effect for a file that is not a temporary copy.
            this.deleteTempFile = deleteTempFile;
        }

        /// <summary> When true, file is in the system's temporary directory. </summary>
        /// <value>True if file is a temporary copy, false otherwise.</value>
        public bool IsTempFile { get { return notification.isTempFile; } }

        /// <summary>Path to the file.</summary>
        /// <value>Path to the file.</value>
        public string FilePath { get { return notification.filePath; } }

        /// <summary>
        /// Describes where the file has been retrieved from, for example,
        /// "http://www.server.com/document.pdf".
        /// </summary>
        /// <value>String describing where file was retrieved from.</value>
        public string DocOrigin { get { return notification.docOrigin; } }

        public override string ToString() {
            return IsTempFile ? string.Format("Non-file document \"{0}\" retrieved to temp file \"{1}\"", DocOrigin, FilePath) : string.Format("Non-file document \"{0}\" retrieved to file \"{1}\"", DocOrigin, FilePath);
        }

        internal bool Cancel { get { return cancel; } }
        internal bool DeleteTempFile { get { return deleteTempFile; } }
    }

    /// <summary>
    /// Gives a page change that can be vetoed, with the old and new page numbers taken from the
    /// notification.
    /// </summary>
    public class PageChangingEventArgs : EventArgs {
        private bool cancel = false;
        private SelvaRen.Notifications.PageChangingNotification notification;

        internal PageChangingEventArgs(SelvaRen.Notifications.PageChangingNotification notification) {
            this.notification = notification;
        }

        /// <summary>
        /// Starts out false. Setting it to true asks for the page change to be cancelled.
        /// </summary>
        public bool Cancel {
            get { return cancel; }
            set { cancel = value; }
        }

        public int oldPageNum { get { return notification.OldPageNum; } }

        public int newPageNum { get { return notification.NewPageNum; } }
    }


    /// <summary>
    /// Provides details for an event where one or more pages have been deleted.
    /// <seealso cref="TrapezePlugin.PagesDeleted"/>
    /// </summary>
    public class PagesDeletedEventArgs : EventArgs {

        private SelvaRen.Notifications.PagesDeletedNotification notification;

        internal PagesDeletedEventArgs(SelvaRen.Notifications.PagesDeletedNotification notification) {
            this.notification = notification;
        }

        /// <summary>The number of pages deleted.</summary>
        public int PageCount { get { return notification.PageCount; } }

        /// <summary>The page number that the first deleted page had.</summary>
        public int FirstPageNum { get { return notification.FirstPageNum; } }
    }

    /// <summary>
    /// Provides details for an event where one or more pages had been or are about to
    /// be inserted. <seealso cref="TrapezePlugin.PagesInserted"/>
    /// </summary>
    public class PagesInsertedEventArgs : EventArgs {

        private SelvaRen.Notifications.PagesInsertedNotification notification;

        internal PagesInsertedEventArgs(SelvaRen.Notifications.PagesInsertedNotification notification) {
            this.notification = notification;
        }

        /// <summary>The number of pages inserted.</summary>
        public int PageCount { get { return notification.PageCount; } }

        /// <summary>The page number that the first inserted page has.</summary>
        public int FirstPageNum { get { return notification.FirstPageNum; } }
    }

    /// <summary>
    /// Provides details for an event after one or more pages have been moved.
    /// <seealso cref="TrapezePlugin.PagesMoved"/>
    /// </summary>
    public class PagesMovedEventArgs : EventArgs {

        private SelvaRen.Notifications.PagesMovedNotification notification;

        internal PagesMovedEventArgs(SelvaRen.Notifications.PagesMovedNotification notification) {
            this.notification = notification;
        }

        /// <summary>The number of pages moved.</summary>
        public int PageCount { get { return notification.PageCount; } }
    }
}
