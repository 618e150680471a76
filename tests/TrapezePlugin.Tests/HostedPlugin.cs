namespace SelvaRen.Tests
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// A form hosting a <see cref="TrapezePlugin"/>, initialised behind the licence check through the internal
	/// overload, as the library's own Trapeze object does once the licence is set.
	/// </summary>
	internal sealed class HostedPlugin : IDisposable
	{
		internal Form Form { get; } = new Form();

		internal TrapezePlugin Plugin { get; } = new TrapezePlugin { Dock = DockStyle.Fill };

		internal HostedPlugin(bool initialise = true)
		{
			Form.Controls.Add(Plugin);
			Form.CreateControl();
			Plugin.CreateControl();
			if (initialise) { Plugin.Initialise(null, null, new Trapeze(null, null, null, "Tests"), 1); }
		}

		public void Dispose()
		{
			Plugin.ShutDown();
			Form.Dispose();
		}
	}
}
