using System;

namespace SelvaRen
{
  /// <summary>
  /// Page Scanned event information, after scanning software has returned a page to us.
  /// </summary>
  public class PageScannedEventArgs : EventArgs
  {
    internal PageScannedEventArgs(string filePath, IntPtr lParam)
    {
      this.filePath = filePath;
      this.lParam = lParam;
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
    /// Set to True to cancel the current scanning job.
    /// </summary>
    public bool Cancel
    {
      // Cancel can only be set and has no getter; it is read only through ResultCode.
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
        // Setting Cancel makes the scanning system receive 1223 (ERROR_CANCELLED) for this page.
        if (cancel)
          return ErrorCodes.CancelledByUser;
        else
          return 0;
      }
    }

    private string filePath;
    private IntPtr lParam;
    private bool cancel = false;
    /// <summary>
    /// True by default, so the page file is deleted unless a handler opts out.
    /// </summary>
    private bool deletePageFile = true;
  }
}
