using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System;
using System.ComponentModel;
using System.Security;
using Microsoft.Win32;
using System.Windows.Forms;

using MIVITIX_Logging;

namespace SelvaRen
{

	/// <summary>
	/// Encapsulates scan settings for use when scanning pages.
	/// Scanner profiles are stored as INI files in one folder.
	/// You can have multiple scanner profiles, each in its own INI file.
	/// </summary>
	public class ScannerProfile : IDisposable
	{

		#region C++ Interop

		/// <summary>
		/// Win32 registry key constants. They map to constants defined in the Win32 headers.
		/// </summary>
		private enum RegistryKeys : uint
		{
			/// <summary>
			/// These values are the predefined HKEY handles HKEY_CURRENT_USER and
			/// HKEY_LOCAL_MACHINE. They are passed as pointer-sized values to the native function.
			/// </summary>
			CurrentUser = 0x80000001,
			LocalMachine = 0x80000002,
			UseIniFile = 0x80001000
		}

		/// <summary>
		/// Saves or restores a scanner configuration to or from the registry or an INI file.
		/// </summary>
		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool SaveRestoreTrapezeScan(bool save, UIntPtr hRootKey, string subKeyPath, ref ScannerConfig scannerConfig);

		/// <summary>
		/// Frees any memory allocated in a scanner configuration by a restore.
		/// </summary>
		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool DestroyTrapezeScanInfo(ref ScannerConfig scannerConfig);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern int GetPrivateProfileString(string sectionName, string key, string defaultValue, [Out] char[] buffer, int bufferSize, string filePath);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern int WritePrivateProfileString(string sectionName, string key, string value, string filePath);

		#endregion // C++ Interop.

		#region Properties

		/// <summary>
		/// Gets or sets the name of this profile.
		/// </summary>
		/// <remarks>See the class overview for more information.</remarks>
		public string Name
		{
			get { return this.name; }
			set { this.SetNameAndSave(value, 1); }
		}

		/// <summary>
		/// The unique code of this profile, used for saving in file-settings.
		/// The code is the full path of the profile's INI file.
		/// </summary>
		public string Code
		{
			get { return this.filePath; }
		}

		/// <summary>
		/// Gets the broad type of scanning driver this profile is using.
		/// </summary>
		/// <remarks>See the class overview for more information.</remarks>
		public ScannerDriverTypes ScannerDriverType
		{
			get
			{
				// Check the scanner type.
				switch (this.scannerConfig.scannerType)
				{
					// Two native scanner type values map to ISIS and two to TWAIN. Any value not
					// listed here is reported as Unknown rather than rejected.
					case 0:
					case 1:
						// Scanner driver is ISIS.
						return ScannerDriverTypes.Isis;
					case 2:
					case 5:
						// Scanner driver is TWAIN.
						return ScannerDriverTypes.Twain;
					case 3:
						// Scanner driver is WIA.
						return ScannerDriverTypes.Wia;
					case 4:
						// Scanner driver is MFD-link.
						return ScannerDriverTypes.MfdLink;
					default:
						return ScannerDriverTypes.Unknown;
				}
			}
		}

		/// <summary>
		/// Actively allow the user see a "Cancel" button in the "Scanning..." dialog during scanning.
		/// By default, cancel is enabled.
		/// </summary>
		public bool EnableCancel
		{
			// Several properties are stored as inverted "No..." flags, so with all-zero default
			// flags these report true.
			get { return !this.GetFlag(ScanPagesFlags.NoCancel); }
			set { SetFlagAndSave(!value, ScanPagesFlags.NoCancel, 1); }
		}

		/// <summary>
		/// Actively allow the user see a "Continue scanning?" dialog after each page.
		/// By default "Continue Scanning?" dialog is enabled.
		/// </summary>
		public bool ShowContinueScanDialog
		{
			get { return !this.GetFlag(ScanPagesFlags.NoContinueDialog); }
			set { SetFlagAndSave(!value, ScanPagesFlags.NoContinueDialog, 1); }
		}

		/// <summary>
		/// Actively allow the user hide the "Scanning..." and "Continue scanning?" dialog
		/// when scanning with ISIS. By default this is disabled and users see the dialogs.
		/// </summary>
		public bool HideScanProgressWithISIS
		{
			get { return this.GetFlag(ScanPagesFlags.NoProgressDialogForMS61); }
			set { SetFlagAndSave(value, ScanPagesFlags.NoProgressDialogForMS61, 1); }
		}

		/// <summary>
		/// Actively allow the user to be asked before the first page is scanned.
		/// By default this is enabled.
		/// </summary>
		public bool AskBeforeScanningFirstPage
		{
			get { return !this.GetFlag(ScanPagesFlags.NoFirstPageQuery); }
			set { SetFlagAndSave(!value, ScanPagesFlags.NoFirstPageQuery, 1); }
		}

		/// <summary>
		/// Actively allow/disallow duplex scanning.
		/// By default, duplex scanning is enabled.
		/// </summary>
		public bool EnableDuplexScanning
		{
			get { return !this.GetFlag(ScanPagesFlags.NoDuplex); }
			set { SetFlagAndSave(!value, ScanPagesFlags.NoDuplex, 1); }
		}

		/// <summary>
		/// Actively allow the use of function sheets.
		/// By default, function sheets are enabled.
		/// </summary>
		public bool EnableFunctionSheets
		{
			get { return !this.GetFlag(ScanPagesFlags.NoFunctionSheets); }
			set { SetFlagAndSave(!value, ScanPagesFlags.NoFunctionSheets, 1); }
		}

		/// <summary>
		/// Actively ensures that some sort of job-separation logic is used.
		/// </summary>
		public bool ForceJobSeparation
		{
			get { return this.GetFlag(ScanPagesFlags.ForceJobSeparation); }
			set { SetFlagAndSave(value, ScanPagesFlags.ForceJobSeparation, 1); }
		}

		/// <summary>
		/// Allows or disallows the processing of barcodes on job separator sheets.
		/// By default, barcodes are processed.
		/// </summary>
		public bool EnableJobSeparationBarcodes
		{
			get { return !this.GetFlag(ScanPagesFlags.NoBarcodes); }
			set { SetFlagAndSave(!value, ScanPagesFlags.NoBarcodes, 1); }
		}

		/// <summary>
		/// Determines whether job separation defaults to software job separation.
		/// By default this is disabled.
		/// </summary>
		public bool JobSeparationDefaultsToSoftware
		{
			get { return this.GetFlag(ScanPagesFlags.JobSeparationDefaultsToSoftware); }
			set { SetFlagAndSave(value, ScanPagesFlags.JobSeparationDefaultsToSoftware, 1); }
		}

		#endregion // Properties.

		#region Miscellaneous Constructors & Destructors

		/// <summary>
		/// This method provides migration from 3.1.x clients which store their scanner profiles in
		/// HKEY_CURRENT_USER registry settings. The profile-registry is converted into a new INI file
		/// in the default profile folder. Profiles are given sequenced filenames starting from "Profile 1".
		/// </summary>
		/// <param name="trapeze"> Scanning library used by the profile. </param>
		/// <param name="regPath"> Registry sub-key containing the scanner profile. </param>
		/// <param name="profileNum">
		/// Sequence number for deducing filename of migrated profile.
		/// If you have multiple profiles, pass in monotonically increasing numbers so that
		/// filenames in the default profile folder don't conflict.
		/// The result file will be "{ScannerProfileFolderPath}/Profile {profileNum}.ini".
		/// </param>
		/// <returns> An initialised scanner profile for the current user. </returns>
		public static ScannerProfile OpenRegOrFile(Trapeze trapeze, string regPath, int profileNum)
		{
			int libCallDepth = 1;

			// Deduce target filename for migrated registry settings as an INI file.
			string filePath = ScannerProfile.MakeFilePath(ScannerProfile.GetDefaultFolderPath(), profileNum);

			// Is there a profile to migrate? (This operation will log a warning if the profile cannot be opened.)
			if (RegPathExists(regPath, libCallDepth))
			{
				// Migrate the profile from the user's registry into a file.
				ScannerProfile profile = new ScannerProfile(regPath, filePath, trapeze, libCallDepth);
				// Delete the original profile from HKEY_CURRENT_USER.
				DeleteRegPath(regPath, libCallDepth); // (Log errors and continue.)
				return profile;

			}

			// Default to a profile file in the default profile folder.
			return new ScannerProfile(trapeze, filePath, libCallDepth);
		}

		/// <summary>
		/// Creates a new profile with the given name in the nominated folder.
		/// </summary>
		/// <param name="trapeze"> Scanning library used by the profile. </param>
		/// <param name="name"> Name of new profile. </param>
		/// <param name="folderPath"> Path to a folder in which the new INI file will be created. </param>
		/// <returns> A scanner profile initialised with default settings. </returns>
		public static ScannerProfile CreateNew(Trapeze trapeze, string name, string folderPath)
		{
			int libCallDepth = 1;
			return new ScannerProfile(trapeze, name, folderPath, libCallDepth);
		}

		/// <summary>
		/// Creates a new profile with the given name in the default profile folder.
		/// </summary>
		/// <param name="trapeze"> Scanning library used by the profile. </param>
		/// <param name="name"> Name of new profile. </param>
		/// <returns> A scanner profile initialised with default settings. </returns>
		public static ScannerProfile CreateNew(Trapeze trapeze, string name)
		{
			return ScannerProfile.CreateNew(trapeze, name, ScannerProfile.GetDefaultFolderPath());
		}

		/// <summary>
		/// Opens an existing scanner profile from INI file.
		/// </summary>
		/// <param name="trapeze"> Scanning library used by the profile. </param>
		/// <param name="code"> Unique code representing a scanner profile. </param>
		/// <returns> The existing scanner profile. </returns>
		public static ScannerProfile OpenExisting(Trapeze trapeze, string code)
		{
			int libCallDepth = 1;
			return new ScannerProfile(trapeze, code, libCallDepth);
		}

		public static IEnumerable<ScannerProfile> GetAll(Trapeze trapeze, string folderPath)
		{
			int libCallDepth = 1;

			List<ScannerProfile> profileList = new List<ScannerProfile>();
			foreach (string filePath in Directory.GetFiles(folderPath, "*.ini", SearchOption.TopDirectoryOnly))
			{
				// Only INI files named "Profile {n}.ini" are valid.
				if (ScannerProfile.profileFileRegex.IsMatch(filePath))
				{
					// It's a valid profile.
					string fullPath = Path.Combine(folderPath, filePath);
					ScannerProfile profile = new ScannerProfile(trapeze, fullPath, libCallDepth);
					profileList.Add(profile);
				}
			}
			return profileList;
		}

		public static IEnumerable<ScannerProfile> GetAll(Trapeze trapeze)
		{
			return ScannerProfile.GetAll(trapeze, ScannerProfile.GetDefaultFolderPath());
		}

		/// <summary>
		/// Disposes a profile and deletes its INI file from disk.
		/// If the file cannot be deleted then false is returned.
		/// </summary>
		/// <param name="profile"> The profile to delete. </param>
		public static bool Delete(ScannerProfile profile)
		{
			// The code is read before Dispose, because the path is still needed to delete the file
			// afterwards.
			string code = profile.Code;
			profile.Dispose();
			// The file is deleted after disposal, so a false return leaves the profile disposed
			// and its file still on disk.
			return ScannerProfile.DeleteFile(code);
		}

		/// <summary>
		/// Normal disposal - see http://msdn.microsoft.com/en-us/library/fs2xkftw.aspx for more info.
		/// </summary>
		public void Dispose()
		{
			int libCallDepth = 1;
			this.Dispose(true, libCallDepth);
			// Once Dispose has run, the finalizer is suppressed, so cleanup is not repeated on
			// collection.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finalizer to clean-up automatically when collected by GC.
		/// </summary>
		~ScannerProfile()
		{
			// Depth 0 is used because a finalizer has no calling library frame to log against.
			int libCallDepth = 0;
			this.Dispose(false, libCallDepth);
		}

		#endregion // Miscellaneous Constructors & Destructors.

		#region Miscellaneous Functions

		/// <summary>
		/// Allows the user to edit all the profile settings.
		/// </summary>
		/// <param name="parent"> The parent window for the nominated profile. </param>
		/// <returns> True if the user changed the profile; false if the user cancelled the edit. </returns>
		public bool Edit(IWin32Window parent)
		{
			// Log calling function.
			int libCallDepth = 1;
			Log.Verbose(string.Format("Trapeze: Editing scanner profile \"{0}\"", this), libCallDepth);

			// Request user click "OK", otherwise return false.
			if (!Scanning.EditConfig(this, parent, libCallDepth))
			{
				// User cancelled.
				Log.Verbose("Trapeze: User cancelled scanner profile edit", libCallDepth);
				return false;
			}

			// Save profile settings now.
			this.Save(libCallDepth);

			Log.Verbose("Trapeze: Edited scanner profile successfully", libCallDepth);

			return true;
		}

		#endregion // Miscellaneous Functions.

		#region Events

		public event PageScannedHandler PageScannedEvent;

		public event JobSeparatorScannedHandler JobSeparatorScannedEvent;

		#endregion // Events.

		#region Logging Functions

		/// <summary>
		/// Dynamically enables TWAIN data-source logging to a nominated file.
		/// Use it when onsite.
		/// </summary>
		public void StartTwainLogging(string logFilePath)
		{
			this.scannerConfig.twainLoggingEnabled = true;
			this.scannerConfig.twainLogFilePath = logFilePath;
		}

		/// <summary>
		/// Dynamically disables TWAIN data-source logging.
		/// Use it when onsite.
		/// </summary>
		public void StopTwainLogging()
		{
			scannerConfig.twainLoggingEnabled = false;
		}

		#endregion // Logging Functions.

		#region Overriden Methods

		public override string ToString()
		{
			return string.Format("{0} ({1})", this.name, this.filePath);
		}

		#endregion // Overriden Methods

		#region Scanning Methods

		internal ScanPagesFlags Flags
		{
			get { return this.profileFlags; }
		}

		public int ScanPages(IWin32Window parent, bool showScanDialog, string pagesFilePath)
		{
			int libCallDepth = 1;

			int termCode = this.ScanPages(parent, showScanDialog, pagesFilePath, libCallDepth);

			// Save profile to file (e.g. so next run can pick up job number).
			Save(libCallDepth);

			return termCode;
		}

		public int ScanPages(IWin32Window parent, bool showScanDialog)
		{
			int libCallDepth = 1;

			int termCode = this.ScanWithPageCallback(parent, showScanDialog, libCallDepth);

			// Save profile to file (e.g. so next run can pick up job number).
			Save(libCallDepth);

			return termCode;
		}

		#endregion // Scanning Methods.

		#region Private Constructors & Destructors

		/// <summary>
		/// Constructs a scanner profile by migrating settings from registry to an INI file.
		/// </summary>
		/// <param name="regPath"> Registry sub-key containing the scanner profile. </param>
		/// <param name="filePath"> INI file in which to store file-settings for this scanner profile. </param>
		/// <param name="trapeze"> Scanning library used by the profile. </param>
		private ScannerProfile(string regPath, string filePath, Trapeze trapeze, int libCallDepth)
		{
			// Log calling function.
			libCallDepth++;
			Log.Verbose(string.Format("Trapeze: Upgrading scanner profile from HKCU\\{0}", regPath), libCallDepth);

			this.trapeze = trapeze;

			// Initialise an empty scanner configuration and assign owner-defined portions...
			this.scannerConfig = ScannerProfile.MakeScannerConfig("Job &j", "Page &p", libCallDepth);

			// Restore remaining scanner configuration portions from the registry into scanner settings.
			this.Restore(RegistryKeys.CurrentUser, regPath, libCallDepth);

			// Assign path to INI file so that we save to an INI file instead of user registry.
			this.filePath = filePath;

			// Save profile to new INI file.
			this.Save(libCallDepth);

			Log.Verbose(string.Format("Trapeze: Upgraded scanner profile to {0} successfully", filePath), libCallDepth);
		}

		/// <summary>
		/// Constructs a scanner profile from settings in an INI file.
		/// </summary>
		/// <param name="trapeze"> Scanning library used by the profile. </param>
		/// <param name="filePath"> INI file containing file-settings for a scanner profile. </param>
		private ScannerProfile(Trapeze trapeze, string filePath, int libCallDepth)
		{
			// Log calling function.
			libCallDepth++;
			Log.Verbose(string.Format("Trapeze: Reading scanner profile from {0}", filePath), libCallDepth);

			this.trapeze = trapeze;

			// Fully-qualified filename assists with error-reporting.
			this.filePath = Path.GetFullPath(filePath);

			// Initialise an empty scanner configuration and assign owner-defined portions...
			this.scannerConfig = ScannerProfile.MakeScannerConfig("Job &j", "Page &p", libCallDepth);

			// Restore remaining scanner configuration portions from INI file into scanner settings.
			this.Restore(libCallDepth);

			Log.Verbose(string.Format("Trapeze: Read scanner profile {0} successfully", this.name), libCallDepth);
		}

		/// <summary>
		/// Constructs a scanner profile with default settings.
		/// </summary>
		/// <param name="trapeze"> Scanning library used by the profile. </param>
		/// <param name="name"> Name of new scanner profile. </param>
		/// <param name="folderPath"> Path to folder containing scanner profiles. An INI file will be created in this folder. </param>
		private ScannerProfile(Trapeze trapeze, string name, string folderPath, int libCallDepth)
		{
			// Log calling function.
			libCallDepth++;
			Log.Verbose(string.Format("Trapeze: Creating scanner profile \"{0}\" at {1}", name, folderPath), libCallDepth);

			// Create the profile folder if it doesn't already exist.
			if (!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}

			// Generate a new file path and profile number for the INI file.
			int profileNum = GetNextProfileNum(folderPath);
			this.trapeze = trapeze;
			filePath = MakeFilePath(folderPath, profileNum);

			// Initialise an empty scanner configuration and assign owner-defined portions...
			this.scannerConfig = ScannerProfile.MakeScannerConfig("Job &j", "Page &p", libCallDepth);

			// Initialise the scanner profile.
			this.profileFlags = defaultProfileFlags;
			this.name = name;

			// Save profile to new INI file.
			this.Save(libCallDepth);

			Log.Verbose(string.Format("Trapeze: Created scanner profile successfully as {0}", filePath), libCallDepth);
		}

		#endregion // Private Constructors & Destructors

		#region Private Methods

		/// <summary>
		/// Primitive dispose pattern implementation.
		/// </summary>
		/// <param name="disposing"> True when called from Dispose(), false when called from the finalizer. </param>
		private void Dispose(bool disposing, int libCallDepth)
		{
			libCallDepth++;

			// Clean-up only ever happens once.
			if (this.disposed)
			{
				return;
			}

			// Free the scanner configuration.
			this.FreeScannerConfig(ref this.scannerConfig, libCallDepth);

			// Release any scanning-library references to my scan-settings.
			Scanning.ReleaseScannerProfile(this, 1);

			this.disposed = true;
		}

		/// <summary>
		/// Gets the path to the default folder containing settings for new profile files.
		/// New folders get created if they don't already exist.
		/// </summary>
		private static string GetDefaultFolderPath()
		{
			string scannerProfileSubFolderName = "Scanner profiles";
			string companyName = "ExampleVendor";
			string executableFolderName = Path.GetFileName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

			// Get the folder in which new profiles will be created if not otherwise nominated.
			string scannerProfileFolder = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyName), executableFolderName), scannerProfileSubFolderName);
			 
			// Ensure the complete folder-path exists for reading or writing.
			Directory.CreateDirectory(scannerProfileFolder);

			return scannerProfileFolder;

		}

		/// <summary>
		/// Gets the full path to a new scanner profile file with the nominated number.
		/// </summary>
		/// <param name="folderPath"> Path to folder where profiles are stored. </param>
		/// <param name="profileNum"> Desired profile number. </param>
		/// <returns> The fully qualified path to the INI file for the requesed profile. </returns>
		private static string MakeFilePath(string folderPath, int profileNum)
		{
			string iniFilename = string.Format("Profile {0}.ini", profileNum);

			// The path is made absolute so that Code stays the same however folderPath was given.
			return Path.GetFullPath(Path.Combine(folderPath, iniFilename));
		}

		/// <summary>
		/// Determines the next profile number from files in a folder.
		/// If a new folder is nominated, then 1 is returned.
		/// </summary>
		/// <param name="folderPath"> Path to folder storing scanner profiles. </param>
		/// <returns> The profile number to use for creating a new profile. Lowest number is 1. </returns>
		private static int GetNextProfileNum(string folderPath)
		{
			// If we have no profiles at all, start count at 1.
			if (!Directory.Exists(folderPath))
			{
				return 1;
			}

			int maxProfileNum = 0;
			foreach (string filePath in Directory.GetFiles(folderPath, "*.ini", SearchOption.TopDirectoryOnly))
			{
				if (profileFileRegex.IsMatch(filePath))
				{
					// It's a valid profile.
					int profileNum = int.Parse(profileFileRegex.Match(filePath).Groups[1].Value);
					// Is it the highest we've seen?
					if (profileNum > maxProfileNum)
					{
						maxProfileNum = profileNum;
					}
				}
			}

			// The next number is one above the highest found, with gaps kept. For example, files
			// 1, 2 and 5 give 6, and an empty folder gives 1.
			return maxProfileNum + 1;
		}

		/// <summary>
		/// Constructs a scanner configuration initialised to default values.
		/// </summary>
		/// <returns> The scanner configuration. Caller is responsible for <see cref="FreeScannerConfig" />. </returns>
		private static ScannerConfig MakeScannerConfig(string jobFolderName, string jobBookmarkName, int libCallDepth)
		{
			libCallDepth++;

			ScannerConfig scannerConfig = new ScannerConfig(jobFolderName, jobBookmarkName);

			Log.Verbose("Trapeze: Initialising scanner configuration to default values", libCallDepth);
			// A restore with a zero root key and a null path fills the configuration with library
			// defaults. Any failure throws, so a profile is never built on a half-initialised
			// configuration.
			if (!ScannerProfile.SaveRestoreTrapezeScan(false, UIntPtr.Zero, null, ref scannerConfig))
			{
				throw new TrapezeException("Failed to initialize scanner configuration");
			}
			Log.Verbose("Trapeze: Initialised scanner configuration successfully", libCallDepth);

			return scannerConfig;
		}

		/// <summary>
		/// Frees any references in a scanner settings object.
		/// </summary>
		/// <remarks> This method uses DestroyTrapezeScanInfo to do its job. </remarks>
		private void FreeScannerConfig(ref ScannerConfig scannerConfig, int libCallDepth)
		{
			libCallDepth++;

			Log.Verbose(string.Format("Trapeze: Freeing scanner configuration {0}", scannerConfig), libCallDepth);

			// If the native free fails, the failure is logged and disposal still goes on. Whether
			// any native memory leaked cannot be known here.
			if (!ScannerProfile.DestroyTrapezeScanInfo(ref scannerConfig))
			{
				Log.Warning(string.Format("Trapeze: Failed to free scanner configuration. {0}", TrapezeException.GetLastTrapezeErrorMessage()), libCallDepth);
				// Free what we can - cannot tell what memory may have leaked.
				return;
			}

			Log.Verbose("Trapeze: Freed scanner configuration successfully", libCallDepth);
		}

		/// <summary>
		/// Sets the unique name of this profile and saves the profile.
		/// </summary>
		/// <param name="name"> Name to give this scanner profile. </param>
		private void SetNameAndSave(string name, int libCallDepth)
		{
			libCallDepth++;

			// Don't bother updating file if the name is unchanged.
			if (this.name == name)
			{
				return;
			}

			// Set new name.
			this.name = name;

			// Save profile-change to file.
			this.Save(libCallDepth);
		}

		/// <summary>
		/// Gets a value indicating if the given flag is set.
		/// </summary>
		private bool GetFlag(ScanPagesFlags flag)
		{
			return ((this.profileFlags & flag) == flag);
		}

		/// <summary>
		/// Sets the given flag if the new value is true, otherwise it clears the flag.
		/// </summary>
		private void SetFlagAndSave(bool value, ScanPagesFlags flag, int libCallDepth)
		{
			libCallDepth++;

			// The file is saved only when the flag actually changed. Setting a property to its
			// current value writes nothing.
			bool flagChanged = (value ? this.SetFlag(flag) : this.ClearFlag(flag));

			if (flagChanged)
			{
				// Update the profile file.
				this.Save(libCallDepth);
			}
		}

		/// <summary>
		/// Sets the given flag.
		/// </summary>
		private bool SetFlag(ScanPagesFlags flag)
		{
			// A flag counts as set only when all of its bits are set, the same test used by
			// GetFlag.
			if ((this.profileFlags & flag) == flag)
			{
				// Flag already set.
				return false;
			}

			this.profileFlags |= flag;
			return true;
		}

		/// <summary>
		/// Clears the given flag.
		/// </summary>
		private bool ClearFlag(ScanPagesFlags flag)
		{
			// A flag counts as clear only when none of its bits are set. A partly set multi-bit
			// flag is cleared by the mask below.
			if ((this.profileFlags & flag) == 0)
			{
				// Flag already cleared.
				return false;
			}

			this.profileFlags &= ~flag;
			return true;
		}

		/// <returns> The termination code of the scan. </returns>
		private int ScanPages(IWin32Window parent, bool showScanDialog, string pagesFilePath, int libCallDepth)
		{
			libCallDepth++;

			return Scanning.ScanPages(this, parent, showScanDialog, pagesFilePath, libCallDepth);
		}

		/// <remarks>
		/// Resolution adjustment is not supported here because no page TIFF is saved by callback scanning.
		/// </remarks>
		private int ScanWithPageCallback(IWin32Window parent, bool showScanDialog, int libCallDepth)
		{
			libCallDepth++;

			IntPtr dialogParent = IntPtr.Zero;

			// Always use callback scanning here.
			this.SetFlag(ScanPagesFlags.UseCallbackScanning);

			// No TIFF image is saved by call-back scanning, so CanAdjustResolution must be turned-off
			// for the scan.
			bool canAdjustResolution = this.ClearFlag(ScanPagesFlags.CanAdjustResolution);

			try
			{
				// dialogParent is always IntPtr.Zero here, so the callback gets no parent handle
				// from this method.
				this.scannerConfig.SetCallback(this.PageScannedCallback, dialogParent);

				// A null pages file path goes with callback scanning, because each page comes
				// through PageScannedCallback instead.
				return Scanning.ScanPages(this, parent, showScanDialog, null, libCallDepth);
			}
			finally
			{
				// The callback flag and the delegate are cleared even when the scan throws, so a
				// later file-based scan does not call back into this profile.
				this.ClearFlag(ScanPagesFlags.UseCallbackScanning);
				this.scannerConfig.ClearCallback();
				if (canAdjustResolution)
					this.SetFlag(ScanPagesFlags.CanAdjustResolution);
			}
		}

		/// <summary>
		/// Handles each page scanned by callback scanning.
		/// </summary>
		/// <remarks>
		/// Page resolutions cannot be adjusted here,
		/// so this method logs a warning if ScannedPageFlags.AdjustResolutionOfPreviousPage is present.
		/// </remarks>
		private int PageScannedCallback(string filePath, ScannedPageFlags pageFlags, IntPtr lParam)
		{
			// Check whether a page resolution adjust has been requested.
			if (this.IsSet(pageFlags, ScannedPageFlags.AdjustResolutionOfPreviousPage))
			{
				// Ignore the request.
				Log.Warning("Trapeze: Callback function does not adjust resolution", 1);
			}
			
			// Is it a job separator?
			string barcodeText;
			if (this.IsJobSeparator(filePath, pageFlags, out barcodeText))
			{
				return this.FireJobSeparatorScannedEvent(filePath, lParam, barcodeText);
			}

			// It's an ordinary scanned page.
			return this.FirePageScannedEvent(filePath, lParam);
		}

		private bool IsJobSeparator(string filePath, ScannedPageFlags pageFlags, out string barcodeText)
		{
			// Check whether this is a job-separator sheet...
			if (this.IsSet(pageFlags, ScannedPageFlags.IsJobSeparator))
			{
				// Yes it's a job-separator.
				Log.Verbose("Trapeze: Job separator sheet scanned", 1);
				barcodeText = null;
				return true;
			}

			// Otherwise inspect the page image.
			return this.IsJobSeparator(filePath, out barcodeText);
		}

		private bool IsSet(ScannedPageFlags flags, ScannedPageFlags flag)
		{
			return ((flags & flag) == flag);
		}

		private bool IsJobSeparator(string filePath, out string barcodeText)
		{
			int libCallDepth = 1;

			// Inspect the page image without annotations.
			using (TiffDocument pageTiff = TiffDocument.OpenExisting(filePath, false))
			{
				// The DIB is taken without annotations, so annotations on the page do not affect
				// separator detection.
				using (WinHandle hDib = pageTiff.GetDibWithoutAnnotations(libCallDepth, false))
				{
					return this.IsJobSeparator(hDib, out barcodeText);
				}
			}
		}

		private bool IsJobSeparator(WinHandle hDib, out string barcodeText)
		{
			if (this.trapeze.IsJobSeparator(hDib))
			{
				// Yes it's a job separator sheet...
				Log.Verbose("Trapeze: Job separator sheet detected by callback function", 1);

				// Record the barcode text (if any).
				barcodeText = this.trapeze.GetJobSeparatorBarcodeText(hDib);

				return true;
			}

			// It's an ordinary scanned page.
			barcodeText = null;
			return false;
		}

		private int FireJobSeparatorScannedEvent(string filePath, IntPtr lParam, string barcodeText)
		{
			JobSeparatorScannedEventArgs eventArgs = new JobSeparatorScannedEventArgs(filePath, lParam, barcodeText);

			try
			{
				this.FireJobSeparatorScannedEvent(filePath, lParam, eventArgs);

				// Return the event's result code.
				return (int)eventArgs.ResultCode;
			}
			catch (Exception ex)
			{
				// Log the handler's failure and cancel scanning.
				Log.Error(ex, "Trapeze: Failed to handle \"Job separator scanned\" event");
				// A handler exception sets Cancel, and the returned result code comes from that
				// setting, so a failing subscriber stops the scan rather than letting it run on.
				eventArgs.Cancel = true;
				
				// Return the event's result code.
				return (int)eventArgs.ResultCode;
			}
			finally
			{
				// The file is deleted in finally, so it runs after success and after a handler
				// exception alike, whenever the handler asked for it.
				if (eventArgs.DeletePageFile)
				{
					// Does the page file still exist?
					if (File.Exists(filePath))
					{
						// Yes, delete it.
						if (!ScannerProfile.DeleteFile(filePath))
						{
							// Couldn't delete it.
							Log.Warning(string.Format("Trapeze: Failed to delete separator-sheet temp file \"{0}\"", filePath), 1);
						}
					}
				}
			}
		}

		private void FireJobSeparatorScannedEvent(string filePath, IntPtr lParam, JobSeparatorScannedEventArgs eventArgs)
		{
			// With no subscribers the event args keep their initial values, so the returned code
			// and DeletePageFile are whatever the args constructor sets.
			if (this.JobSeparatorScannedEvent == null)
			{
				// Without event subscribers, no-one sees the event.
				Log.Warning("Trapeze: Dropped job-separator scanned call-back: no event subscribers", 1);
				return;
			}

			this.JobSeparatorScannedEvent(this, eventArgs);
		}

		private int FirePageScannedEvent(string filePath, IntPtr lParam)
		{
			PageScannedEventArgs eventArgs = new PageScannedEventArgs(filePath, lParam);

			try
			{
				this.FirePageScannedEvent(filePath, lParam, eventArgs);

				// Return the event's result code.
				return (int)eventArgs.ResultCode;
			}
			catch (Exception ex)
			{
				// Log the handler's failure and cancel scanning.
				Log.Error(ex, "Trapeze: Failed to handle \"Page scanned\" event");
				// As for separators, a throwing page handler cancels the scan through the result
				// code.
				eventArgs.Cancel = true;

				// Return the event's result code.
				return (int)eventArgs.ResultCode;
			}
			finally
			{
				if (eventArgs.DeletePageFile)
				{
					// Does the page file still exist?
					if (File.Exists(filePath))
					{
						// Yes, delete it.
						if (!ScannerProfile.DeleteFile(filePath))
						{
							// Couldn't delete it.
							Log.Warning(string.Format("Trapeze: Failed to delete scanned-page temp file \"{0}\"", filePath), 1);
						}
					}
				}
			}
		}

		private void FirePageScannedEvent(string filePath, IntPtr lParam, PageScannedEventArgs eventArgs)
		{
			if (this.PageScannedEvent == null)
			{
				// Without event subscribers, no-one sees the event.
				Log.Warning("Trapeze: Dropped page scanned call-back: no event subscribers", 1);
				return;
			}

			this.PageScannedEvent(this, eventArgs);
		}

		private void Save(int libCallDepth)
		{
			libCallDepth++;

			// Don't write out a scanner profile if it's been disposed.
			if (this.disposed)
			{
				throw new InvalidOperationException("Failed to save a disposed scanner profile");
			}

			// The native configuration is written first, then the name and flags keys in the same
			// section of the same file. If the native write throws, the name and flags in the file
			// keep their previous values.
			this.SaveScannerConfig(RegistryKeys.UseIniFile, this.filePath, ref this.scannerConfig, libCallDepth);
			this.WriteIni(this.filePath, profileDisplayNameKey, this.name, libCallDepth);
			this.WriteIni(this.filePath, profileFlagsKey, this.profileFlags, libCallDepth);
		}

		private void Restore(int libCallDepth)
		{
			libCallDepth++;

			this.Restore(RegistryKeys.UseIniFile, this.filePath, libCallDepth);
		}

		private void Restore(RegistryKeys registryKey, string path, int libCallDepth)
		{
			libCallDepth++;

			// Don't read a scanner profile if it's been disposed.
			if (this.disposed)
			{
				throw new InvalidOperationException("Failed to restore a disposed scanner profile");
			}

			// This restores into a configuration already filled by MakeScannerConfig. The native
			// call overwrites it in place through the ref.
			this.RestoreScannerConfig(registryKey, path, ref this.scannerConfig, libCallDepth);
			// The name and flags are always read from this.filePath, whatever registryKey and path
			// were given. During registry migration, filePath is still null at this point, so both
			// fall back to their defaults.
			this.name = this.ReadIni(this.filePath, profileDisplayNameKey, defaultName, libCallDepth);
			this.profileFlags = this.ReadIni(this.filePath, profileFlagsKey, defaultProfileFlags, libCallDepth);
		}

		private void SaveScannerConfig(RegistryKeys registryKey, string subKeyPath, ref ScannerConfig scannerConfig, int libCallDepth)
		{
			libCallDepth++;

			Log.Verbose("Trapeze: Saving scanner configuration", libCallDepth);
			// The enum value is widened to a pointer-sized unsigned value, because the native
			// function takes the root key as a handle. UseIniFile tells it that subKeyPath is a
			// file path, not a registry sub-key.
			if (!ScannerProfile.SaveRestoreTrapezeScan(true, (UIntPtr)(uint)registryKey, subKeyPath, ref scannerConfig))
			{
				throw new TrapezeException("Failed to save scanner configuration");
			}
			Log.Verbose("Trapeze: Saved scanner configuration successfully", libCallDepth);
		}

		private void RestoreScannerConfig(RegistryKeys registryKey, string subKeyPath, ref ScannerConfig scannerConfig, int libCallDepth)
		{
			libCallDepth++;

			Log.Verbose("Trapeze: Restoring scanner configuration", libCallDepth);
			if (!ScannerProfile.SaveRestoreTrapezeScan(false, (UIntPtr)(uint)registryKey, subKeyPath, ref scannerConfig))
			{
				throw new TrapezeException("Failed to restore scanner configuration");
			}
			Log.Verbose("Trapeze: Restored scanner configuration successfully", libCallDepth);
		}

		private string ReadIni(string filePath, string key, string defaultValue, int libCallDepth)
		{
			libCallDepth++;

			if (key == null)
			{
				throw new ArgumentNullException("key", "Failed to read INI value; please provide value key.");
			}

			if (defaultValue == null)
			{
				Log.Warning("Trapeze: The default value for reading INI is null; this has the same effect as an empty string.", libCallDepth);
			}
			if (defaultValue != null && defaultValue.TrimEnd() != defaultValue)
			{
				Log.Warning("Trapeze: The default value for reading INI has trailing whitespace; trailing blanks are discarded.", libCallDepth);
			}

			// Start with enough room for the string + NUL.
			int nullCharLength = 1;
			// The starting buffer holds 261 characters plus one NUL. Longer values are handled by
			// the doubling loop below rather than by this size.
			int bufferLength = 261 + nullCharLength;
			char[] buffer = new char[bufferLength];

			// Get the string from the INI file.
			int textLength = ScannerProfile.GetPrivateProfileString(ScannerProfile.profileSectionName, key, defaultValue, buffer, bufferLength, filePath);
			// The last Win32 error is read straight after each P/Invoke because any later platform
			// call can overwrite it. It stays the error from the final read, which is the one
			// checked below.
			int error = Marshal.GetLastWin32Error();
			// GetPrivateProfileString returns bufferSize - 1 when the value was truncated, so a
			// result equal to the usable length means the value may be longer. The buffer then
			// doubles and the read repeats, for example 262, then 524, then 1048 characters, until
			// the returned length is shorter than the buffer.
			while (textLength == bufferLength - nullCharLength) // When the buffer is full, a terminating NUL is omitted.
			{
				// Double the buffer and try reading this option again.
				bufferLength *= 2;
				buffer = new char[bufferLength];
				textLength = ScannerProfile.GetPrivateProfileString(ScannerProfile.profileSectionName, key, defaultValue, buffer, bufferLength, filePath);
				error = Marshal.GetLastWin32Error();
			}
			// A missing INI file gives error 2 and returns the default as passed in. That can be
			// null. A missing key in an existing file instead returns the default trimmed of
			// trailing blanks, which the warnings above cover.
			if (error == ErrorCodes.FileNotFound)
			{
				// Use a default.
				return defaultValue;
			}
			// Only textLength characters are copied, so the buffer contents past the terminator
			// never reach the result.
			return new string(buffer, 0, textLength);
		}

		private ScanPagesFlags ReadIni(string filePath, string key, ScanPagesFlags defaultValue, int libCallDepth)
		{
			libCallDepth++;

			try
			{
				string defaultValueText = ((int)defaultValue).ToString();
				// The flags are stored as decimal integer text. Anything int.Parse rejects, such
				// as empty or non-numeric text or a value out of int range, falls back to the
				// default flags instead of failing the load.
				return (ScanPagesFlags)int.Parse(this.ReadIni(filePath, key, defaultValueText, libCallDepth));
			}
			catch (Exception)
			{
				// Use the default for unreadable values.
				return defaultValue;
			}
		}

		private void WriteIni(string filePath, string key, string value, int libCallDepth)
		{
			libCallDepth++;

			if (key == null)
			{
				throw new ArgumentNullException("key", "Failed to write INI value; please provide value key.");
			}

			if (ScannerProfile.WritePrivateProfileString(ScannerProfile.profileSectionName, key, value, filePath) == 0)
			{
				// Failed to write.
				int errorCode = Marshal.GetLastWin32Error();
				Win32Exception ex = new Win32Exception(errorCode);
				string errorMsg = string.Format("Failed to write \"[{0}]{1}={2}\" in \"{3}\"{4}{4}{5}", profileSectionName, key, value, filePath, Environment.NewLine, ex.Message);
				Log.Error(errorMsg, libCallDepth);
				throw new Win32Exception(errorCode, errorMsg);
			}
		}

		private void WriteIni(string filePath, string key, ScanPagesFlags flags, int libCallDepth)
		{
			libCallDepth++;

			// The flags are written as their integer value so that the int.Parse in ReadIni can
			// read them back.
			string valueText = ((int)flags).ToString();

			this.WriteIni(filePath, key, valueText, libCallDepth);
		}

		/// <summary>
		/// Determines whether a given registry path exists for the current user.
		/// </summary>
		private static bool RegPathExists(string regPath, int libCallDepth)
		{
			libCallDepth++;

			try
			{
				// OpenSubKey opens the key read-only, only to test that it exists. The handle is
				// closed at once.
				RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath);
				if (key == null)
				{
					return false;
				}
				key.Close();
				return true;
			}
			catch (SecurityException)
			{
				// We don't have (or are denied) permission.
				Log.Warning(string.Format("Trapeze: User does not have permissions to open {0}", regPath), libCallDepth);
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				// Not authorized to perform this operation.
				Log.Warning(string.Format("Trapeze: User does not have necessary rights to open {0}", regPath), libCallDepth);
				return false;
			}
		}

		/// <summary>
		/// Deletes the given registry sub-key for the current user.
		/// If the registry key has sub-keys, then none are deleted.
		/// </summary>
		private static void DeleteRegPath(string regPath, int libCallDepth)
		{
			libCallDepth++;

			try
			{
				// Only delete the path if it has no child sub-keys.
				bool deleteIfHasSubKeys = false;

				// With deleteIfHasSubKeys set to false, a key with child keys throws
				// InvalidOperationException. That case is logged and the key is left in place.
				Registry.CurrentUser.DeleteSubKey(regPath, deleteIfHasSubKeys);
			}
			catch (InvalidOperationException)
			{
				// Registry key has child sub-keys.
				Log.Warning(string.Format("Trapeze: Cannot delete {0}, it has child sub-keys", regPath), libCallDepth);
			}
			catch (SecurityException)
			{
				// We don't have (or are denied) permission.
				Log.Warning(string.Format("Trapeze: User does not have permissions to delete {0}", regPath), libCallDepth);
			}
			catch (UnauthorizedAccessException)
			{
				// Not authorized to perform this operation.
				Log.Warning(string.Format("Trapeze: User does not have necessary rights to delete {0}", regPath), libCallDepth);
			}
		}

		/// <summary>
		/// Tries to delete the file in question.
		/// </summary>
		private static bool DeleteFile(string filePath)
		{
			try
			{
				File.Delete(filePath);
				return true;
			}
			catch (IOException)
			{
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion // Private Methods.

		#region Private Fields and Constants

		/// <summary>
		/// The regex ignores case and is not anchored, so it matches anywhere in the full path.
		/// </summary>
		private static readonly Regex profileFileRegex = new Regex(@"Profile (\d+)\.ini", RegexOptions.IgnoreCase);

		/// <summary>
		/// This is a mutable struct passed to native code by ref. It must be freed once through
		/// FreeScannerConfig.
		/// </summary>
		internal ScannerConfig scannerConfig;
		private Trapeze trapeze;
		private string name;
		private ScanPagesFlags profileFlags;
		private string filePath;
		private bool disposed;

		/// <summary>
		/// Section and key names in the profile INI file.
		/// Do not change key names or existing profiles will not be read.
		/// </summary>
		private const string profileSectionName = "Scanner profile";
		private const string profileDisplayNameKey = "Name";
		private const string profileFlagsKey = "Flags";

		/// <summary>
		/// Default settings for new or unreadable profiles.
		/// </summary>
		private const ScanPagesFlags defaultProfileFlags = 0;
		/// <summary>
		/// This name is used whenever the Name key is missing, including right after registry
		/// migration.
		/// </summary>
		private const string defaultName = "Unnamed profile";

		#endregion // Private Fields and Constants
	}
}
