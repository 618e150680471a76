namespace SelvaRen
{
  /// <summary>
  /// A range of pages to print, passed to Trapeze.DLL.
  /// </summary>
  public struct PageRange
  {
    /// <summary>
    /// The layout of firstPage and lastPage is passed to the native print call as a pinned array,
    /// so field order and types must not change.
    /// </summary>
    public PageRange(int firstPage, int lastPage)
    : this()
    {
      this.firstPage = firstPage;
      this.lastPage = lastPage;
    }

    private int firstPage;
    private int lastPage;
  }
}
