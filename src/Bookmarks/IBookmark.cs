namespace SelvaRen.Bookmarks
{
	/// <summary>
	/// A bookmark or bookmark folder in a document.
	/// </summary>
	public interface IBookmark
	{
		/// <summary>
		/// The name of the bookmark.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// The description of the bookmark.
		/// </summary>
		string Description { get; }

		/// <summary>
		/// Whether the bookmark is a folder.
		/// </summary>
		bool IsFolder { get; }
	}
}
