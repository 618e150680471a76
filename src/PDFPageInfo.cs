using System;
using System.Runtime.InteropServices;
using MIVITIX_Logging;

namespace SelvaRen
{
  /// <summary>Encapsulates information relating to a single page of a PDF document.</summary>
  public class PDFPageInfo
  {
    /// <summary>Is this page a vector drawing, or an image?</summary>
    /// <remarks>Images are defined by PDFContentType.Images.
    /// Anything else (Text, Lines, Mixed) is considered vector.</remarks>
    public bool IsVector
    {
      get
      {
        // Only pure image content counts as raster; Text, Lines and Mixed pages all report true.
        if (pageData.contentType == PDFContentType.Images)
          return false;
        else
          return true;
      }
    }

    /// <summary>Get the compression of the image data</summary>
    public CompressionMethod Compression
    {
      get
      {
        return pageData.compression;
      }
    }

    /// <summary>
    /// Get the colour type of the page data.
    /// </summary>
    public ColourType ColourType
    {
      get
      {
        return pageData.colorType;
      }
    }

    [DllImport("Trapeze.dll", SetLastError=true)]
    private static extern IntPtr GetTrapezePDFPageData(TrapezePDF pdfDocument, int pageNum, PDFDocument.PageOptions flags, ref int size);

    internal static PDFPageDataInfo GetPDFPageDataInfo(TrapezePDF trapezePDF, int pageNum, int libCallDepth)
    {
      // Each call deepens the nesting level passed to the log, so verbose lines from this call
      // indent under the caller's.
      libCallDepth++;
      Log.Verbose($"Trapeze: Getting page info for PDF page {pageNum}", libCallDepth);
      int pageDataSize = 0;
      // The native call fills pageDataSize, but only the returned handle is used; a zero handle
      // means the page could not be read, reported by throwing rather than returning empty data.
      IntPtr hPageData = GetTrapezePDFPageData(trapezePDF, pageNum, PDFDocument.PageOptions.PageInfo, ref pageDataSize);
      if (hPageData == IntPtr.Zero)
        throw new TrapezeException("Failed to get Trapeze PDF page data");

      // The struct is copied out of the locked native block, so the handle can be released once
      // this returns.
      PDFPageDataInfo pdfPageDataInfo = MakePageDataInfo(hPageData);
      Log.Verbose("Trapeze: Got page data successfully", libCallDepth);
      return pdfPageDataInfo;
    }

    /// <summary>
    /// Create PDF page info from details of a PDF page.
    /// </summary>
    /// <param name="pageData">Details of the PDF page produced by the Trapeze .DLL.</param>
    internal PDFPageInfo(PDFPageDataInfo pageData)
    {
      this.pageData = pageData;
    }

    /// <summary>
    /// Locks the raw memory handle, copies it into a managed PDFPageDataInfo and always unlocks,
    /// even if marshalling throws; the WinHandle is disposed on leaving the using block.
    /// </summary>
    private static PDFPageDataInfo MakePageDataInfo(IntPtr hRaw)
    {
      using (var hPageData = new WinHandle(hRaw))
      {
        var lpPageData = hPageData.Lock();
        try
        {
          return (PDFPageDataInfo)Marshal.PtrToStructure(lpPageData, typeof(PDFPageDataInfo));
        }
        finally
        {
          hPageData.Unlock();
        }

      }

    }

    private PDFPageDataInfo pageData;
  }
}
