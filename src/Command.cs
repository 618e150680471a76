using System;
using System.Collections.Generic;
// See comments on Command class, below.

namespace SelvaRen {
/// <summary>
/// Represents a Trapeze command. Static fields named the same as values in the
/// menu_commands table of an item (*name* column) can be obtained and passed
/// to the *Execute* method of Item. Knowing a command's name is not enough to
/// know whether or not it operates on a specific page range or annotation type
/// though (ex: code 116 FilledEllipseAnnotationTool creates filled elliptical
/// annotations). Commands are not properties. Some, such as trapezeFitPageCommand,
/// may appear in the menu_commands table but cannot be passed to Execute.
/// Commands that may be performed; as listed on p.152 of the Trapeze 4.0 Calls
/// and Messages document. Note that some commands, listed in the Trapeze document
/// as 'TRIM Specific', are documented as functioning identically to their
/// non-TRIM equivalents. These include:
///   - trapezeOpenTRIMCommand
///   - trapezeScanTRIMCommand
///   - trapezeScanTRIMAppendCommand
///   - trapezeSaveAsTRIMCommand
///   - trapezeInsertBeforeTRIMCommand
///   - trapezeInsertAfterTRIMCommand
///   - trapezeSaveTRIMCommand
/// </summary>
///
public class Command {
  /// <summary>
  /// Filled lazily by Add from the Command constructor, because static field initializers run in
  /// text order and this map must exist before the first Command field below is built. Assigning it
  /// here with an initializer would not be enough: it would run before the fields, but any
  /// reordering that put it after them would leave it null on the first Add.
  /// </summary>
  private static Dictionary<int, Command> commandsByCode;
  
  /// <summary>
  /// Returns null for any code with no registered Command, so callers must check the result.
  /// Looking up a code only finds commands registered before the call, which here means all of them
  /// once the class's static fields have finished initializing.
  /// </summary>
  public static Command GetCommand(int code) {
    if (! commandsByCode.ContainsKey(code)) {
      return null;
    }
    return commandsByCode[code];
  }

  /// <summary>
  /// Every field of this kind registers itself by code through the constructor, so two fields with
  /// the same code make Add throw and the type fails to initialize. New entries need a code not
  /// used anywhere else in this class, CustomCommand fields included.
  /// </summary>
  public static readonly Command Undo = new Command(5, "trapezeUndoCommand");

  public static readonly Command Print = new Command(7, "trapezePrintCommand");

  public static readonly Command ZoomOut = new Command(zoomOutCode, "trapezeZoomOutCommand");
  /// <summary>
  /// The code of ZoomOut above, as a constant for where one is required, such as a switch case; the
  /// same holds for every internal const paired with a field here.
  /// </summary>
  internal const int zoomOutCode = 8;

  public static readonly Command ZoomIn = new Command(zoomInCode, "trapezeZoomInCommand");
  internal const int zoomInCode = 10;

  public static readonly Command LocatePageInBookmarks =
    new Command(11, "trapezeLocateBookmarkCommand");

  public static readonly Command SaveFileAs = new Command(12, "trapezeSaveAsCommand");

  public static readonly Command SaveFile = new Command(13, "trapezeSaveCommand");

  public static readonly Command ShowHelpTopics =
    new Command(showHelpTopicsCode, "trapezeHelpTopicsCommand");
  internal const int showHelpTopicsCode = 14;

  public static readonly Command ShowToolbar = new Command(15, "trapezeViewToolbarCommand");

  public static readonly Command ScanAppend = new Command(16, "trapezeScanAppendCommand");

  public static readonly Command SaveCopyAs = new Command(18, "trapezeSaveCopyAsCommand");

  public static readonly Command InsertPageBefore =
    new Command(21, "trapezeInsertBeforeCommand");
  public static readonly Command InsertPageAfter =
    new Command(22, "trapezeInsertAfterCommand");
  public static readonly Command AppendPage = new Command(23, "trapezeAppendCommand");

  public static readonly Command RotatePageLeft =
    new Command(27, "trapezeRotatePageLeftCommand");
  public static readonly Command RotatePageInvert =
    new Command(28, "trapezeRotatePageFlipCommand");
  public static readonly Command RotatePageRight =
    new Command(29, "trapezeRotatePageRightCommand");

  public static readonly Command ThumbRotatePagesLeft =
    new Command(30, "trapezeRotatePagesLeftCommand");
  public static readonly Command ThumbRotatePagesInvert =
    new Command(31, "trapezeRotatePagesFlipCommand");
  public static readonly Command ThumbRotatePagesRight =
    new Command(32, "trapezeRotatePagesRightCommand");

  public static readonly Command DeletePage = new Command(33, "trapezeDeletePageCommand");
  public static readonly Command DeletePages = new Command(34, "trapezeDeletePagesCommand");

  public static readonly Command ToolbarMenu =
    new Command(toolbarMenuCode, "trapezeToolbarMenuCommand");
  internal const int toolbarMenuCode = 35;

  public static readonly Command PreviousPage =
    new Command(previousPageCode, "trapezePrevPageCommand");
  internal const int previousPageCode = 39;
  public static readonly Command NextPage =
    new Command(nextPageCode, "trapezeNextPageCommand");
  internal const int nextPageCode = 40;

  public static readonly Command DragTool = new Command(44, "trapezeDragToolCommand");

  public static readonly Command ShowAboutBox = new Command(showAboutBoxCode, "trapezeAboutCommand");
  internal const int showAboutBoxCode = 53;

  public static readonly Command ShowBookmarkPane =
    new Command(54, "trapezeViewBookmarksCommand");

  public static readonly Command ShowThumbnailPane =
    new Command(55, "trapezeViewThumbnailsCommand");

  public static readonly Command ShowStatusBar =
    new Command(56, "trapezeViewStatusBarCommand");

  public static readonly Command Find = new Command(findCode, "trapezeFindCommand");
  internal const int findCode = 64;
  public static readonly Command FindAgain = new Command(findAgainCode, "trapezeFindAgainCommand");
  internal const int findAgainCode = 65;

  public static readonly Command ReplacePage = new Command(69, "trapezeReplaceCommand");

  public static readonly Command FindAgainReverse =
    new Command(findAgainReverseCode, "trapezeFindAgainReverseCommand");
  internal const int findAgainReverseCode = 71;

  public static readonly Command PrintFunctionSheets =
    new Command(72, "trapezePrintFunctionSheetCommand");

  public static readonly Command SaveSelection =
    new Command(73, "trapezeSaveSelectionCommand");
  public static readonly Command SavePage = new Command(74, "trapezeSavePageCommand");

  public static readonly Command SendDocument = new Command(75, "trapezeSendCommand");

  public static readonly Command ThumbInsertPagesScanBefore =
    new Command(79, "trapezeScanBeforePageCommand");
  public static readonly Command ThumbInsertPagesScanAfter =
    new Command(80, "trapezeScanAfterPageCommand");

  public static readonly Command RectRedactionTool =
    new Command(82, "trapezeRectRedactionToolCommand");

  public static readonly Command ThumbMovePages = new Command(86, "trapezeMovePagesCommand");

  public static readonly Command RotatePageCategory =
    new Command(87, "trapezeRotatePageCommand");
  public static readonly Command ThumbRotatePagesCategory =
    new Command(88, "trapezeRotatePagesCommand");

  public static readonly Command ArrowAnnotationTool =
    new Command(89, "trapezeArrowAnnotationToolCommand");
  public static readonly Command FilledRectAnnotationTool =
    new Command(90, "trapezeFilledRectAnnotationToolCommand");
  public static readonly Command HighlighterAnnotationTool =
    new Command(91, "trapezeHighlighterAnnotationToolCommand");
  public static readonly Command HollowRectAnnotationTool =
    new Command(92, "trapezeHollowRectAnnotationToolCommand");
  public static readonly Command LineAnnotationTool =
    new Command(93, "trapezeLineAnnotationToolCommand");
  public static readonly Command RectAnnotationTool =
    new Command(97, "trapezeRectAnnotationToolCommand");
  public static readonly Command StampAnnotationTool =
    new Command(99, "trapezeStampAnnotationToolCommand");
  public static readonly Command StickyNoteAnnotationTool =
    new Command(100, "trapezeStickyNoteAnnotationToolCommand");
  public static readonly Command StraightLineAnnotationTool =
    new Command(101, "trapezeStraightLineAnnotationToolCommand");
  public static readonly Command TextAnnotationTool =
    new Command(102, "trapezeTextAnnotationToolCommand");

  public static readonly Command PrintPages =
    new Command(printPagesCode, "trapezePrintPagesCommand");
  internal const int printPagesCode = 106;

  public static readonly Command ThumbReplacePages =
    new Command(107, "trapezeReplacePagesCommand");

  public static readonly Command ThumbInsertPageBefore =
    new Command(108, "trapezeInsertBeforePageCommand");
  public static readonly Command ThumbInsertPageAfter =
    new Command(109, "trapezeInsertAfterPageCommand");

  public static readonly Command AllAnnotationCommands =
    new Command(111, "trapezeAnnotationsCommand");

  public static readonly Command AllOcrCommands =
    new Command(114, "trapezeOCRCommand");

  public static readonly Command EllipseAnnotationTool =
    new Command(115, "trapezeEllipseAnnotationToolCommand");
  public static readonly Command FilledEllipseAnnotationTool =
    new Command(116, "trapezeFilledEllipseAnnotationToolCommand");
  public static readonly Command HollowEllipseAnnotationTool =
    new Command(117, "trapezeHollowEllipseAnnotationToolCommand");

  public static readonly Command EllipseRedactionTool =
    new Command(118, "trapezeEllipseRedactionToolCommand");

  public static readonly Command ScribbleRedactionTool =
    new Command(124, "trapezeScribbleRedactionToolCommand");

  public static readonly Command SendSelection =
    new Command(sendSelectionCode, "trapezeSendSelectionCommand");
  internal const int sendSelectionCode = 125;
  
  // Command to copy pages between locations
  public static readonly Command DragPageToThumbs =
    new Command(126, "trapezeDropPagesCommand");
  // Command to copy all selected pages
  public static readonly Command ThumbCopyPages =
    new Command(159, "trapezeCopyPagesCommand");
  // Command to paste pages after a specified thumbnail
  public static readonly Command ThumbInsertPagesPasteAfter =
    new Command(160, "trapezePasteAfterPageCommand");
  // Command to paste pages before a specified thumbnail
  public static readonly Command ThumbInsertPagesPasteBefore =
    new Command(161, "trapezePasteBeforePageCommand");

  public static readonly Command ThumbDeleteThumbs =
    new Command(127, "trapezeDeleteThumbnailsCommand");

  public static readonly Command AllExemptionCodeCommands =
    new Command(128, "trapezeExemptionCodeCommand");

  /// <summary>
  /// Created as CustomCommand so a host can attach a display label through CustomName. GetCommand
  /// still returns it typed as Command, so callers cast to reach the setter.
  /// </summary>
  public static readonly CustomCommand CustomCommand1 =
    new CustomCommand(customCommand1Code, "trapezeCustom1Command");
  internal const int customCommand1Code = 132;
  public static readonly CustomCommand CustomCommand2 =
    new CustomCommand(customCommand2Code, "trapezeCustom2Command");
  internal const int customCommand2Code = 133;
  public static readonly CustomCommand CustomCommand3 =
    new CustomCommand(customCommand3Code, "trapezeCustom3Command");
  internal const int customCommand3Code = 134;
  public static readonly CustomCommand CustomCommand4 =
    new CustomCommand(customCommand4Code, "trapezeCustom4Command");
  internal const int customCommand4Code = 135;

  public static readonly Command LocalSaveCopyAs =
    new Command(137, "trapezeLocalSaveCopyAsCommand");

  public static readonly Command GotoPage = new Command(139, "trapezeGotoPageCommand");

  public static readonly Command EditStamps = new Command(140, "trapezeStampsCommand");

  public static readonly Command UnredactPage = new Command(148, "trapezeUndeletePageCommand");

  public static readonly Command DespecklePage =
    new Command(153, "trapezeDespeckleCommand");

  public static readonly Command DeskewPage =
    new Command(155, "trapezeDeskewToolCommand");

  /// <summary>
  /// The custom slots are not contiguous: 1 to 4 use codes 132 to 135 and 5 to 8 use codes 163 to
  /// 166.
  /// </summary>
  public static readonly CustomCommand CustomCommand5 =
    new CustomCommand(customCommand5Code, "trapezeCustom5Command");
  internal const int customCommand5Code = 163;
  public static readonly CustomCommand CustomCommand6 =
    new CustomCommand(customCommand6Code, "trapezeCustom6Command");
  internal const int customCommand6Code = 164;
  public static readonly CustomCommand CustomCommand7 =
    new CustomCommand(customCommand7Code, "trapezeCustom7Command");
  internal const int customCommand7Code = 165;
  public static readonly CustomCommand CustomCommand8 =
    new CustomCommand(customCommand8Code, "trapezeCustom8Command");
  internal const int customCommand8Code = 166;

  public static readonly Command LineMeasurementAnnotationTool =
    new Command(168, "trapezeLineMeasurementAnnotationToolCommand");

  public static readonly Command ThumbInsertPagesFilesAfter =
    new Command(206, "trapezeFileAfterPageCommand");
  public static readonly Command ThumbInsertPagesFilesBefore =
    new Command(207, "trapezeFileBeforePageCommand");

  /// <summary>
  /// Protected so that only this class and subclasses can create commands, which keeps the set
  /// fixed. Each instance is added to the shared map as the last step, after code and name are set,
  /// so the registered object is fully formed.
  /// </summary>
  protected Command(int code, string name) {
    this.code = code;
    this.name = name;
    Add(this);
  }

  /// <summary>
  /// A duplicate code makes Dictionary.Add throw ArgumentException, which surfaces as a type
  /// initialization failure for Command.
  /// </summary>
  private static void Add(Command command) {
    if (commandsByCode == null) {
      commandsByCode = new Dictionary<int, Command>();
    }
    commandsByCode.Add(command.code, command);
  }

  protected int code;
  /// <summary>
  /// The unique id for a command. Id values are the first value in a row in
  /// the menu_commands table.
  /// </summary>
  public int Code {
    get { return code; }
  }
  protected string name;

  /// <summary>
  /// Example: "trapezeZoomInCommand (code=10)".
  /// </summary>
  public override string ToString() {
    return String.Format("{0} (code={1})", name, code);
  }
}


/// <summary>
/// Represents a Trapeze command defined via commands_ex and menus_ex. The
/// Trapeze call and message document does not describe a way to set the name
/// of a custom command. However, it will be the name of the menu it is attached to.
/// </summary>
public class CustomCommand : Command {
  /// <summary>
  /// Starts with no label, so ToString falls back to the generic custom form until CustomName is
  /// set.
  /// </summary>
  internal CustomCommand(int code, string name) : base(code, name) {
    customName = null;
  }

  /// <summary>
  /// Write-only; the label is used only by ToString. Setting it to null returns to the generic
  /// form. The value is stored on the shared static instance, so it applies everywhere that
  /// instance is used.
  /// </summary>
  public string CustomName {
    set { customName = value; }
  }

  /// <summary>
  /// Example with label "Export": "Export (trapezeCustom1Command, code=132)"; without one: "Custom
  /// command (trapezeCustom1Command, code=132)".
  /// </summary>
  public override string ToString() {
    if (customName == null) {
      return String.Format("Custom command ({0}, code={1})", name, code);
    } else {
      return String.Format("{0} ({1}, code={2})", customName, name, code);
    }
  }

  private string customName;
}
}
