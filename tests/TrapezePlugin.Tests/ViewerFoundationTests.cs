namespace SelvaRen.Tests
{
	using System;
	using Xunit;

	/// <summary>
	/// Jobs 1, 15 and 16: hosting the viewer, its properties and its commands.
	/// </summary>
	public class ViewerFoundationTests
	{
		[Fact]
		public void TheViewerIsCreatedUnderTheControlAndShutDown()
		{
			using (var host = new HostedPlugin())
			{
				Assert.True(host.Plugin.IsInitialised);
				Assert.NotEqual(IntPtr.Zero, host.Plugin.HWnd);
				host.Plugin.DisableLogging();
				Assert.False(MIVITIX_Logging.Log.Enabled);
				MIVITIX_Logging.Log.Enabled = true;
				host.Plugin.ShutDown();
				Assert.False(host.Plugin.IsInitialised);
				Assert.Throws<InvalidOperationException>(() => host.Plugin.ToolbarVisible);
			}
		}

		[Fact]
		public void ThePublicInitialiseIsRefusedByTheLicenceCheck()
		{
			using (var host = new HostedPlugin(initialise: false))
			{
				Assert.Throws<TrapezeException>(() => host.Plugin.Initialise("customer", "location", "key", null, null, "Tests"));
				Assert.Throws<ArgumentNullException>(() => host.Plugin.Initialise("customer", "location", null, null, null, "Tests"));
				Assert.False(host.Plugin.IsInitialised);
			}
		}

		[Fact]
		public void PropertiesOfEachKindAreKeptAsSet()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.ToolbarVisible = true;
				Assert.True(plugin.ToolbarVisible);
				plugin.ZoomFit = TrapezePlugin.ZoomFitTo.Width;
				Assert.Equal(TrapezePlugin.ZoomFitTo.Width, plugin.ZoomFit);
				plugin.DocOrigin = "records:4711";
				Assert.Equal("records:4711", plugin.DocOrigin);
				plugin.SelectedRectangle = new WinRect(1, 2, 30, 40);
				Assert.Equal(new WinRect(1, 2, 30, 40), plugin.SelectedRectangle);
				plugin.NewAnnotationGroup = "Legal";
				Assert.Equal(new[] { "Legal" }, plugin.NewAnnotationGroups);
				plugin.PageBackgroundColour = TrapezeColour.White;
				Assert.Equal(new WinPoint(0, 0), plugin.ThumbnailSize);
			}
		}

		[Fact]
		public void PropertiesOfADocumentGiveTheirDefaultWithNoDocument()
		{
			using (var host = new HostedPlugin())
			{
				Assert.Equal(0, host.Plugin.PageCount);
				Assert.Equal(DocumentTypes.NoCurrentDocument, host.Plugin.DocumentSaveType);
				Assert.Throws<TrapezeException>(() => host.Plugin.GetDibSize());
			}
		}

		[Fact]
		public void ADisabledOrRemovedCommandIsNotExecuted()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				Assert.True(plugin.IsEnabled(Command.ZoomIn));
				plugin.Disable(Command.ZoomIn);
				Assert.False(plugin.IsEnabled(Command.ZoomIn));
				Assert.False(plugin.Execute(Command.ZoomIn, false));
				plugin.Enable(Command.ZoomIn);
				Assert.True(plugin.Execute(Command.ZoomIn, false));
				plugin.Remove(Command.ZoomIn);
				Assert.False(plugin.IsEnabled(Command.ZoomIn));
				plugin.Enable(Command.ZoomIn);
				Assert.False(plugin.Execute(Command.ZoomIn, false));
			}
		}

		[Fact]
		public void TheMessageBarIsShownHiddenAndDisabled()
		{
			using (var host = new HostedPlugin())
			{
				host.Plugin.ShowMessageBar("Scanning");
				host.Plugin.HideMessageBar();
				host.Plugin.EnableMessageBar = false;
			}
		}

		[Fact]
		public void GlobalMemoryHandlesLockReportTheirSizeAndFree()
		{
			var handle = new WinHandle(64);
			Assert.True(handle.IsValid);
			IntPtr pointer = handle.Lock();
			Assert.NotEqual(IntPtr.Zero, pointer);
			Assert.NotEqual(handle.Handle, pointer);
			handle.Unlock();
			Assert.Contains("64", handle.ToString());
			var copy = handle;
			handle.Dispose();
			Assert.True(handle.IsFreed);
			Assert.False(copy.IsValid);
		}
	}
}
