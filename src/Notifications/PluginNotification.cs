namespace SelvaRen.Notifications
{
	using System;
	using System.Runtime.InteropServices;
	using MIVITIX_Logging;

	/// <summary>
	/// A notification that the viewer sends to its parent window as WM_NOTIFY. Its fields start with the Win32
	/// NMHDR header; each sub-class adds the fields of its notification, in the order of the native structure.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PluginNotification
	{
		private IntPtr hwndFrom;
		private IntPtr idFrom;
		private int code;

		/// <summary>
		/// The window that sent the notification.
		/// </summary>
		internal IntPtr FromWindowHandle => hwndFrom;

		/// <summary>
		/// The notification code (one of the Tpn codes).
		/// </summary>
		internal int NotificationCode => code;

		/// <summary>
		/// Tells the plugin of the notification and returns the reply for the viewer; for the notifications that
		/// can be cancelled, 1 cancels.
		/// </summary>
		internal virtual int Handle(TrapezePlugin plugin)
		{
			return 0;
		}

		/// <summary>
		/// Writes the fields that a handler may change back into the native structure at <paramref name="lParam"/>.
		/// </summary>
		internal virtual void UpdateLParam(IntPtr lParam)
		{
		}

		internal void LogUnhandled()
		{
			Log.Warning($@"Trapeze: Unhandled notification {this}");
		}

		/// <summary>
		/// Writes a 32-bit field of this notification's native structure.
		/// </summary>
		protected static void WriteField(IntPtr lParam, Type type, string fieldName, int value)
		{
			Marshal.WriteInt32(lParam, Marshal.OffsetOf(type, fieldName).ToInt32(), value);
		}

		public override string ToString()
		{
			return $@"{GetType().Name} (code {code} from window {hwndFrom})";
		}
	}
}
