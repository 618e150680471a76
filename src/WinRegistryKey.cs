namespace SelvaRen
{
	using System;
	using System.Runtime.InteropServices;
	using Microsoft.Win32;

	/// <summary>
	/// Enclosure class for working with registry keys.
	/// </summary>
	public class WinRegistryKey : IDisposable
	{
		// Registry key access.
		const UInt32 KeyRead = 131097; // KEY_READ
		/// <summary>
		/// The values match the standard Win32 access masks. Only KeyAllAccess is requested below,
		/// so opening a key needs write rights even when it is only read.
		/// </summary>
		const UInt32 KeyWrite = 131078; // KEY_WRITE
		const UInt32 KeyAllAccess = 983103; // KEY_ALL_ACCESS

		// Registry key root handle
		const UInt32 HkeyCurrentUser = 0x80000001;
		/// <summary>
		/// Predefined root keys, written as unsigned values. They are cast to UIntPtr so they widen
		/// correctly on 64-bit.
		/// </summary>
		const UInt32 HkeyLocalMachine = 0x80000002;
		const UInt32 HkeyClassesRoot = 0x80000000;
		const UInt32 HkeyUsers = 0x80000003;


		/// <summary>
		/// Creates or opens a registry key, sets the access rights and optionally stores the class name.
		/// </summary>
		/// <param name="hkey">A handle to an open key, in this case always one of the root keys.</param>
		/// <param name="lpSubKey">The name of the key to be created or opened, relative to hkey.</param>
		/// <param name="reserved">This parameter is reserved and must be zero.</param>
		/// <param name="lpClass">This parameter may be ignored and can be NULL. If supplied, the class name is stored with the key.</param>
		/// <param name="dwOptions">Options flags for the new key, see the MSDN for more information.</param>
		/// <param name="samDesired">Access rights - combine the KEY_* values defined in the MSDN, in this case all access is requested.</param>
		/// <param name="securityAttributes">A pointer to a SECURITY_ATTRIBUTES structure that specifies the security attributes. 
		/// If lpSecurityAttributes is NULL, the handle cannot be inherited. This parameter has no meaning for Windows 98 and Windows Me.</param>
		/// <param name="phkResult">Storage for the new or opened handle.</param>
		/// <param name="lpdwDiposition">
		/// Optional storage which will receive the flag indicating the disposition of the call.  
		/// * REG_CREATED_NEW_KEY will be returned if the key did not exist and was created. 
		/// * REG_OPENED_EXISTING_KEY will be returned if the key already existed.
		/// </param>
		/// <returns>ERROR_SUCCESS if successful - see MSDN for list of return values.</returns>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto)]
		private static extern int RegCreateKeyEx(
			 UIntPtr hkey,
			 string lpSubKey,
			 int reserved,
			 string lpClass,
			 UInt32 dwOptions,
			 UInt32 samDesired,
			 IntPtr securityAttributes,
			 out UIntPtr phkResult,
			 out IntPtr lpdwDiposition
			);


		/// <summary>
		/// Closes a handle to a registry key. These can be the predefined handles.
		/// </summary>
		/// <param name="hkey">Handle to the registry key to close.</param>
		/// <returns>Returns ERROR_SUCCESS if successful, otherwise non-zero - GetLastError may be required.</returns>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto)]
		private static extern int RegCloseKey(UIntPtr hkey);

		/// <summary>
		/// Access to the registry key.
		/// </summary>
		public UIntPtr HKEY
		{
			// Zero after Dispose or before a successful open. Callers must not close this handle
			// themselves, because Dispose will close it.
			get{ return _hKey; }
		}

		/// <summary>
		/// Backing store for the registry key handle.
		/// </summary>
		private UIntPtr _hKey = UIntPtr.Zero;


		/// <summary>
		/// Constructor - builds a key object referring to HKEY_CURRENT_USER\keyPath or HKEY_LOCAL_MACHINE\keyPath.
		/// </summary>
		/// <param name="HKLM">If true, HKLM\keyPath is created or opened, otherwise HKCU\keyPath is created or opened.</param>
		/// <param name="keyPath">Path to the key to be created or opened, not including the root - use an empty string to specify the root.</param>
		public WinRegistryKey(bool HKLM, string keyPath)
		{
			// HKCU is the default, and HKLM is used only when HKLM is true. Writing under HKLM
			// usually needs administrative rights because all access is requested.
			UIntPtr rootKey = (UIntPtr)HkeyCurrentUser;
			if (HKLM)
				rootKey = (UIntPtr)HkeyLocalMachine;

			OpenRegistryKey(rootKey, keyPath);
		} // WinRegistryKey constructor.


		/// <summary>
		/// Constructor - builds a key object for the specified key.
		/// </summary>
		/// <param name="key">Managed registry key to be created or opened.</param>
		public WinRegistryKey(RegistryKey key)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			string fullPath = key.Name;
			// The full name of a key includes the root key name as a prefix, get the key name without the root.
			int firstSlash = fullPath.IndexOf('\\');
			// A name with no backslash is treated as a bare root, so keyPath stays empty and the
			// root itself is opened.
			string rootKeyName = fullPath;
			string keyPath = string.Empty;
			if (firstSlash >= 0)
			{
				rootKeyName = fullPath.Substring(0, firstSlash);
				keyPath = fullPath.Substring(firstSlash + 1);
			}

			UIntPtr rootKey = (UIntPtr)HkeyCurrentUser;
			if (rootKeyName == "HKEY_LOCAL_MACHINE")
				rootKey = (UIntPtr)HkeyLocalMachine;
			else if (rootKeyName == "HKEY_CLASSES_ROOT")
				rootKey = (UIntPtr)HkeyClassesRoot;
			else if (rootKeyName == "HKEY_USERS")
				rootKey = (UIntPtr)HkeyUsers;

			OpenRegistryKey(rootKey, keyPath);
		} // WinRegistryKey constructor.


		/// <summary>
		/// Creates or opens a registry key.
		/// </summary>
		/// <param name="rootKey">Root key handle.</param>
		/// <param name="keyPath">Path to the registry key being opened.</param>
		private void OpenRegistryKey(UIntPtr rootKey, string keyPath)
		{
			MIVITIX_Logging.Log.Verbose(string.Format("Windows: RegCreateKeyEx, keyPath = {0}", keyPath), 1);
			IntPtr disposition;
			// RegCreateKeyEx creates the key if it is missing, so merely opening a path can add
			// keys to the registry. The disposition value is not used.
			int retVal = RegCreateKeyEx(rootKey, keyPath, 0, null, 0, KeyAllAccess, IntPtr.Zero, out _hKey, out disposition);

			// Registry functions return the error code directly instead of setting the last error,
			// so retVal itself is the code that gets logged.
			if (retVal != ErrorCodes.NotAnError)
			{
				Windows.LogHResult(retVal, "Failed to create\\open registry key");
				throw new Exception("Failed to create\\open registry key");
			}
		} // OpenRegistryKey


		#region IDispose Members

		// Release system resources held - ie: the registry key being enclosed.
		public void Dispose()
		{
			// Close the key if it is open...
			if (_hKey != UIntPtr.Zero)
			{
				// RegCloseKey returns its error code directly.
				int result = RegCloseKey(_hKey);
				// Report failures but continue...
				if (result != ErrorCodes.NotAnError)
					Windows.LogHResult(result, String.Format("Failed to close hKey {0}", _hKey));

				// Cleared even if the close failed, so repeated Dispose calls never close the key
				// twice.
				_hKey = UIntPtr.Zero;
			}

			// The class has no finalizer, so this call only has an effect on subclasses that add
			// one.
			GC.SuppressFinalize(this);
		} // Dispose.

		#endregion
	} // WinRegistryKey class.
} // namespace.
