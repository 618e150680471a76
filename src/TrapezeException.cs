namespace SelvaRen
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Thrown when a call to Trapeze fails. It carries the last error code that Trapeze set when it was created.
	/// </summary>
	public class TrapezeException : Exception
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern void SetLastError(int errorCode);

		/// <summary>
		/// The last error code that Trapeze set before this exception was created.
		/// </summary>
		public int ErrorCode { get; }

		public TrapezeException(string message)
			: this(message, null)
		{
		}

		public TrapezeException(string message, Exception innerException)
			: base(message, innerException)
		{
			ErrorCode = LastTrapezeErrorCode;
		}

		/// <summary>
		/// The error code set by the most recent Trapeze or Win32 call on this thread.
		/// </summary>
		public static int LastTrapezeErrorCode
		{
			get { return Marshal.GetLastWin32Error(); }
			set { SetLastError(value); }
		}

		/// <summary>
		/// Describes the error code set by the most recent Trapeze or Win32 call on this thread.
		/// </summary>
		public static string GetLastTrapezeErrorMessage()
		{
			int errorCode = LastTrapezeErrorCode;
			return $"Error {errorCode} (0x{errorCode:X8})";
		}
	}
}
