namespace SelvaRen
{
	using System;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using MIVITIX_Logging;

	/// <summary>
	/// Scans pages with the settings of a <see cref="ScannerProfile"/>.
	/// </summary>
	internal static class Scanning
	{
		private const int ErrorCancelled = ErrorCodes.CancelledByUser;

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool EditTrapezeScanConfig(IntPtr hParentWindow, ref ScannerConfig scannerConfig);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern int ScanTrapezePages(IntPtr hParentWindow, ref ScannerConfig scannerConfig, ScanPagesFlags flags, string pagesFilePath);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool ReleaseTrapezeScanConfig(ref ScannerConfig scannerConfig);

		/// <summary>
		/// Lets the user edit the scanner settings of a profile.
		/// </summary>
		/// <returns>True if the user accepted the changes, false if the user cancelled.</returns>
		internal static bool EditConfig(ScannerProfile profile, IWin32Window parent, int libCallDepth)
		{
			libCallDepth++;
			Log.Verbose($@"Trapeze: Editing scanner settings of {profile}", libCallDepth);
			if (!EditTrapezeScanConfig(parent?.Handle ?? IntPtr.Zero, ref profile.scannerConfig))
			{
				if (TrapezeException.LastTrapezeErrorCode == ErrorCancelled) { return false; }
				throw new TrapezeException($@"Failed to edit scanner settings of {profile}");
			}
			Log.Info($@"Trapeze: Edited scanner settings of {profile}", libCallDepth);
			return true;
		}

		/// <summary>
		/// Scans pages into <paramref name="pagesFilePath"/>, or, when it is null, hands each page to the
		/// profile's callback.
		/// </summary>
		/// <returns>The termination code of the scan.</returns>
		internal static int ScanPages(ScannerProfile profile, IWin32Window parent, bool showScanDialog, string pagesFilePath, int libCallDepth)
		{
			libCallDepth++;
			Log.Verbose($@"Trapeze: Scanning pages with {profile} into {pagesFilePath ?? "callback"}", libCallDepth);
			ScanPagesFlags flags = profile.Flags | (showScanDialog ? 0 : ScanPagesFlags.NoScanDialog);
			int termCode = ScanTrapezePages(parent?.Handle ?? IntPtr.Zero, ref profile.scannerConfig, flags, pagesFilePath);
			if (termCode == -1)
				{ throw new TrapezeException($@"Failed to scan pages with {profile}"); }
			Log.Info($@"Trapeze: Scanned pages with termination code {termCode}", libCallDepth);
			return termCode;
		}

		/// <summary>
		/// Releases what the scanning library holds of a profile's settings.
		/// </summary>
		internal static void ReleaseScannerProfile(ScannerProfile profile, int libCallDepth)
		{
			libCallDepth++;
			if (!ReleaseTrapezeScanConfig(ref profile.scannerConfig))
				{ Log.Warning($@"Trapeze: Failed to release {profile}. {TrapezeException.GetLastTrapezeErrorMessage()}", libCallDepth); }
		}
	}
}
