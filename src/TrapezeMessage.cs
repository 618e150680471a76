/*
 * Each static field is one Trapeze message: a fixed instance holding an offset and a name, with
 * the wire code derived on demand by adding a shared base. The private constructor means these
 * fields are the only instances there are. The class has no lookup from a number back to an
 * instance, so callers reach messages only through the named fields. Nothing here sends a message;
 * other code reads Code when it sends one, and reads ToString when it logs or reports one.
 */
using System;
//See comments on SelvaRen.Command.

namespace SelvaRen {
  /// <summary>
  /// Message codes sent to and from Trapeze items. Undocumented messages
  /// will cause an exception since they are 'unknown'.
  /// </summary>
  internal class TrapezeMessage {
    /// <summary>
    /// Code is computed on every read as messageBase plus codeOffset, so a field's number always
    /// moves with the base. For example, ExecuteCommand has offset 14, so its Code is 1024 + 14 =
    /// 1038.
    /// </summary>
    public int Code {
      get { return messageBase + codeOffset; }
    }

    /// <summary>
    /// The number given to each constructor below is an offset, not the final code. SetProperty's 1
    /// becomes 1025, and SetMessageBarText's 173 becomes 1197.
    /// </summary>
    public static readonly TrapezeMessage SetProperty =
      new TrapezeMessage(1, "setTrapezePropertyMsg");
    public static readonly TrapezeMessage GetProperty =
      new TrapezeMessage(2, "getTrapezePropertyMsg");
    public static readonly TrapezeMessage CloseFile =
      new TrapezeMessage(3, "closeTrapezeDocumentMsg");
    public static readonly TrapezeMessage GetDIB = new TrapezeMessage(10, "getTrapezeDIBMsg");
    public static readonly TrapezeMessage DisplayPrintDialog =
      new TrapezeMessage(13, "printDialogTrapezeMsg");
    public static readonly TrapezeMessage ExecuteCommand =
      new TrapezeMessage(14, "trapezeCommandMsg");
    public static readonly TrapezeMessage CommandEnabled =
      new TrapezeMessage(15, "trapezeCommandEnabledMsg");
    public static readonly TrapezeMessage OpenFile =
      new TrapezeMessage(18, "openTrapezeDocumentExMsg");
    public static readonly TrapezeMessage DeletePages =
      new TrapezeMessage(22, "deleteTrapezePagesMsg");
    public static readonly TrapezeMessage DeleteAnnotation =
      new TrapezeMessage(26, "deleteTrapezeAnnotationMsg");
    public static readonly TrapezeMessage InsertAnnotation =
      new TrapezeMessage(27, "insertTrapezeAnnotationMsg");
    public static readonly TrapezeMessage DisableCommand =
      new TrapezeMessage(34, "disableTrapezeCommandMsg");
    public static readonly TrapezeMessage RemoveCommand =
      new TrapezeMessage(35, "removeTrapezeCommandMsg");
    public static readonly TrapezeMessage SaveAs =
      new TrapezeMessage(36, "saveAsTrapezeMsg");
    public static readonly TrapezeMessage CreateTiff =
      new TrapezeMessage(37, "newTIFFTrapezeMsg");
    public static readonly TrapezeMessage AppendDocument =
      new TrapezeMessage(40, "appendTrapezeDocumentMsg");
    public static readonly TrapezeMessage FindBarcodes =
      new TrapezeMessage(43, "findBarcodesTrapezeMsg");
    public static readonly TrapezeMessage SetNotifyOnly =
      new TrapezeMessage(52, "notifyTrapezeCommandMsg");
    public static readonly TrapezeMessage IsTrimConfigured =
      new TrapezeMessage(54, "isTrapezeTRIMConfiguredMsg");
    public static readonly TrapezeMessage SaveAsTrim =
      new TrapezeMessage(56, "saveAsTrapezeTRIMMsg");
    public static readonly TrapezeMessage ShowPreferencesPanes =
      new TrapezeMessage(58, "preferencesTrapezeMsg");
    public static readonly TrapezeMessage ShowThumbnailSizePrefDialog =
      new TrapezeMessage(65, "trapezeThumbnailSizePrefsMsg");
    public static readonly TrapezeMessage SetAnnotationDisplayMode =
      new TrapezeMessage(73, "setTrapezeAnnotationDisplayModeMsg");
    public static readonly TrapezeMessage IsAnnotationSelected =
      new TrapezeMessage(77, "isTrapezeAnnotationSelectedMsg");
    /// <summary>
    /// The second Obsolete argument is true, so any reference to OldGetAnnotationText is a compile
    /// error, not a warning. The instance is still built during static initialisation, and its
    /// offset 79 gives Code 1103.
    /// </summary>
    [Obsolete(
      "Replaced with GetAnnotationText message (removes the 64k-character limit)",
      true)]
    public static readonly TrapezeMessage OldGetAnnotationText =
      new TrapezeMessage(79, "getTrapezeAnnotationTextMsg");
    /// <summary>
    /// SetCheckState's offset 80 gives Code 1104. Offsets are not contiguous, so a code cannot be
    /// turned back into a position in this list.
    /// </summary>
    public static readonly TrapezeMessage SetCheckState =
      new TrapezeMessage(80, "checkTrapezeCommandMsg");
    public static readonly TrapezeMessage ToggleRxfTiff =
      new TrapezeMessage(83, "rapidRedactTrapezeMsg");
    public static readonly TrapezeMessage EnableCommand =
      new TrapezeMessage(87, "enableTrapezeCommandMsg");
    public static readonly TrapezeMessage SetGroups =
      new TrapezeMessage(88, "setTrapezeAnnotationGroupsMsg");
    public static readonly TrapezeMessage DeleteGroup =
      new TrapezeMessage(89, "deleteTrapezeAnnotationGroupMsg");
    public static readonly TrapezeMessage GetGroup =
      new TrapezeMessage(90, "getTrapezeAnnotationGroupMsg");
    public static readonly TrapezeMessage GetGroups =
      new TrapezeMessage(93, "getTrapezeAnnotationGroupsMsg");
    public static readonly TrapezeMessage ReloadStamps =
      new TrapezeMessage(95, "reloadTrapezeStampsMsg");
    public static readonly TrapezeMessage GetAnnotationBoundingRectangle =
      new TrapezeMessage(96, "getTrapezeAnnotationRectMsg");
    public static readonly TrapezeMessage AnnotationTypePreferencesDialog =
      new TrapezeMessage(99, "annotationPrefsTrapezeMsg");
    public static readonly TrapezeMessage ExemptionCodesDialog =
      new TrapezeMessage(105, "exemptionCodesDialogTrapezeMsg");
    public static readonly TrapezeMessage SetExemptionCodes =
      new TrapezeMessage(106, "setTrapezeAnnotationExemptionCodesMsg");
    public static readonly TrapezeMessage GetAnnotationCreationTime =
      new TrapezeMessage(107, "getTrapezeAnnotationCreateTimeMsg");
    public static readonly TrapezeMessage GetAnnotationModifyTime =
      new TrapezeMessage(108, "getTrapezeAnnotationModifyTimeMsg");
    public static readonly TrapezeMessage GetExemptionCodesAnnotationNums =
      new TrapezeMessage(109, "getTrapezeAnnotationExemptionCodesMsg");
    public static readonly TrapezeMessage GetAnnotationType =
      new TrapezeMessage(110, "getTrapezeAnnotationTypeMsg");
    public static readonly TrapezeMessage GetExemptionCodes =
      new TrapezeMessage(111, "getTrapezeAnnotationExemptionCodeStringsMsg");
    public static readonly TrapezeMessage GetDisplayBackColour =
      new TrapezeMessage(112, "getTrapezeAnnotationDisplayBackColorMsg");
    public static readonly TrapezeMessage SetDisplayBackColour =
      new TrapezeMessage(113, "setTrapezeAnnotationDisplayBackColorMsg");
    public static readonly TrapezeMessage ShowExemptionCodeMenu =
      new TrapezeMessage(114, "exemptionCodeMenuTrapezeMsg");
    public static readonly TrapezeMessage GetAnnotations =
      new TrapezeMessage(115, "getAnnotationsTrapezeMsg");
    public static readonly TrapezeMessage SetAnnotations =
      new TrapezeMessage(116, "setAnnotationsTrapezeMsg");
    public static readonly TrapezeMessage WriteFile =
      new TrapezeMessage(120, "saveCopyAsTrapezeMsg");
    public static readonly TrapezeMessage WriteFileAsType =
      new TrapezeMessage(121, "saveCopyAsTypeTrapezeMsg");
    public static readonly TrapezeMessage WritePrefs =
      new TrapezeMessage(124, "writeTrapezePrefsMsg");
    public static readonly TrapezeMessage AppendDocumentEx =
      new TrapezeMessage(126, "appendTrapezeDocumentExMsg");
    /// <summary>
    /// GetAnnotationText is the replacement named in the Obsolete message above. Its offset 127
    /// gives Code 1151, which is distinct from the old message's 1103, so the two requests never
    /// share a code.
    /// </summary>
    public static readonly TrapezeMessage GetAnnotationText =
      new TrapezeMessage(127, "getTrapezeAnnotationTextLargeMsg");
    public static readonly TrapezeMessage OcrPage = new TrapezeMessage(128, "ocrTrapezeMsg");
    public static readonly TrapezeMessage GetAnnotationProperty =
      new TrapezeMessage(129, "getTrapezeAnnotationPropertyMsg");
    /// <summary>
    /// Offsets are not checked anywhere, and the fields are not kept in offset order. This entry,
    /// with offset 123 and Code 1147, sits after offset 129. Before adding or changing a field,
    /// confirm its offset is not already used, because a clash would be neither caught at compile
    /// time nor at runtime.
    /// </summary>
    public static readonly TrapezeMessage SetAnnotationProperty =
      new TrapezeMessage(123, "setTrapezeAnnotationPropertyMsg");
    public static readonly TrapezeMessage SetToolPopupLocation =
      new TrapezeMessage(131, "setTrapezeToolPopupLocationMsg");
    public static readonly TrapezeMessage SetPreference =
      new TrapezeMessage(159, "setTrapezePrefValueMsg");
    public static readonly TrapezeMessage GetPreference =
      new TrapezeMessage(160, "getTrapezePrefValueMsg");
    public static readonly TrapezeMessage IsPageRedacted =
      new TrapezeMessage(161, "isTrapezePageRedactDeletedMsg");
    public static readonly TrapezeMessage AppendDIB =
      new TrapezeMessage(165, "appendTrapezeDIBMsg");
    public static readonly TrapezeMessage GetOcrText =
      new TrapezeMessage(166, "getOCRTextTrapezeMsg");
    public static readonly TrapezeMessage SetOcrText =
      new TrapezeMessage(167, "setOCRTextTrapezeMsg");
    public static readonly TrapezeMessage SetFontMissingNotification =
      new TrapezeMessage(171, "setCADFontsMissingNotificationMsg");
    public static readonly TrapezeMessage SelectAnnotation =
      new TrapezeMessage(172, "selectTrapezeAnnotationMsg");
    public static readonly TrapezeMessage SetMessageBarText =
      new TrapezeMessage(173, "setTrapezeMessageBarTextMsg");

    /// <summary>
    /// The constructor only records the two values. Unlike Command's constructor, it registers the
    /// instance in no table, so a repeated offset goes undetected here. Command's dictionary, by
    /// contrast, throws on a duplicate code.
    /// </summary>
    private TrapezeMessage(int codeOffset, string name) {
      this.codeOffset = codeOffset;
      this.name = name;
    }

    /// <summary>
    /// codeOffset is relative to messageBase, and the full code is never stored. Changing
    /// messageBase therefore shifts every message's Code together.
    /// </summary>
    private int codeOffset;
    /// <summary>
    /// name is used only by ToString and has no effect on Code.
    /// </summary>
    private string name;

    /// <summary>
    /// messageBase is shared by every message. It is a const, so its value is compiled into each
    /// read of Code.
    /// </summary>
    private const int messageBase = 1024;

    /// <summary>
    /// ToString prints the base and offset separately rather than their sum. For example,
    /// ExecuteCommand prints as "trapezeCommandMsg (code = 1024 + 14)", not 1038, so anyone
    /// comparing it with a raw numeric code has to do the addition.
    /// </summary>
    public override string ToString() {
      return string.Format("{0} (code = {1} + {2})", name, messageBase, codeOffset);
    }
  }
}
