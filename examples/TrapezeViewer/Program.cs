namespace SelvaRen.Examples
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// The host's part of the library in one short program: a form with the viewer docked in it, initialised with
	/// the licence given on the command line, showing one document and its page count.
	/// Usage: TrapezeViewer.exe customer location key document
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			var form = new Form { Text = "Trapeze viewer", Width = 800, Height = 600 };
			var viewer = new TrapezePlugin { Dock = DockStyle.Fill };
			form.Controls.Add(viewer);
			form.Shown += (sender, e) =>
			{
				try
				{
					if (args.Length < 4)
						{ throw new ArgumentException("Usage: TrapezeViewer.exe customer location key document"); }
					viewer.Initialise(args[0], args[1], args[2], null, null, "Trapeze viewer example");
					viewer.Open(args[3], true, 1);
					form.Text = $"{args[3]} - {viewer.PageCount} pages";
				}
				catch (Exception exception)
				{
					form.Text = "Trapeze viewer - failed";
					MessageBox.Show(form, exception.Message, "Trapeze viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			};
			form.FormClosed += (sender, e) => viewer.ShutDown();
			Application.Run(form);
		}
	}
}
