namespace SelvaRen.Bookmarks
{
	using System.Collections.Generic;

	/// <summary>
	/// A bookmark of a document: a name and description that lead to a page.
	/// </summary>
	public class Bookmark : IBookmark
	{
		internal Bookmark(DocumentBookmarks owner, int bookmarkNum, int pageNum, int libCallDepth)
		{
			libCallDepth++;
			Name = owner.GetName(bookmarkNum, libCallDepth);
			Description = owner.GetDescription(bookmarkNum, libCallDepth);
			PageNum = pageNum;
		}

		public string Name { get; }

		public string Description { get; }

		public bool IsFolder => false;

		/// <summary>
		/// The page the bookmark leads to.
		/// </summary>
		public int PageNum { get; }

		public override string ToString() => $"Bookmark \"{Name}\" to page {PageNum}";
	}

	/// <summary>
	/// A folder of bookmarks, with the bookmarks and folders in it.
	/// </summary>
	public class BookmarkFolder : IBookmark
	{
		internal BookmarkFolder(DocumentBookmarks owner, int bookmarkNum, int libCallDepth)
		{
			libCallDepth++;
			Name = owner.GetName(bookmarkNum, libCallDepth);
			Description = owner.GetDescription(bookmarkNum, libCallDepth);
			Children = owner.MakeChildren(bookmarkNum, libCallDepth);
		}

		public string Name { get; }

		public string Description { get; }

		public bool IsFolder => true;

		/// <summary>
		/// The bookmarks and folders in this folder.
		/// </summary>
		public IEnumerable<IBookmark> Children { get; }

		public override string ToString() => $"Bookmark folder \"{Name}\"";
	}
}
