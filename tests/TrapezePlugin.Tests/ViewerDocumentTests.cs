/*
 * Tests for whole documents in a hosted viewer, using TIFF and PDF files from TestFiles: opening,
 * moving between pages, removing and turning pages, writing copies in other formats, appending,
 * and failing opens. Sending and saving go through stub outbox, records and dialog folders or
 * answers that are set by environment variables. Each variable is cleared in a finally block so it
 * cannot leak into other tests.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using Xunit;

	/// <summary>
	/// Jobs 2, 3 and 4: documents in the viewer.
	/// </summary>
	public class ViewerDocumentTests
	{
		[Fact]
		public void ATiffOpensWithItsTypeAndPagesAtThePageAsked()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				// Three pages of different sizes. The last argument chooses page 2 as the page
				// shown first.
				plugin.Open(TestFiles.Tiff((40, 30), (50, 60), (20, 10)), true, 2);
				Assert.Equal(DocumentTypes.TIFF, plugin.TypeOfCurrentDocument);
				Assert.Equal(3, plugin.PageCount);
				Assert.Equal(2, plugin.CurrentPageNum);
			}
		}

		[Fact]
		public void PagesAreMovedThroughByNumberAndByCommand()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((40, 30), (50, 60), (20, 10)), true, 1);
				plugin.CurrentPageNum = 3;
				// Page 3 was created 20 wide, so its width shows which page is current.
				Assert.Equal(20, plugin.PageWidth);
				Assert.True(plugin.Execute(Command.GetCommand(39), false));
				Assert.Equal(2, plugin.CurrentPageNum);
				// Only 3 pages exist, so page 4 is refused.
				Assert.Throws<TrapezeException>(() => plugin.CurrentPageNum = 4);
				Assert.True(plugin.Execute(Command.DeletePage, false));
				Assert.Equal(2, plugin.PageCount);
			}
		}

		/// <summary>
		/// The middle page is removed and the document is saved under a new name. Reopening it
		/// leaves the 40×30 and 20×10 pages, so the 20-wide page is now page 2.
		/// </summary>
		[Fact]
		public void ARemovedPageIsGoneFromTheSavedFile()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((40, 30), (50, 60), (20, 10)), false, 1);
				plugin.RemovePages(2, 2);
				Assert.True(plugin.DocumentChanged);
				string saved = TestFiles.NewPath(".tif");
				Assert.True(plugin.SaveAs(saved));
				plugin.CloseDocument(false);
				plugin.Open(saved, true, 1);
				Assert.Equal(2, plugin.PageCount);
				plugin.CurrentPageNum = 2;
				Assert.Equal(20, plugin.PageWidth);
			}
		}

		/// <summary>
		/// Byte 40 of the DIB is read before turning and compared after save and reopen. Offset 40
		/// is the first pixel byte after the 40-byte header, which in a bottom-up DIB is the
		/// bottom-left pixel.
		/// </summary>
		[Fact]
		public void ATurnedPageIsSavedAsItIsTurned()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				string path = TestFiles.Tiff((60, 40));
				plugin.Open(path, false, 1);
				int bottomLeft;
				using (WinHandle dib = plugin.GetDib()) { bottomLeft = Marshal.ReadByte(dib.Lock(), 40); dib.Unlock(); }
				Assert.True(plugin.Execute(Command.RotatePageRight, false));
				// While SaveFile is disabled, Save returns false. Re-enabling it lets the save go
				// through.
				plugin.Enable(Command.SaveFile, false);
				Assert.False(plugin.Save());
				plugin.Enable(Command.SaveFile, true);
				Assert.True(plugin.Save());
				plugin.Open(path, true, 1);
				// A 60×40 page turned right becomes 40 wide and 60 high.
				Assert.Equal((40, 60), (plugin.PageWidth, plugin.PageHeight));
				using (WinHandle dib = plugin.GetDib())
				{
					// Turned right, the bottom-left pixel comes to the top left: the last row of the bottom-up DIB.
					Assert.Equal(bottomLeft, Marshal.ReadByte(dib.Lock(), 40 + 40 * 3 * 59));
					dib.Unlock();
				}
			}
		}

		[Fact]
		public void ACopyIsWrittenAsAnotherTypeButAMultiPageOneNotAsASinglePageType()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((40, 30), (50, 60)), true, 1);
				string pdf = TestFiles.NewPath(".pdf");
				Assert.True(plugin.WriteFile(pdf, DocumentTypes.PDF));
				// A two-page document cannot be written as PNG.
				Assert.Throws<InvalidOperationException>(() => plugin.WriteFile(TestFiles.NewPath(".png"), DocumentTypes.PNG));
				plugin.Open(pdf, true, 1);
				Assert.Equal(2, plugin.PageCount);
			}
		}

		[Fact]
		public void ADocumentIsAppendedAndAPageComesOutAsADibAndGoesBackIn()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((40, 30)), false, 1);
				// One page plus two appended pages gives 3 pages.
				plugin.AppendDocument(TestFiles.Tiff((50, 60), (20, 10)), false);
				Assert.Equal(3, plugin.PageCount);
				using (WinHandle dib = plugin.GetDib())
				{
					Assert.Equal(40, TiffDocument.GetDibWidth(dib));
					Assert.Equal(30, TiffDocument.GetDibHeight(dib));
					// The DIB of page 1 (40×30) is added as page 4, so page 4 reports the same
					// size.
					plugin.AppendDib(dib);
				}
				Assert.Equal(4, plugin.PageCount);
				plugin.CurrentPageNum = 4;
				Assert.Equal(new WinPoint(40, 30), plugin.GetDibSize());
			}
		}

		[Fact]
		public void OpeningNothingOrAMissingFileFails()
		{
			using (var host = new HostedPlugin())
			{
				// An empty path fails argument checks, and a path with no file behind it fails in
				// the viewer.
				Assert.Throws<ArgumentException>(() => host.Plugin.Open("", true, 1));
				Assert.Throws<TrapezeException>(() => host.Plugin.Open(TestFiles.NewPath(".tif"), true, 1));
				// Closing with no document open still returns true. After that, GetDib throws.
				Assert.True(host.Plugin.CloseDocument(false));
				Assert.Throws<TrapezeException>(() => host.Plugin.GetDib());
			}
		}

		[Fact]
		public void ADocumentIsSentByEmailIntoTheOutboxAndSavedToTheRecordsStore()
		{
			// Unique outbox and records folders are placed next to the test files, so runs cannot
			// share output.
			string outbox = Path.GetDirectoryName(TestFiles.NewPath("")) + "/outbox-" + Guid.NewGuid().ToString("N");
			string records = outbox.Replace("outbox-", "records-");
			Directory.CreateDirectory(outbox);
			Directory.CreateDirectory(records);
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((40, 30)), true, 1);
				// Before the stub variables are set, sending fails and records storage reports
				// itself unconfigured.
				Assert.False(plugin.SendByEmail("Report"));
				Assert.False(plugin.TrimIsConfigured);
				Assert.Throws<TrapezeException>(() => plugin.SaveToTrimOk());
				try
				{
					Environment.SetEnvironmentVariable("TRAPEZE_STUB_OUTBOX", outbox);
					Environment.SetEnvironmentVariable("TRAPEZE_STUB_RECORDS", records);
					Assert.True(plugin.SendByEmail("Report"));
					// The document is written to the outbox under the given name plus its .tif
					// extension.
					Assert.True(File.Exists(Path.Combine(outbox, "Report.tif")));
					Assert.True(plugin.TrimIsConfigured);
					Assert.True(plugin.SaveToTrimOk());
					Assert.Single(Directory.GetFiles(records));
				}
				finally
				{
					Environment.SetEnvironmentVariable("TRAPEZE_STUB_OUTBOX", null);
					Environment.SetEnvironmentVariable("TRAPEZE_STUB_RECORDS", null);
				}
			}
		}

		[Fact]
		public void ACancelledCloseKeepsTheChangedDocument()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((40, 30), (50, 60)), false, 1);
				plugin.RemoveCurrentPage();
				try
				{
					// With the stub dialogs answering "cancel", a close that asks about unsaved
					// changes returns false. The one-page document stays open.
					Environment.SetEnvironmentVariable("TRAPEZE_STUB_DIALOGS", "cancel");
					Assert.False(plugin.CloseDocument(true));
					Assert.Equal(1, plugin.PageCount);
				}
				finally
				{
					Environment.SetEnvironmentVariable("TRAPEZE_STUB_DIALOGS", null);
				}
				// Passing false closes without the prompt and discards the removed page.
				Assert.True(plugin.CloseDocument(false));
			}
		}

		[Fact]
		public void OnlyATiffSwitchesToRxf()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((40, 30)), true, 1);
				plugin.ToggleRapidRedactFileFlag();
				Assert.Equal(DocumentTypes.RXF, plugin.DocumentSaveType);
				plugin.Open(TestFiles.Pdf(1), true, 1);
				// The flag switches a TIFF's save type to RXF. The same call on a PDF throws.
				Assert.Throws<TrapezeException>(() => plugin.ToggleRapidRedactFileFlag());
			}
		}
	}
}
