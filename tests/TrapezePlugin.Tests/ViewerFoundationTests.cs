/*
 * Tests for the hosted viewer itself: creating and shutting down its window, the licence check on
 * the public Initialise, default values when no document is open, and how disabling, enabling and
 * removing a command affect whether it runs.
 */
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
				// After ShutDown, the plugin reports itself uninitialised, and its properties
				// throw.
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
				// Initialise with a key fails the licence check. With a null key it throws
				// ArgumentNullException. Either way the plugin stays uninitialised.
				Assert.Throws<TrapezeException>(() => host.Plugin.Initialise("customer", "location", "key", null, null, "Tests"));
				Assert.Throws<ArgumentNullException>(() => host.Plugin.Initialise("customer", "location", null, null, null, "Tests"));
				Assert.False(host.Plugin.IsInitialised);
			}
		}

		[Fact]
		public void PropertiesOfADocumentGiveTheirDefaultWithNoDocument()
		{
			using (var host = new HostedPlugin())
			{
				Assert.Equal(0, host.Plugin.PageCount);
				Assert.Equal(DocumentTypes.NoCurrentDocument, host.Plugin.DocumentSaveType);
				// With no document open, the page count and save type return defaults, but
				// GetDibSize throws.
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
				// A removed command stays unavailable: enabling it again does not let it run.
				plugin.Enable(Command.ZoomIn);
				Assert.False(plugin.Execute(Command.ZoomIn, false));
			}
		}
	}
}
