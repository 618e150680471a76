using System;
using SelvaRen;

namespace SelvaRen
{
	/// <summary>
	/// Information returned via a <see cref="ToolbarMenu"/> event.
	/// </summary>
	public class ToolbarMenuEventArgs : EventArgs
	{

		private WinRect menuButtonLocation;


		/// <summary>
		/// Construct a new event object.
		/// </summary>
		/// <param name="menuButtonLocation">The toolbar button location in screen co-ordinates.</param>
		public ToolbarMenuEventArgs(WinRect menuButtonLocation)
		{
			// Held as given. WinRect's copy semantics depend on its own definition.
			this.menuButtonLocation = menuButtonLocation;
		}


		/// <summary>
		/// The toolbar button location in screen co-ordinates.
		/// </summary>
		public WinRect MenuButtonLocation
		{
			// Screen coordinates, so a menu can be positioned under the button without first
			// converting from client coordinates.
			get { return menuButtonLocation; }
		}
	}
}
