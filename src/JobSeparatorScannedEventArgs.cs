using System;

namespace SelvaRen
{
  /// <summary>
  /// Job Separator Scanned event information, after scanning software has returned a separator page to us.
  /// </summary>
  public class JobSeparatorScannedEventArgs : EventArgs
  {
    /// <summary>
    /// lParam is kept for the internal caller to read back later.
    /// </summary>
    internal JobSeparatorScannedEventArgs(string filePath, IntPtr lParam, string barcodeText)
    {
      this.filePath = filePath;
      this.lParam = lParam;
      this.barcodeText = barcodeText;
    }

    /// <summary>
    /// Full path to file that stores scanned page.
    /// </summary>
    public string FilePath
    {
      get
      {
        return filePath;
      }
    }

    /// <summary>
    /// Barcode detected within the scanned page.
    /// </summary>
    public string BarcodeText
    {
      get
      {
        return barcodeText;
      }
    }

    /// <summary>
    /// Set to True to cancel the current scanning job.
    /// </summary>
    public bool Cancel
    {
      get
      {
        return cancel;
      }
      set
      {
        cancel = value;
      }
    }

    /// <summary>
    /// Set to False to prevent deletion of the scanned page's .TIF file at the end of scanning.
    /// </summary>
    public bool DeletePageFile
    {
      get
      {
        return deletePageFile;
      }
      set
      {
        deletePageFile = value;
      }
    }

    /// <summary>
    /// Misc status flags returned by the scanning system's lParam.
    /// </summary>
    internal IntPtr LParam
    {
      get
      {
        return lParam;
      }
    }

    /// <summary>
    /// Code to return to the scanning system when it finishes delivering
    /// the current page.
    /// </summary>
    internal int ResultCode
    {
      get
      {
        // 1223 is the Win32 ERROR_CANCELLED code; 0 lets scanning continue.
        if (cancel)
          return ErrorCodes.CancelledByUser;
        else
          return 0;
      }
    }

    private string filePath;
    private IntPtr lParam;
    private string barcodeText;
    private bool cancel = false;
    /// <summary>
    /// Page files are deleted after scanning unless a handler sets this false.
    /// </summary>
    private bool deletePageFile = true;
  }
}
