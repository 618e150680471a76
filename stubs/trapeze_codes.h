/*
 * Stand-in for the native Trapeze engine: the numbers that the C# library and this stand-in share.
 * Property codes, the kinds of their values and the new entry points are ours (src/TrapezeProperties and the
 * DllImports of src/); message offsets, command codes, notification codes and error codes are the ones the
 * C# code fixes. Keep this file in step with the C# declarations.
 */
#pragma once

/* TPZ_PROPERTY(name, code, kind, describesDocument) */
#define TPZ_PROPERTIES(X) \
    X(AnnotationGroupCount, 1, TPZ_KIND_INT, 1) \
    X(AnnotationTimesEnabled, 2, TPZ_KIND_BOOL, 0) \
    X(AsynchronousMode, 3, TPZ_KIND_BOOL, 0) \
    X(AuditCopyFilePath, 4, TPZ_KIND_STRING, 0) \
    X(AutoProcessAccelerators, 5, TPZ_KIND_BOOL, 0) \
    X(BookmarkContextMenuEnabled, 6, TPZ_KIND_BOOL, 0) \
    X(CanOpenWorkingFile, 7, TPZ_KIND_BOOL, 0) \
    X(CanSaveRedactionsToOriginalDocument, 8, TPZ_KIND_BOOL, 0) \
    X(CurrentPageAnnotationCount, 9, TPZ_KIND_INT, 1) \
    X(CurrentPageNum, 10, TPZ_KIND_INT, 1) \
    X(CurrentStamp, 11, TPZ_KIND_STRING, 0) \
    X(CurrentTool, 12, TPZ_KIND_INT, 0) \
    X(DefaultPrintRange, 13, TPZ_KIND_INT, 0) \
    X(DibSize, 14, TPZ_KIND_POINT, 1) \
    X(DocOrigin, 15, TPZ_KIND_STRING, 0) \
    X(DocumentChanged, 16, TPZ_KIND_BOOL, 1) \
    X(DocumentSaveType, 17, TPZ_KIND_INT, 1) \
    X(DocumentTypeOfOpenFile, 18, TPZ_KIND_INT, 1) \
    X(EmailFileName, 19, TPZ_KIND_STRING, 0) \
    X(ExemptionCodeAction, 20, TPZ_KIND_ECACTION, 0) \
    X(ExemptionCodeNotifications, 21, TPZ_KIND_BOOL, 0) \
    X(ExemptionCodeSizeMethod, 22, TPZ_KIND_INT, 0) \
    X(ExtPageNotificationsEnabled, 23, TPZ_KIND_BOOL, 0) \
    X(FontsMissingNotification, 171, TPZ_KIND_BOOL, 0) \
    X(GenerateThumbnails, 24, TPZ_KIND_BOOL, 0) \
    X(HideTabletScribbleAnnotationPref, 25, TPZ_KIND_BOOL, 0) \
    X(ImageContextMenuEnabled, 26, TPZ_KIND_BOOL, 0) \
    X(IsBusy, 27, TPZ_KIND_BOOL, 0) \
    X(IsBusyProcessingThumbnails, 28, TPZ_KIND_BOOL, 0) \
    X(KeepRedactedPages, 29, TPZ_KIND_BOOL, 0) \
    X(LastAddedAnnotationNum, 30, TPZ_KIND_INT, 1) \
    X(MaxExemptionCodeFontSize, 31, TPZ_KIND_INT, 0) \
    X(MostRecentExemptionCodes, 32, TPZ_KIND_ECODES, 0) \
    X(MouseWheelZooms, 33, TPZ_KIND_BOOL, 0) \
    X(NewAnnotationGroups, 34, TPZ_KIND_GROUPS, 0) \
    X(NotificationsEnabled, 45, TPZ_KIND_BOOL, 0) \
    X(PageBackgroundColour, 35, TPZ_KIND_COLOUR, 0) \
    X(PageCount, 36, TPZ_KIND_INT, 1) \
    X(PageHeight, 37, TPZ_KIND_INT, 1) \
    X(PageWidth, 38, TPZ_KIND_INT, 1) \
    X(ProgressNotifications, 39, TPZ_KIND_BOOL, 0) \
    X(PromptToSaveThumbChanges, 40, TPZ_KIND_BOOL, 0) \
    X(RedactedPageStyle, 41, TPZ_KIND_INT, 0) \
    X(RedactedPageText, 42, TPZ_KIND_STRING, 0) \
    X(RedactionMixColour, 43, TPZ_KIND_COLOUR, 0) \
    X(RemoveExemptionCodesFromRedactedOutput, 44, TPZ_KIND_BOOL, 0) \
    X(RemoveTiffThumbnails, 46, TPZ_KIND_BOOL, 0) \
    X(Rotation, 47, TPZ_KIND_INT, 1) \
    X(SaveThumbnailChanges, 48, TPZ_KIND_BOOL, 0) \
    X(SelectedRectangle, 49, TPZ_KIND_RECT, 0) \
    X(ShowMoreInfoButton, 50, TPZ_KIND_BOOL, 0) \
    X(ShowThumbnailsProgress, 51, TPZ_KIND_BOOL, 0) \
    X(StampMenu, 52, TPZ_KIND_MENU, 0) \
    X(StatusBarVisible, 53, TPZ_KIND_BOOL, 0) \
    X(ThumbContextMenuEnabled, 54, TPZ_KIND_BOOL, 0) \
    X(ThumbnailPaneVisible, 55, TPZ_KIND_BOOL, 0) \
    X(ThumbnailSelectionCount, 56, TPZ_KIND_INT, 0) \
    X(ThumbnailSize, 57, TPZ_KIND_POINT, 0) \
    X(ToolbarMenuLocation, 58, TPZ_KIND_RECT, 0) \
    X(ToolbarVisible, 59, TPZ_KIND_BOOL, 0) \
    X(UpdateExistingThumbnails, 60, TPZ_KIND_BOOL, 0) \
    X(UpdatePluginView, 61, TPZ_KIND_BOOL, 0) \
    X(UserAnnotationsAreRedactions, 62, TPZ_KIND_BOOL, 0) \
    X(XResolution, 63, TPZ_KIND_RESSCALE, 1) \
    X(YResolution, 64, TPZ_KIND_RESSCALE, 1) \
    X(ZoomFactor, 65, TPZ_KIND_INT, 0) \
    X(ZoomFit, 66, TPZ_KIND_INT, 0) \

/* The property codes by name: TPZ_PROP_CODE_<name>. */
enum {
#define TPZ_PROPERTY_CODE(name, code, kind, document) TPZ_PROP_CODE_##name = code,
    TPZ_PROPERTIES(TPZ_PROPERTY_CODE)
#undef TPZ_PROPERTY_CODE
};

enum { TPZ_KIND_BOOL, TPZ_KIND_INT, TPZ_KIND_STRING, TPZ_KIND_COLOUR, TPZ_KIND_GROUPS, TPZ_KIND_RECT, TPZ_KIND_POINT,
       TPZ_KIND_RESSCALE, TPZ_KIND_ECACTION, TPZ_KIND_ECODES, TPZ_KIND_MENU };

/* Viewer messages: WM_USER (1024) + offset (src/TrapezeMessage.cs). */
enum {
    TPZ_MSG_SetProperty = 1024 + 1,
    TPZ_MSG_GetProperty = 1024 + 2,
    TPZ_MSG_CloseFile = 1024 + 3,
    TPZ_MSG_GetDIB = 1024 + 10,
    TPZ_MSG_DisplayPrintDialog = 1024 + 13,
    TPZ_MSG_ExecuteCommand = 1024 + 14,
    TPZ_MSG_CommandEnabled = 1024 + 15,
    TPZ_MSG_OpenFile = 1024 + 18,
    TPZ_MSG_DeletePages = 1024 + 22,
    TPZ_MSG_InsertAnnotation = 1024 + 27,
    TPZ_MSG_DisableCommand = 1024 + 34,
    TPZ_MSG_RemoveCommand = 1024 + 35,
    TPZ_MSG_SaveAs = 1024 + 36,
    TPZ_MSG_CreateTiff = 1024 + 37,
    TPZ_MSG_AppendDocument = 1024 + 40,
    TPZ_MSG_FindBarcodes = 1024 + 43,
    TPZ_MSG_SetNotifyOnly = 1024 + 52,
    TPZ_MSG_IsTrimConfigured = 1024 + 54,
    TPZ_MSG_SaveAsTrim = 1024 + 56,
    TPZ_MSG_ShowPreferencesPanes = 1024 + 58,
    TPZ_MSG_ShowThumbnailSizePrefDialog = 1024 + 65,
    TPZ_MSG_SetAnnotationDisplayMode = 1024 + 73,
    TPZ_MSG_IsAnnotationSelected = 1024 + 77,
    TPZ_MSG_SetCheckState = 1024 + 80,
    TPZ_MSG_ToggleRxfTiff = 1024 + 83,
    TPZ_MSG_EnableCommand = 1024 + 87,
    TPZ_MSG_SetGroups = 1024 + 88,
    TPZ_MSG_DeleteGroup = 1024 + 89,
    TPZ_MSG_GetGroup = 1024 + 90,
    TPZ_MSG_GetGroups = 1024 + 93,
    TPZ_MSG_ReloadStamps = 1024 + 95,
    TPZ_MSG_GetAnnotationBoundingRectangle = 1024 + 96,
    TPZ_MSG_AnnotationTypePreferencesDialog = 1024 + 99,
    TPZ_MSG_ExemptionCodesDialog = 1024 + 105,
    TPZ_MSG_SetExemptionCodes = 1024 + 106,
    TPZ_MSG_GetAnnotationCreationTime = 1024 + 107,
    TPZ_MSG_GetAnnotationModifyTime = 1024 + 108,
    TPZ_MSG_GetAnnotationType = 1024 + 110,
    TPZ_MSG_GetExemptionCodes = 1024 + 111,
    TPZ_MSG_GetDisplayBackColour = 1024 + 112,
    TPZ_MSG_SetDisplayBackColour = 1024 + 113,
    TPZ_MSG_ShowExemptionCodeMenu = 1024 + 114,
    TPZ_MSG_GetAnnotations = 1024 + 115,
    TPZ_MSG_SetAnnotations = 1024 + 116,
    TPZ_MSG_WriteFile = 1024 + 120,
    TPZ_MSG_WriteFileAsType = 1024 + 121,
    TPZ_MSG_WritePrefs = 1024 + 124,
    TPZ_MSG_AppendDocumentEx = 1024 + 126,
    TPZ_MSG_GetAnnotationText = 1024 + 127,
    TPZ_MSG_OcrPage = 1024 + 128,
    TPZ_MSG_SetAnnotationProperty = 1024 + 123,
    TPZ_MSG_SetToolPopupLocation = 1024 + 131,
    TPZ_MSG_SetPreference = 1024 + 159,
    TPZ_MSG_GetPreference = 1024 + 160,
    TPZ_MSG_IsPageRedacted = 1024 + 161,
    TPZ_MSG_AppendDIB = 1024 + 165,
    TPZ_MSG_GetOcrText = 1024 + 166,
    TPZ_MSG_SetOcrText = 1024 + 167,
    TPZ_MSG_SelectAnnotation = 1024 + 172,
    TPZ_MSG_SetMessageBarText = 1024 + 173,
    TPZ_MSG_WmCommand = 0x111,
};

/* The command codes of src/Command.cs. */
#define TPZ_COMMAND_CODES 5,7,8,10,11,12,13,14,15,16,18,21,22,23,27,28,29,30,31,32,33,34,35,39,40,44,53,54,55,56,64,65,69,71,72,73,74,75,79,80,82,86,87,88,89,90,91,92,93,97,99,100,101,102,106,107,108,109,111,114,115,116,117,118,124,125,126,127,128,132,133,134,135,137,139,140,148,153,155,159,160,161,163,164,165,166,168,206,207

/* Commands whose effect the stand-in carries out. */
enum {
    TPZ_COMMAND_ZOOM_OUT = 8, TPZ_COMMAND_ZOOM_IN = 10, TPZ_COMMAND_SAVE = 13, TPZ_COMMAND_ROTATE_PAGE_LEFT = 27,
    TPZ_COMMAND_ROTATE_PAGE_INVERT = 28, TPZ_COMMAND_ROTATE_PAGE_RIGHT = 29, TPZ_COMMAND_PREVIOUS_PAGE = 39,
    TPZ_COMMAND_NEXT_PAGE = 40, TPZ_COMMAND_SEND_DOCUMENT = 75,
    TPZ_COMMAND_VIEW_TOOLBAR = 15, TPZ_COMMAND_DELETE_PAGE = 33, TPZ_COMMAND_DELETE_PAGES = 34, TPZ_COMMAND_VIEW_THUMBNAILS = 55,
    TPZ_COMMAND_VIEW_STATUS_BAR = 56, TPZ_COMMAND_HELP_TOPICS = 14, TPZ_COMMAND_TOOLBAR_MENU = 35, TPZ_COMMAND_ABOUT_BOX = 53, TPZ_COMMAND_MOVE_PAGES = 86,
    TPZ_COMMAND_PRINT = 7, TPZ_COMMAND_PRINT_PAGES = 106
};

/* Notification codes (TrapezePlugin.cs, PrintingParentForm.cs). */
enum {
    TPN_PAGE_CHANGED = 6, TPN_DOCUMENT_OPENED = 8, TPN_SAVE_COMPLETED = 11, TPN_DOCUMENT_CLOSED = 12,
    TPN_PAGES_DELETED = 13, TPN_PAGES_INSERTED = 14, TPN_PAGES_MOVED = 15, TPN_IMAGE_SELECTION_CHANGED = 18,
    TPN_COMMAND = 19, TPN_PAGE_CHANGING = 21, TPN_CONTEXT_MENU = 23, TPN_ANNOTATION_BEGIN_DRAG = 24,
    TPN_ANNOTATION_EDITING = 25, TPN_ANNOTATION_SIZING = 26, TPN_COMMAND_COMPLETE = 27, TPN_ANNOTATION_CREATED = 31,
    TPN_NON_FILE_DOC_RETRIEVED = 37, TPN_STATUS_TEXT_ANSI = 39,
    TPN_ADDING_AUTO_EXEMPTION_CODES = 48, TPN_PROGRESS = 50, TPN_ANNOTATION_CHANGED = 54, TPN_ANNOTATION_DELETING = 55,
    TPN_FONT_MISSING = 58
};

/* Error codes (src/ErrorCodes.cs, TrapezePlugin.Designer.cs). */
enum {
    TPZ_ERROR_FILE_NOT_FOUND = 2, TPZ_ERROR_INVALID_HANDLE = 6, TPZ_ERROR_NOT_ENOUGH_MEMORY = 8, TPZ_ERROR_FILE_IN_USE = 32,
    TPZ_ERROR_INVALID_PARAMETER = 87, TPZ_ERROR_CALL_NOT_IMPLEMENTED = 120, TPZ_ERROR_INSUFFICIENT_BUFFER = 122,
    TPZ_ERROR_BUSY = 170, TPZ_ERROR_CANCELLED = 1223,
    TPZ_ERROR_UNRECOGNISED_FILE_FORMAT = 0x2000002, TPZ_ERROR_NO_CURRENT_DOCUMENT = 0x2000011,
    TPZ_ERROR_CANNOT_SAVE_MULTI_PAGE_DOCUMENT = 0x2000013, TPZ_ERROR_COMMAND_DISABLED = 0x2000019,
    TPZ_ERROR_UNLICENSED_OPERATION = 0x2000028
};

/* Success reply of a viewer message. */
#define TPZ_MESSAGE_SUCCEEDED (-1)
