using System;
using System.Runtime.InteropServices;

namespace SelvaRen
{
  /// <summary>
  /// For twain to provide us with scanning, we need the information that the "scanning"
  /// tabs in the trapeze UI provide.  Since we're not using their UI, we need to collect
  /// all the scanning-tab info in our own UI, then transfer it to Trapeze in this structure.
  /// </summary>
  internal struct ScannerConfig
  {
    /// <summary>
    /// Chaining to this() zeroes every field, so the native side sees default values such as null
    /// scanner settings and name.
    /// </summary>
    public ScannerConfig(string jobFolderName, string jobBookmarkName)
    : this()
    {
      // The native side reads size to check the layout. Field order and types below therefore must
      // match its structure, and adding a field changes this value.
      this.size = (short)Marshal.SizeOf(this);
      this.jobFolderName = jobFolderName;
      this.jobBookmarkName = jobBookmarkName;
    }

    internal void SetCallback(PageScannedDelegate pageScannedDelegate, IntPtr callbackValue)
    {
      this.pageScannedDelegate = pageScannedDelegate;
      this.callbackValue = callbackValue;
    }

    internal void ClearCallback()
    {
      // Only the delegate is cleared, and callbackValue keeps its old value.
      this.pageScannedDelegate = null;
    }

    private short size;                        // sizeof(ScannerConfig) == Marshal.SizeOf(ScannerConfig);
    private IntPtr scannerSettings;            // scannerSettings = NULL, uses default settings
    private IntPtr scannerName;                // scannerName = NULL, uses default scanner
    internal string jobFolderName;
    internal string jobBookmarkName;

    // Scanner features
    private short selectedCompression;         // CompressionMethodNone or CompressionMethodMixed
    private short jobSeparationMode;           // 0 = None, 1 = By patch code
    private short scanAheadMode;               // 0 = None, 1 = Thread Message, 2 = Blocking - deprecated, should be ignored
    internal short scannerType;                    // 1 = Default, 2 = Fi-60, 3 = Fi-65F
    private short sideMode;                    // 0-Simplex, 1-Duplex
    private short scanSource;                  // 0-FlatbedFeeder, 1-FeederFlatbed, 2-FeederOnly using eScanSource enum
    private short functionSheetMode;           // 0 = scan all patch code pages, 1 = scan the first one, 2 = scan the last one, 3 = pause for user notification 4 = scan all function pages
    private short orientationMode;             // 1 = Auto Detect
    private bool checkTwainBitOrder;
    private bool ignoreTwainBitOrder;
    /// <summary>
    /// The delegate is marshalled as a function pointer, so the caller must keep it referenced
    /// while scanning runs or it can be collected.
    /// </summary>
    private PageScannedDelegate pageScannedDelegate;
    private IntPtr callbackValue;              // A callback value that can be used in the page scanned callback
    private bool blackZeroToWhiteZero;         // Whether the callback only receive data with the Black is 0
    private bool closeTwain;                   // Whether to close the TWAIN driver when scanning is complete
    private bool ignoreBackOfDuplexFunctionSheets;
    internal bool twainLoggingEnabled;
    private bool multiLevelBookmarks;
    internal readonly bool showDialog;                  // Whether to show even a simple scanner selection dialog
    internal bool showTwainUI;                    // Whether to show the scanner UI or not
    internal string twainLogFilePath;
  }
}
