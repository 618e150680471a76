/*
 * Checks scanner profiles kept in files, their move out of the registry, and scanning into
 * handlers or into one file. Profiles are created in fresh folders through one shared Trapeze
 * instance. TRAPEZE_STUB_SCANNER points at a folder of images that are fed in as scanned sheets. A
 * sheet carrying a barcode reaches JobSeparatorScannedEvent instead of PageScannedEvent.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Microsoft.Win32;
	using Xunit;

	/// <summary>
	/// Job 21: scanner profiles and scanning, with the stand-in scanner feeding the images of a folder.
	/// </summary>
	public class ScannerTests
	{
		/// <summary>
		/// This one static instance is shared by every test in the class.
		/// </summary>
		private static readonly Trapeze Trapeze = new Trapeze(null, null, null, "Tests");

		private static string NewFolder()
		{
			string folder = TestFiles.NewPath("");
			Directory.CreateDirectory(folder);
			return folder;
		}

		[Fact]
		public void AProfileKeepsItsSettingsInItsFileUntilItIsDeleted()
		{
			string folder = NewFolder();
			string code;
			using (ScannerProfile profile = ScannerProfile.CreateNew(Trapeze, "Front desk", folder))
			{
				// No explicit save follows the change, yet the profile reopened by Code shows
				// EnableCancel as false.
				profile.EnableCancel = false;
				code = profile.Code;
			}
			using (ScannerProfile reopened = ScannerProfile.OpenExisting(Trapeze, code))
			{
				Assert.Equal("Front desk", reopened.Name);
				Assert.False(reopened.EnableCancel);
				Assert.True(reopened.Edit(null));
			}
			ScannerProfile second = ScannerProfile.CreateNew(Trapeze, "Back office", folder);
			Assert.Equal(new[] { "Back office", "Front desk" }, ScannerProfile.GetAll(Trapeze, folder).Select(p => p.Name).OrderBy(n => n));
			Assert.True(ScannerProfile.Delete(second));
			Assert.Single(ScannerProfile.GetAll(Trapeze, folder));
			// After Delete, setting a property of the deleted profile throws
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => second.Name = "Disposed");
		}

		[Fact]
		public void ARegistryProfileMovesIntoAFileWithItsSettings()
		{
			// A new GUID makes the key unique to this run under the current user's hive.
			string key = @"Software\TrapezePluginTests\Profile " + Guid.NewGuid().ToString("N");
			// The registry value 4 is read back as MfdLink.
			using (RegistryKey profileKey = Registry.CurrentUser.CreateSubKey(key)) { profileKey.SetValue("ScannerType", 4); }
			string code;
			using (ScannerProfile migrated = ScannerProfile.OpenRegOrFile(Trapeze, key, 9))
			{
				Assert.Equal(ScannerDriverTypes.MfdLink, migrated.ScannerDriverType);
				code = migrated.Code;
			}
			// After the move, the registry key no longer exists, and the profile opens from its
			// file by Code.
			Assert.Null(Registry.CurrentUser.OpenSubKey(key));
			ScannerProfile reopened = ScannerProfile.OpenExisting(Trapeze, code);
			Assert.Equal(ScannerDriverTypes.MfdLink, reopened.ScannerDriverType);
			Assert.True(ScannerProfile.Delete(reopened));
		}

		[Fact]
		public void ScannedPagesAndSeparatorSheetsReachTheirHandlers()
		{
			string sheets = NewFolder();
			// There are three sheets, and the second one carries the barcode AB12 under its words.
			File.Copy(TestFiles.Tiff((100, 80)), Path.Combine(sheets, "1.tif"));
			File.Copy(TestFiles.WordsAndBarcode("SEPARATOR", "AB12"), Path.Combine(sheets, "2.png"));
			File.Copy(TestFiles.Tiff((80, 100)), Path.Combine(sheets, "3.tif"));
			Environment.SetEnvironmentVariable("TRAPEZE_STUB_SCANNER", sheets);
			try
			{
				using (ScannerProfile profile = ScannerProfile.CreateNew(Trapeze, "Scanner", NewFolder()))
				{
					var pages = new List<string>();
					var separators = new List<string>();
					// The handler keeps the first page's file and asks for each later page's file
					// to be deleted, so pages[0] exists afterwards and pages[1] does not.
					profile.PageScannedEvent += (sender, e) => { pages.Add(e.FilePath); e.DeletePageFile = pages.Count > 1; };
					profile.JobSeparatorScannedEvent += (sender, e) => separators.Add(e.BarcodeText);

					// The scan returns 0, and the barcode sheet goes to the separator handler.
					// That leaves 2 pages for the page handler.
					Assert.Equal(0, profile.ScanPages(null, false));
					Assert.Equal(2, pages.Count);
					Assert.Equal(new[] { "AB12" }, separators);
					Assert.True(File.Exists(pages[0]));
					Assert.False(File.Exists(pages[1]));

					string pagesFile = TestFiles.NewPath(".tif");
					// When a pages file is given, all three sheets, the separator included, end up
					// in one three-page TIFF.
					Assert.Equal(0, profile.ScanPages(null, false, pagesFile));
					using (var host = new HostedPlugin())
					{
						host.Plugin.Open(pagesFile, true, 1);
						Assert.Equal(3, host.Plugin.PageCount);
					}
				}
				using (ScannerProfile profile = ScannerProfile.CreateNew(Trapeze, "Failing", NewFolder()))
				{
					int scanned = 0;
					// A handler that throws ends the scan after the first page, and ScanPages
					// returns 1223.
					profile.PageScannedEvent += (sender, e) => { scanned++; throw new InvalidOperationException("Handler failed"); };
					Assert.Equal(1223, profile.ScanPages(null, false));
					Assert.Equal(1, scanned);
				}
				Environment.SetEnvironmentVariable("TRAPEZE_STUB_SCANNER", null);
				using (ScannerProfile profile = ScannerProfile.CreateNew(Trapeze, "No scanner", NewFolder()))
				{
					// With the scanner variable cleared, ScanPages throws. The finally block
					// clears the variable again in case an assertion failed before this point.
					Assert.Throws<TrapezeException>(() => profile.ScanPages(null, false));
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("TRAPEZE_STUB_SCANNER", null);
			}
		}
	}
}
