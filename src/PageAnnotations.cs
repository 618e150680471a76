using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using MIVITIX_Logging;
using SelvaRen.Annotations;

namespace SelvaRen
{
	/// <summary>
	/// Represents the page annotations for a single page
	/// of a document.
	/// </summary>
	public class PageAnnotations : IDisposable
	{
		#region Private constructors

		internal PageAnnotations(TrapezeAnnotations trapezeAnnotations, int size)
		{
			this.trapezeAnnotations = trapezeAnnotations;
			this.size = size;
		}

		#endregion

		#region Private native methods

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern IntPtr LoadTrapezeAnnotations(string filePath, int pageNum, ref int size, ref Warnings warnings);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern bool SaveTrapezeAnnotations(TrapezeAnnotations annotations,
																						  int size,
																						  string filePath,
																						  AnnotationFormats format);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern int GetTrapezeAnnotationsCount(TrapezeAnnotations annotations, int annotationsSize);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern bool DeleteTrapezeAnnotationGroup(ref TrapezeAnnotations annotations, ref int annotationsSize, string group);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool DestroyTrapezeAnnotations(TrapezeAnnotations annotations);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern IntPtr GetTrapezeAnnotationData(TrapezeAnnotations annotations,
																															   ref int size,
																															   AnnotationFormats format);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern IntPtr BurnInTrapezeAnnotationsEx(ref BurnInInfo burnInInfo);

		private enum Warnings
		{
			/// <summary>
			/// Only None is named; any other warning value from the loader is logged as a number.
			/// </summary>
			None = 0
		}
		#endregion

		#region Public static read from file methods

		/// <summary>
		/// Load page annotations from a file, for all pages
		/// </summary>
		/// <param name="filePath">The full pathname of the annotation file to load</param>
		/// <returns>The page annotations</returns>
		public static PageAnnotations Read(string filePath)
		{
			PageAnnotations pageAnnotations = new PageAnnotations();
			pageAnnotations.Load(filePath);
			return pageAnnotations;
		}

		/// <summary>
		/// Obtain page annotations from a file, for a single page
		/// </summary>
		/// <param name="filePath">The full pathname of the annotation file to load</param>
		/// <param name="pageNum">The page number to obtain annotations for</param>
		/// <returns>The page annotations</returns>
		public static PageAnnotations Read(string filePath, int pageNum)
		{
			PageAnnotations pageAnnotations = new PageAnnotations();
			pageAnnotations.Load(filePath, pageNum);
			return pageAnnotations;
		}

		/// <summary>
		/// Obtain page annotations from a file.
		/// </summary>
		/// <param name="filePath">The full pathname of the annotation file to load</param>
		[Obsolete("Use the PageAnnotations.Read(filePath) method instead", false)]
		public PageAnnotations(string filePath)
			: this()
		{
			Load(filePath);
		}

		/// <summary>
		/// Creates an empty set of page annotations.
		/// </summary>
		public PageAnnotations()
		{
			// A new set holds an empty handle and zero size, so IsEmpty is true until something is
			// loaded.
			this.trapezeAnnotations = new TrapezeAnnotations();
			this.size = 0;
		}
	
		#endregion

		#region Properties

		/// <summary>
		/// Gets the number of annotations for this page.
		/// </summary>
		public int Count
		{
			get { return GetAnnotationCount(1); }
		}

		/// <summary>
		/// Gets the number of annotation groups for this page.
		/// </summary>
		public int GroupCount
		{
			get { return Trapeze.GetAnnotationGroupCount(this, 1); }
		}

		#endregion

		#region Public accessors

		/// <summary>
		/// Returns the names of the groups for a given annotation
		/// </summary>
		/// <param name="annotationNum">The annotation for which groups should be obtained</param>
		/// <returns>List of group names</returns>
		public List<string> GetGroups(int annotationNum)
		{
			return Trapeze.GetAnnotationGroups(this, annotationNum, 1);
		}

		/// <summary>
		/// Sets the names of the groups for a given annotation
		/// </summary>
		/// <param name="annotationNum">The annotation for which groups should be set</param>
		/// <param name="groups">The names of the groups to which the annotation should belong</param>

		public void SetGroups(int annotationNum, List<string> groups)
		{
			// The depth values passed along are only used for log indentation, and each private
			// method adds one to it.
			const int libCallDepth = 1;
			Trapeze.SetAnnotationGroups(this, annotationNum, groups, libCallDepth);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Shows or hides the annotations
		/// </summary>
		/// <param name="show">True to show or false to hide the annotations</param>
		public void Show(bool show)
		{
			Show(show, 1);
		}

		/// <summary>
		/// Shows the annotations.  Equivalent to Annotations.Show(true)
		/// </summary>
		public void Show()
		{
			Show(true, 1);
		}

		/// <summary>
		/// Hides the annotations.  Equivalent to Annotations.Show(false)
		/// </summary>
		public void Hide()
		{
			Show(false, 1);
		}

		/// <summary>
		/// Shows or hides all annotations belonging to the given group
		/// </summary>
		/// <param name="group">The group to show or hide</param>
		/// <param name="show">true to show the group, false to hide the group</param>
		public void ShowGroup(string group, bool show)
		{
			ShowGroup(group, show, 1);
		}

		/// <summary>
		/// Shows all annotations belonging to the given group
		/// </summary>
		/// <param name="group">The group to show</param>
		public void ShowGroup(string group)
		{
			ShowGroup(group, true, 1);
		}

		/// <summary>
		/// Hides all annotations belonging to the given group
		/// </summary>
		/// <param name="group">The group to hide</param>
		public void HideGroup(string group)
		{
			ShowGroup(group, false, 1);
		}

		/// <summary>
		/// Adds a rectangle annotation to this collection of annotations.
		/// </summary>
		/// <param name="annotation">The annotation object to add to this collection.</param>
		/// <returns>The index into this collection of the annotation just added</returns>
		public int Add(RR_RectangleAnnotation annotation)
		{
			return Trapeze.AddAnnotation(this, annotation, 1);
		}


		/// <summary>
		/// Adds a rectangle rendition redaction to this collection of annotations
		/// </summary>
		/// <param name="annotation">The annotation object to add to this collection</param>
		/// <returns>The index into this collection of the annotation just added</returns>
		public int Add(RR_RectangleRedactionAnnotation annotation)
		{
			throw new NotImplementedException("Add: Rectangle redactions are not supported in InsertTrapezeAnnotation");
		}


		/// <summary>
		/// Adds a picture rendition annotation to this collection of annotations.
		/// </summary>
		/// <param name="annotation">The annotation object to add to this collection.</param>
		/// <returns>The index into this collection of the annotation just added</returns>
		public int Add(RR_PictureAnnotation annotation)
		{
			return Trapeze.AddAnnotation(this, annotation, 1);
		}

		/// <summary>
		/// Adds an XML-based annotation object to this collection of annotations.
		/// </summary>
		/// <param name="annotation">The annotation object to add to this collection.</param>
		/// <returns>The index into this collection of the annotation just added</returns>
		public int Add(IAnnotation annotation)
		{
			throw new NotImplementedException("Add: IAnnotations not supported because inserting XML annotations is not implemented in Trapeze");
		}


		/// <summary>
		/// Burn the annotations into the provided DIB. The DIB provided is disposed, so should not
		/// be used once this function is called.
		/// </summary>
		/// <param name="hDib">The DIB containing the image onto which annotations should be burnt.</param>
		/// <param name="rotation">The rotation to apply to burn-in.</param>
		/// <param name="flags">Flags to control inplace burn-in.</param>
		public void BurnInInPlace(ref WinHandle hDib, AnnotationRotation rotation, AnnotationBurnInFlags flags)
		{
			const int libCallDepth = 1;
			// In-place is forced on here and cleared in BurnIntoNewImage, whatever the caller put
			// in the flags.
			flags |= AnnotationBurnInFlags.InPlace;
			hDib = BurnIn(hDib, rotation, flags, libCallDepth);
		}


		/// <summary>
		/// Burn the annotations into a copy of the provided DIB. The DIB provided is not disposed.
		/// </summary>
		/// <param name="hDib">The DIB containing the image onto which annotations should be burnt.</param>
		/// <param name="rotation">The rotation to apply to burn-in.</param>
		/// <param name="flags">Flags to control inplace burn-in.</param>
		/// <returns>The new DIB with annotations burnt in</returns>
		public WinHandle BurnIntoNewImage(WinHandle hDib, AnnotationRotation rotation, AnnotationBurnInFlags flags)
		{
			const int libCallDepth = 1;
			flags &= ~AnnotationBurnInFlags.InPlace;
			return BurnIn(hDib, rotation, flags, libCallDepth);
		}

		/// <summary>
		/// Deletes all annotations belonging to a given group
		/// </summary>
		/// <param name="group">The group to delete</param>
		public void DeleteGroup(string group)
		{
			const int libCallDepth = 1;
			DeleteGroup(group, libCallDepth);
		}


		/// <summary>
		/// Gets the text of an XML file containing the annotations.
		/// </summary>
		/// <returns>The XML. If this object contains no annotations, an empty string is returned.</returns>
		public string GetXml()
		{
			const int libCallDepth = 1;
			return GetXml(libCallDepth);
		}

		/// <summary>
		/// Save the page annotations, as XML, to a file
		/// </summary>
		/// <param name="filePath">The pathname of the file to which to save these annotations</param>
		public void SaveXml(string filePath)
		{
			const int libCallDepth = 1;
			Save(filePath, AnnotationFormats.Xml, libCallDepth);
		}


		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>
		/// A string that represents the current object.
		/// </returns>
		public override string ToString()
		{
			return string.Format("Trapeze annotations: {0} bytes at {1}", size, trapezeAnnotations);
		}

		#endregion


		#region IDisposable Members

		/// <summary>
		/// Dispose of the annotations.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~PageAnnotations()
		{
			Dispose(false);
		}

		/// <summary>
		/// The native collection is destroyed on both paths, Dispose and the finalizer; the flag
		/// stops a second destroy.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (this.disposed) return;
			Destroy();
			disposed = true;
		}

		#endregion

		#region Private properties

		internal bool IsEmpty
		{
			get	{	return size == 0;		}
		}

		#endregion

		#region Private loading/storing implementation

		private void Load(string filePath, int pageNum)
		{
			Log.Verbose(string.Format("Loading annotations from page {1} of file \"{0}\"", filePath, pageNum), 1);
			LoadAndLogWarnings(filePath, pageNum);
		}

		private void Load(string filePath)
		{
			// A page number of -99 asks the native loader for the annotations of every page rather
			// than one page.
			const int pageNum = -99;

			Log.Verbose(string.Format("Loading annotations from file \"{0}\"", filePath), 1);
			LoadAndLogWarnings(filePath, pageNum);
		}

		private void LoadAndLogWarnings(string filePath, int pageNum)
		{
			Warnings warnings = Warnings.None;
			
			// The native call fills this.size and the warnings as it loads; a zero pointer means
			// the load failed and leaves the old handle untouched.
			IntPtr pTrapezeAnnotations = LoadTrapezeAnnotations(filePath, pageNum, ref this.size, ref warnings);
			if (pTrapezeAnnotations == IntPtr.Zero)
				throw new TrapezeException("Failed to load annotations from file");

			
			// Only the returned structure is copied into this object; the native pointer itself is
			// not kept.
			this.trapezeAnnotations = (TrapezeAnnotations) Marshal.PtrToStructure(pTrapezeAnnotations, typeof(TrapezeAnnotations));
			StringBuilder sb = new StringBuilder("Loaded annotations successfully");
			sb.AppendFormat(", size = {0}", this.size);
			if (warnings != Warnings.None)
				sb.AppendFormat(", with warnings ({0})", warnings);
			Log.Verbose(sb.ToString(), 1);
		}

		private void Save(string filePath, AnnotationFormats format, int libCallDepth)
		{
			Log.Verbose(string.Format("Trapeze: Saving annotations in {0} format to \"{1}\"", format, filePath), 1);
			if (!SaveTrapezeAnnotations(this.trapezeAnnotations, this.size, filePath, format))
				throw new TrapezeException("Failed to save annotations");
			Log.Verbose("Trapeze: Saved annotations successfully", 1);
		}

		#endregion

		#region Private native implementations

		private int GetAnnotationCount(int libCallDepth)
		{
			libCallDepth++;
			// An empty collection is never passed to the native count; a native result of -1
			// signals failure.
			if (IsEmpty) return 0;
			Log.Verbose("PageAnnotations: Getting count of annotations", libCallDepth);
			int cAnnotations = GetTrapezeAnnotationsCount(trapezeAnnotations, size);
			if (cAnnotations == -1)
				throw new TrapezeException("Failed to get annotation count");
			Log.Verbose(string.Format("PageAnnotations: Counted {0} annotations", cAnnotations), libCallDepth);
			return cAnnotations;
		}

		private void Show(bool show, int libCallDepth)
		{
			libCallDepth++;
			// Showing or hiding does nothing while there are no annotations.
			if (IsEmpty) return;
			Trapeze.ShowAnnotations(this, show, libCallDepth);
		}

		private void ShowGroup(string group, bool show, int libCallDepth)
		{
			libCallDepth++;
			if (IsEmpty) return;
			Trapeze.ShowAnnotationGroup(this, show, group, libCallDepth);
		}

		private void DeleteGroup(string group, int libCallDepth)
		{
			libCallDepth++;
			if (IsEmpty) return;
			Log.Verbose(string.Format("PageAnnotations: Deleting group {0}", group), libCallDepth);
			// Both the handle and the size are passed by reference, because deleting a group can
			// replace the native collection and change its size.
			if (!DeleteTrapezeAnnotationGroup(ref this.trapezeAnnotations, ref this.size, group))
				throw new TrapezeException("Failed to delete annotation group");
			Log.Verbose("PageAnnotations: Deleted group successfully", libCallDepth);
		}


		private void Destroy()
		{
			if(!DestroyTrapezeAnnotations(this.trapezeAnnotations))
				Log.Warning(string.Format("Failed to destroy page annotations. {0}", TrapezeException.GetLastTrapezeErrorMessage()), 1);
			// The handle and size are reset even when the native destroy fails, so IsEmpty is true
			// afterwards.
			this.trapezeAnnotations = new TrapezeAnnotations();
			this.size = 0;
		}


		private enum AnnotationFormats : byte
		{
			#pragma warning disable 1591
			Trapeze = 0,
			#pragma warning restore 1591
			Xml = 1
		}

		private string GetXml(int libCallDepth)
		{
			libCallDepth++;
			Log.Verbose("PageAnnotations: Getting XML-format annotations", libCallDepth);
			// Empty annotations skip the native call and give an empty string.
			if (this.size == 0)
			{
				Log.Verbose("PageAnnotations: No annotations, so returning empty string for XML", libCallDepth);
				return string.Empty;
			}

			// Starts as the size of the annotation data; the native call overwrites it with the
			// byte count of the XML it returns.
			int cbXmlSize = this.size;
			IntPtr pXmlChars = GetTrapezeAnnotationData(this.trapezeAnnotations, ref cbXmlSize, AnnotationFormats.Xml);
			if (pXmlChars == IntPtr.Zero)
				throw new TrapezeException("Failed to get annotations in XML format.");

			// The returned XML buffer is wrapped so that it is released once the string has been
			// built.
			using (WinHandle hXmlChars = new WinHandle(pXmlChars))
			{
				Log.Verbose(string.Format("Page annotations: Got {0} bytes of XML", cbXmlSize), libCallDepth);
				return MakeString(hXmlChars, cbXmlSize);
			}
		}

		private string MakeString(WinHandle hXmlChars, int xmlSize)
		{
			IntPtr pXmlChars = hXmlChars.Lock();
			try
			{
				return MakeString(pXmlChars, xmlSize);
			}
			finally
			{
				// Unlock runs even if building the string throws, so the buffer is never left
				// locked.
				hXmlChars.Unlock();
			}
		}
		
		private string MakeString(IntPtr pXmlChars, int xmlSize)
		{
			StringBuilder sb = new StringBuilder(xmlSize);
			for(int i = 0; i < xmlSize; ++i)
			{
				// Each byte is read on its own and widened to a char, so the XML is taken as one
				// byte per character; a size of 5 yields five chars.
				char c = (char) Marshal.PtrToStructure(new IntPtr(pXmlChars.ToInt64() + i), typeof(char));
				sb.Append(c);
			}
			return sb.ToString();
		}

		private WinHandle BurnIn(WinHandle hOldDib, AnnotationRotation rotation, AnnotationBurnInFlags flags, int libCallDepth)
		{
			libCallDepth++;
			Log.Verbose(string.Format("PageAnnotations: Burning annotations into DIB ({0}), {1}, rotation {2}", hOldDib, flags, rotation), libCallDepth);
			WinHandle hDib;
			bool inPlace;
			// The old DIB stays locked for the whole native call, since both its pointer and its
			// data pointer are passed in the burn-in info.
			using (WinLock hOldDibLock = new WinLock(hOldDib))
			{
				IntPtr pDibData = Trapeze.GetDibData(hOldDibLock.IntPtr, libCallDepth);

				BurnInInfo burnInInfo = new BurnInInfo(this.trapezeAnnotations,
																			this.size,
																			pDibData,
																			hOldDibLock.IntPtr,
																			rotation,
																			flags);
																		
				hDib = BurnIn(hOldDib, ref burnInInfo, out inPlace);
			}

			// For an in-place request that the library answered with a new DIB, the old handle is
			// disposed here so the caller's ref ends up holding only the new one.
			if (InPlaceSet(flags) && !inPlace)
				hOldDib.Dispose();

			Log.Verbose(inPlace ? "PageAnnotations: Burnt annotations into existing DIB successfully":
														"PageAnnotations: Burnt annotations into a new DIB successfully",
									libCallDepth); 
			return hDib;
		}

		private WinHandle BurnIn(WinHandle hDib, ref BurnInInfo burnInInfo, out bool inPlace)
		{
			IntPtr hBurnedInDib = BurnInTrapezeAnnotationsEx(ref burnInInfo);
			if (hBurnedInDib == IntPtr.Zero)
				throw new TrapezeException("Failed to burn annotations into DIB");

			// A result of -1 means the annotations were burnt into the DIB passed in, so that same
			// handle is returned; any other non-zero result is a new DIB that the caller now owns.
			if (hBurnedInDib == new IntPtr(-1))
			{
				inPlace = true;
				return hDib;
			}
			
			inPlace = false;
			return new WinHandle(hBurnedInDib);
		}

		private bool InPlaceSet(AnnotationBurnInFlags flags)
		{
			return (flags & AnnotationBurnInFlags.InPlace) == AnnotationBurnInFlags.InPlace;
		}

		#endregion

		#region BurnInInfo structure

		/// <summary>
		/// Field order must match the native burn-in structure exactly, since it is passed by
		/// reference to the native call.
		/// </summary>
		private struct BurnInInfo
		{
			#pragma warning disable 169 // for unused field
			private short size;
			#pragma warning restore 169
			private AnnotationRotation rotation;
			public readonly TrapezeAnnotations annotations;
			public readonly int annotationsSize;
			private IntPtr pDibData;
			private IntPtr pDib;
			public readonly AnnotationBurnInFlags Flags;

			public BurnInInfo(TrapezeAnnotations annotations, int annotationsSize, IntPtr pDibData, IntPtr pDib, AnnotationRotation rotation, AnnotationBurnInFlags flags)
			{
				this = new BurnInInfo();
				// The structure records its own marshalled size in its first field, so this has to
				// be set after every other field is zeroed by the assignment above.
				this.size = (short) Marshal.SizeOf(this);
				this.rotation = rotation;
				this.annotations = annotations;
				this.annotationsSize = annotationsSize;
				this.pDibData = pDibData;
				this.pDib = pDib;
				this.Flags = flags;
			}
		}
		#endregion

		#region Fields

		private bool disposed;

		/// <summary>
		/// This is in fact a Trapeze handle to the collection of page annotations on a particular page.
		/// </summary>
		internal TrapezeAnnotations trapezeAnnotations;

		/// <summary>
		/// The size of the page annotations.
		/// </summary>
		internal int size;

		#endregion
	}
}
