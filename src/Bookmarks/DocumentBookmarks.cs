namespace SelvaRen.Bookmarks
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using MIVITIX_Logging;

    // ReSharper disable once ApparentlyUnusedMember.Global
    /// <summary>Document bookmarks/table of contents</summary>
    public class DocumentBookmarks : IDisposable
    {
        /// <summary>
        /// Every bookmark and folder this class inserts is given this empty description, since the
        /// public methods take only a name.
        /// </summary>
        private const string EmptyDescription = "";
        /// <summary>
        /// Parent number for the root level, matching the -1 that MakeBookmarks passes for the root
        /// folder.
        /// </summary>
        private const int NoParent = -1;

        /// <summary>
        /// Set once the native handle has been released, so a second Dispose or the finalizer does
        /// not destroy it again.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Native handle owned by this instance and released only by Dispose or the finalizer;
        /// every call below passes it back to the library.
        /// </summary>
        private IntPtr _trapezeBookmarks;

        /// <summary>Create new document bookmarks</summary>
        // ReSharper disable once UnusedMember.Global
        [Obsolete("The SelvaRen.Bookmarks namespace is incomplete and untested; it should not be used")]
        public DocumentBookmarks()
        {
            // Throws TrapezeException when the library returns a null handle, so a constructed
            // instance always holds a live handle.
            _trapezeBookmarks = CreateBookmarks(1);
        }

        /// <summary>Private constructor for loading a bookmarks file</summary>
        /// <param name="pBookmarks">bookmarks pointer</param>
        private DocumentBookmarks(IntPtr pBookmarks)
        {
            // Takes ownership of a handle that LoadBookmarks has already checked is non-zero.
            _trapezeBookmarks = pBookmarks;
        }

        // ReSharper disable once UnusedMethodReturnValue.Local
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern IntPtr CreateTrapezeBookmarks();

        /// <summary>
        /// Returns IntPtr.Zero on failure, which LoadBookmarks turns into an exception.
        /// </summary>
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern IntPtr LoadTrapezeBookmarks(string filePath);

        /// <summary>
        /// A false return is treated as failure by SaveBookmarksFile.
        /// </summary>
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool SaveTrapezeBookmarksFile(IntPtr bookmarks, string fileName);

        // ReSharper disable once UnusedMethodReturnValue.Local
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool DestroyTrapezeBookmarks(IntPtr bookmarks);

        /// <summary>
        /// Returns -1 on failure.
        /// </summary>
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern int GetTrapezeBookmarkCount(IntPtr bookmarks);

        /// <summary>
        /// Returns the page number and sets isFolder through the ref argument; -1 means the call
        /// failed.
        /// </summary>
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern int GetTrapezeBookmarkPageNoEx(IntPtr bookmarks, int bookmarkNum, ref bool isFolder);

        // ReSharper disable once UnusedMethodReturnValue.Local
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern int GetTrapezeBookmarkText(IntPtr bookmarks,
                                                         int bookmarkNum,
                                                         bool description,
                                                         StringBuilder text,
                                                         int textSize);

        /// <summary>
        /// Returns the first child of a folder, or of the root when given -1; -1 means no children
        /// and -2 means failure.
        /// </summary>
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern int GetTrapezeBookmarkChild(IntPtr bookmarks, int bookmarkNum);

        /// <summary>
        /// Returns the following sibling; -1 marks the end of the list and -2 means failure.
        /// </summary>
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern int GetNextTrapezeBookmark(IntPtr bookmarks, int bookmarkNum);

        /// <summary>
        /// Returns the new item's number, or -1 on failure; a parent of -1 inserts at the root.
        /// </summary>
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern int InsertTrapezeBookmark(IntPtr bookmarks, int parentNum, int pageNum, string name, string description);

        // ReSharper disable once UnusedMethodReturnValue.Local
        [DllImport("Trapeze.dll", SetLastError = true)]
        private static extern bool DeleteTrapezeBookmark(IntPtr bookmarks, int bookmarkNum);

        /// <summary>Get number of bookmarks</summary>
        public int Count => GetCount(_trapezeBookmarks, 1);

        /// <summary>Dispose</summary>
        public void Dispose()
        {
            // Both the explicit call and the finalizer pass through Dispose(bool), which frees the
            // native handle.
            Dispose(true);

            // ReSharper disable once GCSuppressFinalizeForTypeWithoutDestructor
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Add bookmark at the root level
        /// </summary>
        /// <param name="name">Bookmark name</param>
        /// <param name="pageNum">Page number</param>
        /// <exception cref="TrapezeException">Unable to insert the bookmark</exception>
        public void Add(string name, int pageNum)
        {
            // The library call is never made with an empty name.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Please provide a non-empty name for the new bookmark");
            }

            // Uses the default parent of -1, so the bookmark goes at the root level.
            InsertBookmark(_trapezeBookmarks, pageNum, name, EmptyDescription, 1);
        }

        /// <summary>
        ///     Add bookmark at a specified level
        /// </summary>
        /// <param name="name">Bookmark name</param>
        /// <param name="pageNum">Page numnber</param>
        /// <param name="parentNum">Parent folder (from result of AddFolder())</param>
        /// <exception cref="ArgumentException">No bookmark name was provided</exception>
        /// <exception cref="ArgumentOutOfRangeException">Invalid parent identifier</exception>
        /// <exception cref="TrapezeException">Unable to insert a  bookmark</exception>
        // ReSharper disable once MemberCanBePrivate.Global
        public void Add(string name, int pageNum, int parentNum)
        {
            // Same name check as the root overload, done before the parent is validated.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Please provide a non-empty name for the new bookmark");
            }

            // Negative parents are rejected here; the root level is reached through the overload
            // without a parent.
            if (parentNum < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(parentNum),
                                                      parentNum,
                                                      "Please provide a parent identifier returned by AddFolder()");
            }

            // Any non-negative parent is handed to the library, which decides whether it names a
            // real folder.
            InsertBookmark(_trapezeBookmarks, pageNum, name, EmptyDescription, 1, parentNum);
        }

        /// <summary>
        ///     Add folder at the root level
        /// </summary>
        /// <param name="name">Folder name</param>
        /// <returns>Folder identifier to be provided to Add()</returns>
        /// <exception cref="ArgumentException">No bookmark name was provided</exception>
        /// <exception cref="TrapezeException">Unable to insert the bookmark</exception>
        public int AddFolder(string name)
        {
            // Folders must have a name just as bookmarks do.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Please provide a non-empty name for the new bookmark folder");
            }

            // The returned item number is the parent identifier that callers pass to Add or
            // AddFolder.
            return InsertFolder(_trapezeBookmarks, name, EmptyDescription, 1);
        }

        /// <summary>
        ///     Add folder at a specified level
        /// </summary>
        /// <param name="name">Folder name</param>
        /// <param name="parentNum">Parent folder (from result of AddFolder())</param>
        /// <returns>Folder identifier to be provided to Add()</returns>
        /// <exception cref="ArgumentException">No bookmark name was provided</exception>
        /// <exception cref="ArgumentOutOfRangeException">Invalid parent identifier</exception>
        /// <exception cref="TrapezeException">Unable to insert the folder</exception>
        // ReSharper disable once MemberCanBePrivate.Global
        public int AddFolder(string name, int parentNum)
        {
            // Same checks as Add(name, pageNum, parentNum), in the same order.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Please provide a non-empty name for the new bookmark folder");
            }

            // Negative parents are rejected; use AddFolder(name) for the root level.
            if (parentNum < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(parentNum),
                                                      parentNum,
                                                      "Please provide a parent identifier returned by AddFolder()");
            }

            // The result can be used as a parent, so folders can be nested to any depth.
            return InsertFolder(_trapezeBookmarks, name, EmptyDescription, 1, parentNum);
        }

        /// <summary>Create bookmarks by reading a bookmarks file</summary>
        /// <param name="filePath">Bookmarks file path</param>
        /// <returns>Document bookmarks</returns>
        /// <exception cref="ArgumentException">No file path was provided</exception>
        [Obsolete("The SelvaRen.Bookmarks namespace is incomplete and untested; it should not be used")]
        public static DocumentBookmarks ReadFile(string filePath)
        {
            // An empty path is rejected here, before any native call.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("Please provide the name of the bookmark file.");
            }

            // LoadBookmarks throws on failure, so no instance is ever built around a null handle.
            return new DocumentBookmarks(LoadBookmarks(filePath, 1));
        }

        /// <summary>Document Bookmarks destructor</summary>
        ~DocumentBookmarks() => Dispose(false);

        /// <summary>Write bookmarks to a file</summary>
        /// <param name="filePath">Bookmarks file path</param>
        /// <exception cref="ArgumentException">No file path was provided</exception>
        public void WriteFile(string filePath)
        {
            // Empty paths never reach the native save.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("Please provide the name of the bookmark file.");
            }

            // Throws TrapezeException when the library reports the save failed.
            SaveBookmarksFile(_trapezeBookmarks, filePath, 1);
        }

        /// <summary>Make the document bookmarks</summary>
        /// <returns>Bookmarks</returns>
        /// <exception cref="TrapezeException">Failed to create bookmarks</exception>
        /// <exception cref="InvalidOperationException">Trapeze is missing a bookmark count</exception>
        // ReSharper disable once UnusedMethodReturnValue.Global
        public IEnumerable<IBookmark> MakeBookmarks() => MakeChildren(NoParent, 1);

        /// <summary>
        ///     To string
        /// </summary>
        /// <returns>Object identifier</returns>
        public override string ToString() => $"Tpz Bookmarks 0x{_trapezeBookmarks.ToString("X8")}";

        /// <summary>Get bookmark name</summary>
        /// <param name="bookmarkNum">Bookmark number</param>
        /// <param name="libCallDepth">Call depth</param>
        /// <returns>Name</returns>
        /// <exception cref="TrapezeException">Failed to get length of text</exception>
        internal string GetName(int bookmarkNum, int libCallDepth)
        {
            // Each nested call adds one to libCallDepth, which Log uses for the depth of the call
            // chain.
            libCallDepth++;
            // Name and description differ only by the description flag passed to the library.
            return GetBookmarkText(_trapezeBookmarks, bookmarkNum, false, libCallDepth);
        }

        /// <summary>Get bookmark description</summary>
        /// <param name="bookmarkNum">Bookmark number</param>
        /// <param name="libCallDepth">Call depth</param>
        /// <returns>Description</returns>
        /// <exception cref="TrapezeException">Failed to get length of text</exception>
        internal string GetDescription(int bookmarkNum, int libCallDepth)
        {
            // Same path as GetName, with the description flag set.
            libCallDepth++;
            return GetBookmarkText(_trapezeBookmarks, bookmarkNum, true, libCallDepth);
        }

        /// <summary>Make bookmarks for children of a folder</summary>
        /// <param name="folderNum">Containing folder (-1 for root level)</param>
        /// <param name="libCallDepth">Call depth</param>
        /// <returns>Bookmarks</returns>
        /// <exception cref="TrapezeException">Failed to get first bookmark.</exception>
        internal IEnumerable<IBookmark> MakeChildren(int folderNum, int libCallDepth)
        {
            // Starting from 1, this depth is 2 when called from MakeBookmarks.
            libCallDepth++;
            var bookmarks = new List<IBookmark>();
            // A folderNum of -1 lists the root level; a null result means the folder is empty and
            // an empty list is returned.
            var num = GetFirst(_trapezeBookmarks, folderNum, libCallDepth);

            // Walks siblings until the library reports the end (-1); a -2 result throws and the
            // partial list is discarded.
            while (num != null)
            {
                // Folders are built as BookmarkFolder objects holding this instance, so their
                // children come through MakeChildren again.
                var bookmark = MakeBookmark(num.Value, libCallDepth);
                bookmarks.Add(bookmark);
                num = GetNext(_trapezeBookmarks, num.Value, libCallDepth);
            }

            return bookmarks;
        }

        /// <summary>Make a bookmark or folder for an item number</summary>
        /// <param name="bookmarkNum">Item number</param>
        /// <param name="libCallDepth">Call depth</param>
        /// <returns>Bookmark</returns>
        /// <exception cref="TrapezeException">Failed to get bookmark text length/value or page offset.</exception>
        private IBookmark MakeBookmark(int bookmarkNum, int libCallDepth)
        {
            // Asking whether an item is a folder also returns its page number, so only one native
            // call is needed.
            libCallDepth++;

            if (IsFolder(_trapezeBookmarks, bookmarkNum, out var pageNum, libCallDepth))
            {
                // The page number is not passed for folders; folders are inserted with page 0.
                return new BookmarkFolder(this, bookmarkNum, libCallDepth);
            }

            return new Bookmark(this, bookmarkNum, pageNum, libCallDepth);
        }

        /// <summary>
        /// Native resources are released whether or not disposing is true; no managed state needs
        /// separate handling.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Guards against a second destroy of the same handle when Dispose and the finalizer
            // both run.
            if (_disposed)
            {
                return;
            }

            // Handles left as zero are skipped; the constructors otherwise store only non-zero
            // handles.
            if (_trapezeBookmarks != IntPtr.Zero)
            {
                DestroyBookmarks(_trapezeBookmarks);
            }

            // Set even when destroy fails, since DestroyBookmarks only logs the failure and a
            // retry is never made.
            _disposed = true;
        }

        private static IntPtr CreateBookmarks(int libCallDepth)
        {
            libCallDepth++;
            Log.Verbose("Creating new bookmarks collection", libCallDepth);
            var result = CreateTrapezeBookmarks();

            if (result == IntPtr.Zero)
            {
                throw new TrapezeException("Failed to create empty document bookmarks");
            }

            Log.Verbose($"Successfully created bookmarks {result}", libCallDepth);
            return result;
        }

        /// <summary>
        /// Can run from the finalizer, so it logs failures and never throws.
        /// </summary>
        private static void DestroyBookmarks(IntPtr trapezeBookmarks)
        {
            // Fixed depth of 1, because the finalizer has no caller depth to pass in.
            Log.Verbose($"Destroying bookmarks {trapezeBookmarks}", 1);

            if (!DestroyTrapezeBookmarks(trapezeBookmarks))
            {
                // Log but don't throw from the finalizer
                Log.Warning($"Trapeze: Failed to destroy. {TrapezeException.GetLastTrapezeErrorMessage()}", 1);
            }
            else
            {
                Log.Verbose("Successfully destroyed bookmarks", 1);
            }
        }

        private static IntPtr LoadBookmarks(string filePath, int libCallDepth)
        {
            libCallDepth++;
            Log.Verbose($"Loading bookmarks from \"{filePath}\"", libCallDepth);
            var result = LoadTrapezeBookmarks(filePath);

            if (result == IntPtr.Zero)
            {
                throw new TrapezeException("Failed to load bookmarks from a file");
            }

            Log.Verbose($"Successfully loaded bookmarks {result}", libCallDepth);
            return result;
        }

        private static void SaveBookmarksFile(IntPtr trapezeBookmarks, string filePath, int libCallDepth)
        {
            libCallDepth++;
            Log.Verbose($"Saving bookmarks {trapezeBookmarks} to \"{filePath}\"", libCallDepth);

            if (!SaveTrapezeBookmarksFile(trapezeBookmarks, filePath))
            {
                throw new TrapezeException("Failed to save bookmarks to a file");
            }

            Log.Verbose("Successfully saved bookmarks", libCallDepth);
        }

        private static int GetCount(IntPtr trapezeBookmarks, int libCallDepth)
        {
            libCallDepth++;
            Log.Verbose($"Getting count from bookmarks {trapezeBookmarks}", libCallDepth);
            var result = GetTrapezeBookmarkCount(trapezeBookmarks);

            // Only -1 means failure; zero is a valid count for an empty collection.
            if (result == -1)
            {
                throw new TrapezeException("Failed to determine number of bookmarks");
            }

            Log.Verbose($"Successfully got count = {result}", libCallDepth);
            return result;
        }

        /// <summary>Get first bookmark or child bookmark</summary>
        /// <param name="trapezeBookmarks">Trapeze bookmarks</param>
        /// <param name="parentNum">-1 for root node, otehrwsie a folder node number</param>
        /// <param name="libCallDepth">Call depth</param>
        /// <returns>First bookmark, or null</returns>
        /// <exception cref="TrapezeException">Unable to get the first bookmark</exception>
        private static int? GetFirst(IntPtr trapezeBookmarks, int parentNum, int libCallDepth)
        {
            libCallDepth++;
            Log.Verbose($"Getting first item in folder {parentNum} from bookmarks {trapezeBookmarks}", libCallDepth);
            var result = GetTrapezeBookmarkChild(trapezeBookmarks, parentNum);
            // Maps the library's sentinel values: -2 is an error, -1 is no child, and anything
            // else is an item number.
            switch (result)
            {
                case -2:
                    throw new TrapezeException("Failed to get first bookmark.");
                case -1:
                    Log.Verbose("Successfully found empty folder", libCallDepth);
                    return null;
                default:
                    Log.Verbose($"Successfully got item {result}", libCallDepth);
                    return result;
            }
        }

        /// <summary>Get next bookmark or child bookmark</summary>
        /// <param name="trapezeBookmarks">Trapeze bookmarks</param>
        /// <param name="siblingNum">Bookmark number</param>
        /// <param name="libCallDepth">Call depth</param>
        /// <returns>Next bookmark, or null</returns>
        /// <exception cref="TrapezeException">Unable to get the next bookmark</exception>
        private static int? GetNext(IntPtr trapezeBookmarks, int siblingNum, int libCallDepth)
        {
            libCallDepth++;
            Log.Verbose($"Getting next item after {siblingNum} from bookmarks {trapezeBookmarks}", libCallDepth);
            var result = GetNextTrapezeBookmark(trapezeBookmarks, siblingNum);
            // Same sentinel meanings as GetFirst, with -1 here meaning the last sibling.
            switch (result)
            {
                case -2:
                    throw new TrapezeException("Failed to get next bookmark.");
                case -1:
                    Log.Verbose("Successfully found end of bookmarks", libCallDepth);
                    return null;
                default:
                    Log.Verbose($"Successfully got item {result}", libCallDepth);
                    return result;
            }
        }

        private static bool IsFolder(IntPtr trapezeBookmarks, int itemNum, out int pageNum, int libCallDepth)
        {
            libCallDepth++;
            Log.Verbose($"Determining if item {itemNum} from bookmarks {trapezeBookmarks} is a folder", libCallDepth);
            // Must be initialised because it is passed by ref; it keeps false unless the library
            // sets it.
            var isFolder = false;
            pageNum = GetTrapezeBookmarkPageNoEx(trapezeBookmarks, itemNum, ref isFolder);
            // A page number of -1 signals failure, for bookmarks and folders alike.
            if (pageNum == -1)
            {
                throw new TrapezeException("Failed to determine if item is a folder.");
            }

            Log.Verbose(isFolder
                            ? "Successfully determined item is a folder"
                            : $"Successfully determined item is a bookmark for page {pageNum}", libCallDepth);
            return isFolder;
        }

        private static string GetBookmarkText(IntPtr trapezeBookmarks,
                                              int itemNum,
                                              bool description,
                                              int libCallDepth)
        {
            libCallDepth++;
            var kind = description ? "description" : "name";
            Log.Verbose($"Getting {kind} of bookmark {itemNum} from bookmarks {trapezeBookmarks}", libCallDepth);
            // First call with a null buffer and zero size only asks for the text length.
            var size = GetTrapezeBookmarkText(trapezeBookmarks, itemNum, description, null, 0);
            if (size == -1)
            {
                throw new TrapezeException("Failed to get bookmark text length.");
            }

            Log.Verbose($"Successfully determined {kind} is {size} characters long.", libCallDepth);
            // One extra character of room for the native terminator; a name of 5 characters needs
            // a capacity of 6.
            var text = new StringBuilder(size + 1);
            // Second call fills the buffer, passing its capacity so the library knows how much it
            // may write.
            size = GetTrapezeBookmarkText(trapezeBookmarks, itemNum, description, text, text.Capacity);
            if (size == -1)
            {
                throw new TrapezeException("Failed to get bookmark text.");
            }

            Log.Verbose($"Successfully got {kind} = \"{text}\"", libCallDepth);
            return text.ToString();
        }

        private static int InsertBookmark(IntPtr trapezeBookmarks,
                                          int pageNum,
                                          string name,
                                          string description,
                                          int libCallDepth,
                                          int parentNum = NoParent)
        {
            libCallDepth++;
            // -1 is the NoParent default, so this test picks the root-level message.
            Log.Verbose(parentNum == NoParent
                            ? $"Inserting bookmark \"{name}\" for page {pageNum} into bookmarks {trapezeBookmarks} at root level"
                            : $"Inserting bookmark \"{name}\" for page {pageNum} into bookmarks {trapezeBookmarks} under folder {parentNum}",
                        libCallDepth);
            var result = InsertTrapezeBookmark(trapezeBookmarks, parentNum, pageNum, name, description);
            if (result == -1)
            {
                throw new TrapezeException("Failed to insert a bookmark");
            }

            Log.Verbose($"Successfully inserted bookmark {result}", libCallDepth);
            return result;
        }

        private static int InsertFolder(IntPtr trapezeBookmarks,
                                        string name,
                                        string description,
                                        int libCallDepth,
                                        int parentNum = NoParent)
        {
            libCallDepth++;
            Log.Verbose(parentNum == NoParent
                            ? $"Inserting folder \"{name}\" into bookmarks {trapezeBookmarks} at root level"
                            : $"Inserting folder \"{name}\" into bookmarks {trapezeBookmarks} under folder {parentNum}",
                        libCallDepth);
            // Folders have no target page, so page 0 is passed; the same native call creates
            // bookmarks and folders.
            var result = InsertTrapezeBookmark(trapezeBookmarks, parentNum, 0, name, description);
            if (result == -1)
            {
                throw new TrapezeException("Failed to insert bookmark folder");
            }

            Log.Verbose($"Successfully inserted folder {result}", libCallDepth);
            return result;
        }

        /// <summary>
        /// Throws TrapezeException when the library reports the delete failed.
        /// </summary>
        private static void Delete(IntPtr trapezeBookmarks, int bookmarkNum, int libCallDepth)
        {
            libCallDepth++;
            Log.Verbose($"Deleting item {bookmarkNum} from bookmarks {trapezeBookmarks}", libCallDepth);

            if (!DeleteTrapezeBookmark(trapezeBookmarks, bookmarkNum))
            {
                throw new TrapezeException("Failed to delete a bookmark or folder");
            }

            Log.Verbose("Successfully deleted item", libCallDepth);
        }
    }
}
