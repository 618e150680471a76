/*
 * Drives a hosted viewer through page changes, saves, page edits, commands, status text, record
 * retrieval, progress and mouse gestures. For each one, it checks which events reach the host and
 * what a handler's cancel or reply does. HostWithNotifications gives each test a viewer with
 * notifications switched on and a document open, and the caller's using block shuts that viewer
 * down. Mouse sends window messages to the viewer through a private static method that it finds by
 * reflection.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;
	using Xunit;

	/// <summary>
	/// Job 14: the viewer's notifications reach the host as events, and the host's reply acts on the viewer.
	/// </summary>
	public class NotificationTests
	{
		private static HostedPlugin HostWithNotifications(string document)
		{
			var host = new HostedPlugin();
			host.Plugin.NotificationsEnabled = true;
			host.Plugin.ExtPageNotificationsEnabled = true;
			host.Plugin.Open(document, false, 1);
			return host;
		}

		[Fact]
		public void APageChangeIsToldBeforeAndAfterAndTheHostMayCancelIt()
		{
			using (HostedPlugin host = HostWithNotifications(TestFiles.Tiff((40, 30), (50, 60), (20, 10))))
			{
				TrapezePlugin plugin = host.Plugin;
				int pageDuringChange = 0, changedFrom = 0, changedTo = 0;
				bool cancel = false;
				plugin.PageChangingEvent += (sender, e) => { pageDuringChange = plugin.CurrentPageNum; e.Cancel = cancel; };
				plugin.PageChangedEvent += (sender, e) => { changedFrom = e.oldPageNum; changedTo = e.newPageNum; };

				plugin.CurrentPageNum = 3;
				// While the change is being reported, the current page reads -1, not the old page
				// 1.
				Assert.Equal(-1, pageDuringChange);
				Assert.Equal((1, 3), (changedFrom, changedTo));
				Assert.Equal(3, plugin.CurrentPageNum);

				cancel = true;
				// The handler now cancels, so Execute returns false and no PageChanged follows;
				// the last pair stays (1, 3).
				Assert.False(plugin.Execute(Command.GetCommand(39), false));
				Assert.Equal(3, plugin.CurrentPageNum);
				Assert.Equal((1, 3), (changedFrom, changedTo));
			}
		}

		[Fact]
		public void AFailedSaveMakesSaveReturnFalse()
		{
			using (HostedPlugin host = HostWithNotifications(TestFiles.Tiff((40, 30))))
			{
				Assert.True(host.Plugin.Save());
				host.Plugin.Open(TestFiles.Tiff((40, 30)), true, 1);
				// The same Save fails once a document has been opened with Open's second argument
				// set to true.
				Assert.False(host.Plugin.Save());
			}
		}

		[Fact]
		public void PageEditsSelectionAndAClosedDocumentAreTold()
		{
			using (HostedPlugin host = HostWithNotifications(TestFiles.Tiff((40, 30), (50, 60), (20, 10))))
			{
				int first = 0, count = 0;
				bool closed = false;
				host.Plugin.PagesDeletedEvent += (sender, e) => { first = e.FirstPageNum; count = e.PageCount; };
				host.Plugin.DocumentClosedEvent += (sender, e) => closed = true;
				host.Plugin.RemovePages(2, 3);
				// RemovePages(2, 3) covers pages 2 through 3 inclusive, so the event reports first
				// page 2 and a count of 2.
				Assert.Equal((2, 2), (first, count));
				int moved = 0;
				host.Plugin.PagesMovedEvent += (sender, e) => moved = e.PageCount;
				Assert.True(host.Plugin.Execute(Command.ThumbMovePages, false));
				Assert.Equal(1, moved);
				bool selectionChanged = false;
				host.Plugin.ImageSelectionChangedEvent += (sender, e) => selectionChanged = true;
				host.Plugin.SelectedRectangle = new WinRect(0, 0, 5, 5);
				Assert.True(selectionChanged);
				Assert.True(host.Plugin.CloseDocument(false));
				Assert.True(closed);
			}
		}

		[Fact]
		public void HostCommandsAndFinishedCommandsAreTold()
		{
			using (HostedPlugin host = HostWithNotifications(TestFiles.Tiff((40, 30), (50, 60))))
			{
				TrapezePlugin plugin = host.Plugin;
				int customCommands = 0;
				plugin.CustomCommand1Event += (sender, e) => customCommands++;
				Assert.True(plugin.Execute(Command.CustomCommand1, false));
				Assert.Equal(1, customCommands);

				Assert.True(plugin.Execute(Command.GetCommand(40), false));
				Assert.Equal(40, plugin.LastCommandResult.CommandCode);
				Assert.True(plugin.LastCommandResult.CommandSucceeded);
				// The second run of command 40 throws, yet LastCommandResult is updated before the
				// throw and records the failure.
				Assert.Throws<TrapezeException>(() => plugin.Execute(Command.GetCommand(40), false));
				Assert.False(plugin.LastCommandResult.CommandSucceeded);
			}
		}

		[Fact]
		public void TheStatusTextIsToldAndTheHandlerMayReplaceIt()
		{
			using (HostedPlugin host = HostWithNotifications(TestFiles.Tiff((40, 30))))
			{
				string told = null, replaced = null;
				host.Plugin.StatusTextChangingEvent += (sender, e) => { told = e.Text; e.Text = "Replaced"; replaced = e.Text; };
				host.Plugin.ShowMessageBar("Scanning");
				Assert.Equal("Scanning", told);
				Assert.Equal("Replaced", replaced);

				host.Plugin.EnableMessageBar = false;
				host.Plugin.ShowMessageBar("While disabled");
				// With the message bar disabled no event is raised, so told keeps its earlier
				// value.
				Assert.Equal("Scanning", told);
				host.Plugin.EnableMessageBar = true;
				host.Plugin.ShowMessageBar("Enabled");
				Assert.Equal("Enabled", told);
			}
		}

		[Fact]
		public void ADocumentIdIsRetrievedFromTheRecordsStoreAndTheHostMayCancelOpeningIt()
		{
			// Creates a fresh directory beside the test files, so each run has its own records
			// store, holding one two-page document under the id 4711.
			string records = Path.GetDirectoryName(TestFiles.NewPath("")) + "/records-" + Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(records);
			File.Copy(TestFiles.Tiff((40, 30), (50, 60)), Path.Combine(records, "4711"));
			using (HostedPlugin host = HostWithNotifications(TestFiles.Tiff((40, 30))))
			{
				NonFileDocRetrievedEventArgs retrieved = null;
				bool cancel = false;
				host.Plugin.NonFileDocRetrievedEvent += (sender, e) => { retrieved = e; if (cancel) e.CancelOpen(true); };
				try
				{
					// Points the records store at that directory for this test only. The finally
					// block clears the variable so that later tests do not see it.
					Environment.SetEnvironmentVariable("TRAPEZE_STUB_RECORDS", records);
					Assert.True(host.Plugin.OpenOk("4711", true, 1));
					Assert.Equal("4711", retrieved.DocOrigin);
					Assert.True(retrieved.IsTempFile);
					Assert.Equal(2, host.Plugin.PageCount);

					cancel = true;
					Assert.False(host.Plugin.OpenOk("4711", true, 1));
					// Cancelling the open also deletes the retrieved temporary file.
					Assert.False(File.Exists(retrieved.FilePath));
				}
				finally
				{
					Environment.SetEnvironmentVariable("TRAPEZE_STUB_RECORDS", null);
				}
			}
		}

		[Fact]
		public void ProgressIsToldAndTheHostMayCancelTheOperation()
		{
			using (HostedPlugin host = HostWithNotifications(TestFiles.Tiff((40, 30))))
			{
				host.Plugin.ProgressNotifications = true;
				var told = new System.Collections.Generic.List<int>();
				bool cancel = false;
				host.Plugin.ProgressEvent += (sender, e) => { told.Add(e.PercentComplete); if (cancel) e.CancelOperation(); };
				host.Plugin.AppendDocument(TestFiles.Tiff((50, 60), (20, 10)), false);
				// Appending a two-page document is reported at 50 and then at 100 percent.
				Assert.Equal(new[] { 50, 100 }, told);
				Assert.Equal(3, host.Plugin.PageCount);

				cancel = true;
				Assert.Throws<TrapezeException>(() => host.Plugin.AppendDocument(TestFiles.Tiff((50, 60)), false));
				// A cancelled append throws and leaves the page count at 3.
				Assert.Equal(3, host.Plugin.PageCount);

				// A percentage above 100 tells that the progress is unknown.
				Assert.False(new ProgressEventArgs(new Notifications.ProgressNotification { percentComplete = 101 }).ProgressKnown);
			}
		}

		/// <summary>A mouse message to the viewer's window, as the window system would send it, at a page point.</summary>
		private static void Mouse(TrapezePlugin plugin, int message, int x, int y, bool leftButton = false)
		{
			MethodInfo send = typeof(TrapezePlugin).GetMethod("SendMessage", BindingFlags.NonPublic | BindingFlags.Static, null,
				new[] { typeof(IntPtr), typeof(int), typeof(int), typeof(int) }, null);
			// lParam packs y into the high 16 bits and x into the low 16 bits, so the point (30,
			// 25) becomes (25 << 16) | 30. wParam 1 marks the left button as held. X must fit in
			// 16 bits or it spills into y.
			send.Invoke(null, new object[] { plugin.HWnd, message, leftButton ? 1 : 0, (y << 16) | x });
		}

		[Fact]
		public void MouseGesturesOnAnAnnotationAreToldAndTheHostMayCancelThem()
		{
			// The Win32 mouse message codes for move, left down, left up, left double-click and
			// right up.
			const int MouseMove = 0x200, LeftDown = 0x201, LeftUp = 0x202, DoubleClick = 0x203, RightUp = 0x205;
			using (HostedPlugin host = HostWithNotifications(TestFiles.Tiff((300, 200))))
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.AddAnnotation(new RR_RectangleAnnotation(new WinRect(10, 10, 60, 40), "Notes", "a"));
				var told = new List<string>();
				bool cancel = true;
				plugin.AnnotationBeginDragEvent += (sender, e) => { told.Add("drag"); e.Cancel = cancel; };
				plugin.AnnotationSizingEvent += (sender, e) => told.Add("size");
				plugin.AnnotationEditingEvent += (sender, e) => told.Add("edit");
				plugin.AnnotationChangedEvent += (sender, e) => told.Add("changed");
				plugin.ContextMenuEvent += (sender, e) => told.Add($"menu {e.MouseX},{e.MouseY} {e.Pane}");

				Mouse(plugin, LeftDown, 20, 20);
				Mouse(plugin, MouseMove, 30, 25, true);
				Mouse(plugin, LeftUp, 30, 25);
				// The handler cancelled this first drag, so the annotation has not moved.
				Assert.Equal(new WinRect(10, 10, 60, 40), plugin.GetAnnotationBoundingRectangle(0));

				cancel = false;
				Mouse(plugin, LeftDown, 20, 20);
				Mouse(plugin, MouseMove, 30, 25, true);
				// Deleting annotations fails while a drag is in progress.
				Assert.Throws<TrapezeException>(() => plugin.DeleteAnnotations("PropSrc_Notes"));
				Mouse(plugin, LeftUp, 30, 25);
				// The drag from (20, 20) to (30, 25) shifts every edge by (10, 5), so (10, 10, 60,
				// 40) becomes (20, 15, 70, 45).
				Assert.Equal(new WinRect(20, 15, 70, 45), plugin.GetAnnotationBoundingRectangle(0));

				Mouse(plugin, LeftDown, 68, 43);
				Mouse(plugin, MouseMove, 100, 80, true);
				Mouse(plugin, LeftUp, 100, 80);
				// Pressing at (68, 43), just inside the bottom-right corner (70, 45), resizes
				// instead of moving: the right and bottom edges follow the mouse to (100, 80)
				// while the left and top edges stay.
				Assert.Equal(new WinRect(20, 15, 100, 80), plugin.GetAnnotationBoundingRectangle(0));

				Mouse(plugin, DoubleClick, 30, 30);
				plugin.ImageContextMenuEnabled = true;
				Mouse(plugin, RightUp, 150, 120);
				// Each gesture is reported before its change: drag then changed, size then
				// changed, edit then changed. The cancelled first drag adds a lone "drag" with no
				// "changed" after it.
				Assert.Equal(new[] { "drag", "drag", "changed", "size", "changed", "edit", "changed", "menu 150,120 Image" }, told);
			}
		}
	}
}
