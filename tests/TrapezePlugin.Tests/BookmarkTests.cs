/*
 * Checks DocumentBookmarks in four ways: building a tree with folders, writing it to a file and
 * reading it back, reading a PDF outline as bookmarks, and rejecting bad names, parents and paths.
 * Describe flattens a tree to text, so one string comparison checks names, page numbers and
 * nesting together.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using SelvaRen.Bookmarks;
	using Xunit;

#pragma warning disable 618 // the bookmarks classes say they are incomplete, and are public
	/// <summary>
	/// Job 22: the bookmarks of a document, built, written to a file and read back as a tree.
	/// </summary>
	public class BookmarkTests
	{
		private static string Describe(IBookmark bookmark)
		{
			// Recursive. A folder gives Name[child,child] and anything else gives Name@PageNum,
			// which needs the cast to Bookmark to succeed.
			var folder = bookmark as BookmarkFolder;
			return folder == null
				? $"{bookmark.Name}@{((Bookmark)bookmark).PageNum}"
				: $"{bookmark.Name}[{string.Join(",", folder.Children.Select(Describe))}]";
		}

		[Fact]
		public void ATreeOfBookmarksIsWrittenAndReadBack()
		{
			string path = TestFiles.NewPath(".bookmarks");
			using (var bookmarks = new DocumentBookmarks())
			{
				int chapter = bookmarks.AddFolder("Chapter 1");
				bookmarks.Add("Introduction", 1, chapter);
				bookmarks.Add("Method", 3, chapter);
				// The inner AddFolder runs first, so Back matter is created before Appendices and
				// becomes its parent.
				bookmarks.AddFolder("Appendices", bookmarks.AddFolder("Back matter"));
				bookmarks.Add("Index", 9);
				// Folders count as entries: three folders and three bookmarks make 6.
				Assert.Equal(6, bookmarks.Count);
				bookmarks.WriteFile(path);
			}
			using (DocumentBookmarks read = DocumentBookmarks.ReadFile(path))
			{
				Assert.Equal(6, read.Count);
				Assert.Equal("Chapter 1[Introduction@1,Method@3]|Back matter[Appendices[]]|Index@9",
					string.Join("|", read.MakeBookmarks().Select(Describe)));
			}
		}

		[Fact]
		public void APdfOutlineIsReadAsBookmarks()
		{
			string path = TestFiles.NewPath(".pdf");
			// A minimal PDF whose single outline entry points at object 4, the second of its two
			// pages, so the entry reads back as page 2.
			File.WriteAllText(path, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R/Outlines 5 0 R>>endobj\n" +
				"2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\n" +
				"4 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\n5 0 obj<</Type/Outlines/First 6 0 R/Last 6 0 R/Count 1>>endobj\n" +
				"6 0 obj<</Title(Second page)/Parent 5 0 R/Dest[4 0 R/Fit]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
			using (DocumentBookmarks read = DocumentBookmarks.ReadFile(path))
			{
				Assert.Equal("Second page@2", Describe(read.MakeBookmarks().Single()));
			}
		}

		[Fact]
		public void NamesPathsAndParentsAreChecked()
		{
			using (var bookmarks = new DocumentBookmarks())
			{
				Assert.Throws<ArgumentException>(() => bookmarks.Add("", 1));
				Assert.Throws<ArgumentException>(() => bookmarks.AddFolder(null));
				Assert.Throws<ArgumentOutOfRangeException>(() => bookmarks.Add("Page", 1, -1));
				Assert.Throws<ArgumentOutOfRangeException>(() => bookmarks.AddFolder("Folder", -2));
				// Parent 7 is not negative, so it is not rejected as out of range, but no folder
				// with that id has been added.
				Assert.Throws<TrapezeException>(() => bookmarks.Add("Page", 1, 7));
				Assert.Throws<ArgumentException>(() => bookmarks.WriteFile(""));
			}
			Assert.Throws<ArgumentException>(() => DocumentBookmarks.ReadFile(null));
			Assert.Throws<TrapezeException>(() => DocumentBookmarks.ReadFile(TestFiles.NewPath(".bookmarks")));
		}
	}
#pragma warning restore 618
}
