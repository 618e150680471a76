using MIVITIX_Logging;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SelvaRen
{
  public class Printing
  {
    /// <summary>
    /// To translate what Trapeze.DLL sends in response to a missing fonts notification,
    /// we need to know the users intended missing-font action.  We use the _printOptions
    /// structure.  This is the method it uses to set a specific printing action.
    /// </summary>
    public enum MissingFontOptions
    {
      /// <summary>
      /// These values are returned to the native library as a notification result, so the first
      /// three numbers must stay 0, 1 and 2.
      /// </summary>
      MissingFontsShowDialog = 0,            // Default - from Trapeze.DLL-PrintSetuphOptions.cpp
      MissingFontsCancel = 1,                // Deault - from Trapeze.DLL-PrintSetuphOptions.cpp
      MissingFontsContinue = 2,              // Default - from Trapeze.DLL-PrintSetuphOptions.cpp
      /// <summary>
      /// Takes the next implicit value, 3.
      /// </summary>
      MissingFontsContinueFontsWereInstalled // Our own status
    };

    [DllImport("Trapeze.dll", SetLastError = true)]
    static extern bool PrintTrapezeDocument(IntPtr parent, string fileName, int pageRangeCount, IntPtr pageRanges);

    public static bool PrintDocument(IntPtr parentWindow, string fileName, PageRange[] pageRanges)
    {
      // The array is pinned so the native code sees a fixed address. A null array throws here
      // before anything prints.
      GCHandle pinnedArray = GCHandle.Alloc(pageRanges, GCHandleType.Pinned);
      bool retValue = PrintTrapezeDocument(parentWindow, fileName, pageRanges.Length, pinnedArray.AddrOfPinnedObject());
      // The pin is not inside a try/finally, so a throwing native call leaves it allocated.
      pinnedArray.Free();
      if (!retValue)
      {
        int errorCode = Trapeze.GetLastTrapezeErrorCode();
        throw new TrapezeException($"Failed to print document. Error {errorCode}");
      }
      return retValue;
    }

    public static bool PrintDocument(IntPtr parentWindow, string fileName)
    {
      IntPtr pageRanges = IntPtr.Zero;
      // A count of zero with a null pointer asks for the whole document.
      bool retValue = PrintTrapezeDocument(parentWindow, fileName, 0, pageRanges);
      if (!retValue)
      {
        int errorCode = Trapeze.GetLastTrapezeErrorCode();
        throw new TrapezeException($"Failed to print document. Error {errorCode}");
      }
      return retValue;
    }

    public static PrintJobResult PrintDocument(Form parentWindow, string fileName, MissingFontOptions missingFontAction, bool cadBlackBackground = false)
    {
      var result = new PrintJobResult();
      // A hidden helper form gives the native print dialog a parent and receives its missing-font
      // notifications through WndProc.
      var winform = new PrintingParentForm(parentWindow, missingFontAction, cadBlackBackground);
      // Showing an empty window overcomes an invalid window handle for the printing call
      winform.Show();

      try
      {
        // A failure is caught and logged, and then reported through the result instead of being
        // thrown, unlike the other overloads.
        result.Success = PrintTrapezeDocument(winform.Handle, fileName, 0, IntPtr.Zero);
      }
      catch (Exception x)
      {
        Log.Error(x, "Failed to print document.");
        result.Description = "Failed to print document.";
      }

      if (!result.Success)
      {
        result.ErrorCode = Trapeze.GetLastTrapezeErrorCode();
      }
      // The missing-font flag is read after printing returns, because the notification arrives
      // during the native call.
      result.Warning = winform.MissingFontsIndicated;
      if (winform.MissingFontsIndicated)
      {
        result.MissingFonts = winform.FontNames;
        result.DefaultFont = winform.FontDefaultName;
        result.ShortDescription = "Substitute Font Used";
        string fontNames = "";
        foreach (var font in result.MissingFonts)
        {
          fontNames += $"{Environment.NewLine}  {font}";
        }
        string majorDetails = $"The following fonts are missing and will be replaced with the default font ({result.DefaultFont}). ";
        string charSpec = "{0}Some text may not display correctly.{1}{1}Missing Fonts:{2}";
        result.Description = string.Format(charSpec, majorDetails, Environment.NewLine, fontNames);
      }

      // Hide again.
      winform.Close();

      return result;
    }
  }
}
