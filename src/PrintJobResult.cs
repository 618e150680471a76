using System.Collections.Generic;

namespace SelvaRen
{
  /// <summary>
  /// Holds the outcome of a print call. A warning can accompany success when missing fonts were
  /// substituted.
  /// </summary>
  public class PrintJobResult
  {
    /// <summary>
    /// Whether printing succeeded
    /// </summary>
    public bool Success;
    /// <summary>
    /// Whether printing succeeded, but with warnings, such as missing fonts substituted
    /// </summary>
    public bool Warning;
    /// <summary>
    /// If printing failed, reason for failure. This matches the Printing_Exceptions codes;
    /// but they are not Exceptions in this plugin.
    /// </summary>
    public int ErrorCode;
    /// <summary>
    /// Short description of the error or warning discovered when printing a document.
    /// </summary>
    public string ShortDescription;
    /// <summary>
    /// Long description of the error or warning encountered when printing a document.
    /// </summary>
    public string Description;
    /// <summary>
    /// If a warning is that a default font has been used instead of missing fonts, this
    /// is the name of the substitute font.
    /// </summary>
    public string DefaultFont;
    /// <summary>
    /// If a warning is that a default font has been used instead of missing fonts, this lists
    /// the missing fonts.
    /// </summary>
    public List<string> MissingFonts;

    /// <summary>
    /// Initlialise object, default no error or warning.
    /// </summary>
    public PrintJobResult()
    {
      Success = false;
      Warning = false;
      ErrorCode = 0;
      ShortDescription = "";
      Description = "";
      DefaultFont = "";
      // MissingFonts starts as an empty list and the strings start empty, so callers never meet
      // null on a fresh result.
      MissingFonts = new List<string>();
    }
  }
}
