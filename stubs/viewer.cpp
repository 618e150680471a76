/*
 * Stand-in for the native Trapeze engine: the licence, the viewer window and the messages that drive it
 * (properties, commands, preferences, the message bar). It is not the real engine and paints nothing.
 */
#include "notify.h"
#include "ocr.h"
#include "trapeze_codes.h"
#include <cstdlib>
#include <fstream>
#include <mutex>
#include <unistd.h>
#include <set>
#include <algorithm>

namespace {

std::recursive_mutex viewersLock;
std::map<void *, Viewer *> viewers;
std::string iniFilePath;
std::string preferencesRoot;

std::string PreferencesSection() { return preferencesRoot.empty() ? "Preferences" : preferencesRoot; }

struct PropertyInfo { int kind; bool describesDocument; };

const std::map<int, PropertyInfo> &Properties() {
    static const std::map<int, PropertyInfo> properties = {
#define TPZ_PROPERTY_ENTRY(name, code, kind, document) {code, {kind, document != 0}},
        TPZ_PROPERTIES(TPZ_PROPERTY_ENTRY)
#undef TPZ_PROPERTY_ENTRY
    };
    return properties;
}

const std::set<int> &CommandCodes() {
    static const std::set<int> codes = {TPZ_COMMAND_CODES};
    return codes;
}

int32_t Reply(int32_t result) { return result == TPZ_MESSAGE_SUCCEEDED ? Succeed(result) : Fail(result, result); }

struct ExemptionCodeActionInfo { uint8_t action; int32_t size; char *pairs; };
struct ToolPopupLocation { int16_t size; int16_t flags; const char *name; int16_t location; int16_t adjustment; };

struct FileOpenInfo { int16_t size; const char *filePath; BOOL32 readOnly; uint32_t pageNum; };
struct ResolutionScale { int32_t denominator; int32_t numerator; int16_t unit; };
struct AppendDocumentInfo { int16_t size; int16_t flags; const char *filePath; };
struct AppendDibInfo { int16_t size; uint16_t flags; void *dib; void *ocrText; int32_t ocrTextSize; };

const int16_t UnitCentimetre = 0, UnitInch = 1;

const int16_t TypeTiff = 6, TypeRxf = 15;

std::string Extension(int16_t type) {
    switch (type) {
    case 9: return ".pdf";
    case 5: return ".png";
    default: return ".tif";
    }
}

Page &CurrentPage(Viewer &viewer) { return viewer.document->pages[viewer.document->currentPage - 1]; }

/* Moves to another page, telling the host first (it may cancel) and afterwards. */
int32_t ChangePage(Viewer &viewer, int32_t page) {
    Document &document = *viewer.document;
    if (page < 1 || page > (int32_t)document.pages.size()) return TPZ_ERROR_INVALID_PARAMETER;
    PageNumbersNotification notification = {{}, document.currentPage, page};
    if (viewer.values[TPZ_PROP_CODE_ExtPageNotificationsEnabled] &&
        Notify(viewer, &notification.header, TPN_PAGE_CHANGING) == 1)
        return TPZ_ERROR_CANCELLED;
    document.currentPage = page;
    notification = {{}, notification.oldPageNum, page};
    Notify(viewer, &notification.header, TPN_PAGE_CHANGED);
    return TPZ_MESSAGE_SUCCEEDED;
}

void NotifyPages(Viewer &viewer, int32_t code, int32_t first, int32_t count) {
    PageRangeNotification notification = {{}, first, count};
    Notify(viewer, &notification.header, code);
}

int32_t SetDocumentProperty(Viewer &viewer, int code, int32_t value) {
    Document &document = *viewer.document;
    switch (code) {
    case TPZ_PROP_CODE_CurrentPageNum: return ChangePage(viewer, value);
    case TPZ_PROP_CODE_DocumentSaveType: document.saveType = (int16_t)value; return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_PROP_CODE_DocumentChanged: document.changed = value != 0; return TPZ_MESSAGE_SUCCEEDED;
    default: return TPZ_ERROR_INVALID_PARAMETER;
    }
}

int32_t GetDocumentProperty(Viewer &viewer, int code, uintptr_t lParam) {
    Document &document = *viewer.document;
    Page &page = CurrentPage(viewer);
    int32_t *value = (int32_t *)lParam;
    switch (code) {
    case TPZ_PROP_CODE_PageCount: *value = (int32_t)document.pages.size(); break;
    case TPZ_PROP_CODE_CurrentPageNum: *value = document.currentPage; break;
    case TPZ_PROP_CODE_PageWidth: *value = page.width; break;
    case TPZ_PROP_CODE_PageHeight: *value = page.height; break;
    case TPZ_PROP_CODE_Rotation: *value = page.rotation; break;
    case TPZ_PROP_CODE_DocumentTypeOfOpenFile: *value = document.type; break;
    case TPZ_PROP_CODE_DocumentSaveType: *value = document.saveType; break;
    case TPZ_PROP_CODE_DocumentChanged: *value = document.changed; break;
    case TPZ_PROP_CODE_DibSize: *(TPZ_WinPoint *)lParam = {page.width, page.height}; break;
    case TPZ_PROP_CODE_XResolution:
    case TPZ_PROP_CODE_YResolution: {
        ResolutionScale *scale = (ResolutionScale *)lParam;
        int32_t dpi = code == TPZ_PROP_CODE_XResolution ? page.xResolution : page.yResolution;
        scale->numerator = scale->unit == UnitCentimetre ? dpi * 100 : dpi;
        scale->denominator = scale->unit == UnitCentimetre ? 254 : 1;
        if (scale->unit != UnitCentimetre) scale->unit = UnitInch;
        break;
    }
    default: return GetAnnotationProperty(viewer, code, lParam) ? TPZ_MESSAGE_SUCCEEDED : TPZ_ERROR_INVALID_PARAMETER;
    }
    return TPZ_MESSAGE_SUCCEEDED;
}

/* Retrieves a document id that is not a file from the records store into a temporary file, telling the host,
   which may cancel the opening; "" when there is no such record. */
std::string Retrieve(Viewer &viewer, const std::string &id, bool &cancelled, bool &deleteTempFile) {
    std::string records = Folder("TRAPEZE_STUB_RECORDS");
    if (records.empty() || id.find('/') != std::string::npos) return "";
    std::ifstream record(records + "/" + id, std::ios::binary);
    if (!record) return "";
    char path[] = "/tmp/trapeze-record-XXXXXX";
    int file = mkstemp(path);
    if (file < 0) return "";
    close(file);
    std::ofstream(path, std::ios::binary) << record.rdbuf();
    NonFileDocRetrievedNotification notification = {{}, id.c_str(), path, 1, 0, 1};
    Notify(viewer, &notification.header, TPN_NON_FILE_DOC_RETRIEVED);
    cancelled = notification.cancel != 0;
    deleteTempFile = notification.deleteTempFile != 0;
    return path;
}

int32_t Open(Viewer &viewer, const FileOpenInfo *info) {
    if (!info || !info->filePath || !*info->filePath) return TPZ_ERROR_INVALID_PARAMETER;
    std::unique_ptr<Document> document(new Document());
    std::string path = info->filePath;
    bool cancelled = false, deleteTempFile = false;
    if (!std::ifstream(path)) {
        std::string retrieved = Retrieve(viewer, path, cancelled, deleteTempFile);
        if (!retrieved.empty()) path = retrieved;
    }
    int error = cancelled ? TPZ_ERROR_CANCELLED : ReadDocument(path, *document);
    if (cancelled && deleteTempFile) remove(path.c_str());
    if (error) return error;
    document->readOnly = info->readOnly != 0;
    if (info->pageNum >= 1 && info->pageNum <= document->pages.size()) document->currentPage = (int32_t)info->pageNum;
    viewer.document = std::move(document);
    return TPZ_MESSAGE_SUCCEEDED;
}

int32_t Append(Viewer &viewer, const char *path) {
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    if (!path) return TPZ_ERROR_INVALID_PARAMETER;
    Document appended;
    int error = ReadDocument(path, appended);
    if (error) return error;
    /* Appending is a long operation: its progress is told page by page while progress notifications are on,
       and the host may cancel it. */
    if (viewer.values[TPZ_PROP_CODE_ProgressNotifications]) {
        for (size_t i = 1; i <= appended.pages.size(); i++) {
            ProgressNotification progress = {{}, (int16_t)(100 * i / appended.pages.size()), 0};
            if (Notify(viewer, &progress.header, TPN_PROGRESS) == 1 || progress.cancel)
                return TPZ_ERROR_CANCELLED;
        }
    }
    int32_t first = (int32_t)viewer.document->pages.size() + 1;
    for (Page &page : appended.pages) viewer.document->pages.push_back(std::move(page));
    viewer.document->changed = true;
    NotifyPages(viewer, TPN_PAGES_INSERTED, first, (int32_t)appended.pages.size());
    return TPZ_MESSAGE_SUCCEEDED;
}

int32_t Write(Viewer &viewer, const char *path, int16_t type) {
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    if (!path || !*path) return TPZ_ERROR_INVALID_PARAMETER;
    int error = WriteDocument(path, type, viewer.document->pages);
    return error ? error : TPZ_MESSAGE_SUCCEEDED;
}

int32_t SaveAs(Viewer &viewer, const char *path) {
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    int16_t type = path ? DocumentTypeOfExtension(path) : -1;
    int32_t result = Write(viewer, path, type < 0 ? viewer.document->saveType : type);
    if (result != TPZ_MESSAGE_SUCCEEDED) return result;
    viewer.document->path = path;
    viewer.document->type = type < 0 ? viewer.document->saveType : type;
    viewer.document->changed = false;
    return TPZ_MESSAGE_SUCCEEDED;
}

/* Saves the document under its own path; a new one takes its title in the working folder once the Save As
   dialog is accepted. */
int32_t Save(Viewer &viewer) {
    Document &document = *viewer.document;
    if (document.readOnly) return 5; /* ERROR_ACCESS_DENIED */
    if (document.path.empty()) {
        if (DialogCancelled()) return TPZ_ERROR_CANCELLED;
        return SaveAs(viewer, (viewer.title + Extension(document.saveType)).c_str());
    }
    return SaveAs(viewer, std::string(document.path).c_str());
}

/* Writes a copy of the document into a folder, under a name that is not yet taken there. */
int32_t WriteInto(Viewer &viewer, const std::string &folder, const std::string &name) {
    std::string base = folder + "/" + (name.empty() ? "document" : name), extension = Extension(viewer.document->saveType);
    std::string path = base + extension;
    for (int n = 2; std::ifstream(path); n++) path = base + " (" + std::to_string(n) + ")" + extension;
    return Write(viewer, path.c_str(), viewer.document->saveType);
}

int32_t DeletePages(Viewer &viewer, int32_t first, int32_t last) {
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    std::vector<Page> &pages = viewer.document->pages;
    if (first < 1 || last < first || last > (int32_t)pages.size() || last - first + 1 == (int32_t)pages.size())
        return TPZ_ERROR_INVALID_PARAMETER;
    pages.erase(pages.begin() + (first - 1), pages.begin() + last);
    int32_t &current = viewer.document->currentPage;
    if (current > last) current -= last - first + 1;
    else if (current >= first) current = first <= (int32_t)pages.size() ? first : (int32_t)pages.size();
    viewer.document->changed = true;
    NotifyPages(viewer, TPN_PAGES_DELETED, first, last - first + 1);
    return TPZ_MESSAGE_SUCCEEDED;
}

int32_t AppendDib(Viewer &viewer, const AppendDibInfo *info) {
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    if (!info || !info->dib) return TPZ_ERROR_INVALID_PARAMETER;
    const uint8_t *dib = (const uint8_t *)StubGlobalLock(info->dib);
    if (!dib) return TPZ_ERROR_INVALID_HANDLE;
    Page page;
    bool ok = DibToPage(dib, page);
    StubGlobalUnlock(info->dib);
    if (!ok) return 0x2000005; /* unsupported image type */
    /* OCR text handed in with the DIB becomes the new page's text. */
    if (info->ocrText && !ReadOcrBlob(info->ocrText, page.text)) return TPZ_ERROR_INVALID_HANDLE;
    viewer.document->pages.push_back(std::move(page));
    viewer.document->changed = true;
    NotifyPages(viewer, TPN_PAGES_INSERTED, (int32_t)viewer.document->pages.size(), 1);
    return TPZ_MESSAGE_SUCCEEDED;
}

int32_t SetProperty(Viewer &viewer, int code, uintptr_t lParam) {
    auto found = Properties().find(code);
    if (found == Properties().end()) return TPZ_ERROR_INVALID_PARAMETER;
    if (found->second.describesDocument && !viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    if (found->second.describesDocument) return SetDocumentProperty(viewer, code, (int32_t)lParam);
    switch (found->second.kind) {
    case TPZ_KIND_BOOL: viewer.values[code] = (int32_t)lParam != 0; break;
    case TPZ_KIND_INT:
    case TPZ_KIND_COLOUR: viewer.values[code] = (int32_t)lParam; break;
    case TPZ_KIND_STRING:
        /* A stamp is chosen by a name the viewer offers. */
        if (code == TPZ_PROP_CODE_CurrentStamp && (!lParam ||
            std::find(viewer.stamps.begin(), viewer.stamps.end(), (const char *)lParam) == viewer.stamps.end()))
            return TPZ_ERROR_INVALID_PARAMETER;
        viewer.strings[code] = lParam ? (const char *)lParam : "";
        break;
    case TPZ_KIND_GROUPS: viewer.groups[code] = TakeGroups((const SetAnnotationGroupsInfo *)lParam); break;
    case TPZ_KIND_RECT: {
        viewer.rects[code] = *(const TPZ_WinRect *)lParam;
        NotificationHeader changed = {};
        if (code == TPZ_PROP_CODE_SelectedRectangle) Notify(viewer, &changed, TPN_IMAGE_SELECTION_CHANGED);
        break;
    }
    case TPZ_KIND_ECACTION: {
        const ExemptionCodeActionInfo *info = (const ExemptionCodeActionInfo *)lParam;
        viewer.exemptionCodeAction = info->action;
        viewer.exemptionCodePairs = info->pairs && info->size > 0 ? std::string(info->pairs, info->size) : std::string();
        break;
    }
    default: return TPZ_ERROR_INVALID_PARAMETER; /* read-only kinds */
    }
    return TPZ_MESSAGE_SUCCEEDED;
}

int32_t GetProperty(Viewer &viewer, int code, uintptr_t lParam) {
    auto found = Properties().find(code);
    if (found == Properties().end()) return TPZ_ERROR_INVALID_PARAMETER;
    if (found->second.describesDocument && !viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    if (found->second.describesDocument) return GetDocumentProperty(viewer, code, lParam);
    switch (found->second.kind) {
    case TPZ_KIND_BOOL:
    case TPZ_KIND_INT: *(int32_t *)lParam = viewer.values[code]; break;
    case TPZ_KIND_STRING: return GiveString(viewer.strings[code], (GetStringPropertyInfo *)lParam);
    case TPZ_KIND_GROUPS: return GiveGroups(viewer.groups[code], (GetAnnotationGroupsInfo *)lParam);
    case TPZ_KIND_RECT: *(TPZ_WinRect *)lParam = viewer.rects[code]; break;
    case TPZ_KIND_POINT: *(TPZ_WinPoint *)lParam = viewer.points[code]; break;
    case TPZ_KIND_ECACTION: {
        ExemptionCodeActionInfo *info = (ExemptionCodeActionInfo *)lParam;
        if (info->pairs) {
            if ((size_t)info->size < viewer.exemptionCodePairs.size()) return TPZ_ERROR_INSUFFICIENT_BUFFER;
            memcpy(info->pairs, viewer.exemptionCodePairs.data(), viewer.exemptionCodePairs.size());
        }
        info->action = viewer.exemptionCodeAction;
        info->size = (int32_t)viewer.exemptionCodePairs.size();
        break;
    }
    case TPZ_KIND_MENU:
    case TPZ_KIND_ECODES: return GetAnnotationProperty(viewer, code, lParam) ? TPZ_MESSAGE_SUCCEEDED : TPZ_ERROR_INVALID_PARAMETER;
    default: return TPZ_ERROR_INVALID_PARAMETER;
    }
    return TPZ_MESSAGE_SUCCEEDED;
}

/* The state of a command, or null for a code that is not a command. */
CommandState *Command(Viewer &viewer, int code) {
    if (!CommandCodes().count(code)) return nullptr;
    return &viewer.commands[code];
}

/* The commands that a plug-in viewer leaves to its host: the about box, help topics, the toolbar menu and the
   custom commands. */
bool IsHostCommand(int code) {
    return code == TPZ_COMMAND_ABOUT_BOX || code == TPZ_COMMAND_HELP_TOPICS || code == TPZ_COMMAND_TOOLBAR_MENU ||
           (code >= 132 && code <= 135) || (code >= 163 && code <= 166);
}

int32_t RunCommand(Viewer &viewer, int code);

int32_t ExecuteCommand(Viewer &viewer, int code) {
    CommandState *command = Command(viewer, code);
    if (!command) return TPZ_ERROR_INVALID_PARAMETER;
    if (command->removed || !command->enabled) return TPZ_ERROR_COMMAND_DISABLED;
    if (command->notifyOnly || IsHostCommand(code)) {
        CommandNotification notification = {{}, code};
        Notify(viewer, &notification.header, TPN_COMMAND);
        return TPZ_MESSAGE_SUCCEEDED;
    }
    int32_t result = RunCommand(viewer, code);
    CommandCompleteNotification complete = {{}, code, result == TPZ_MESSAGE_SUCCEEDED};
    Notify(viewer, &complete.header, TPN_COMMAND_COMPLETE);
    return result;
}

int32_t RunCommand(Viewer &viewer, int code) {
    Document *document = viewer.document.get();
    switch (code) {
    case TPZ_COMMAND_ZOOM_OUT: viewer.values[TPZ_PROP_CODE_ZoomFactor] = viewer.values[TPZ_PROP_CODE_ZoomFactor] * 4 / 5; break;
    case TPZ_COMMAND_ZOOM_IN: viewer.values[TPZ_PROP_CODE_ZoomFactor] = viewer.values[TPZ_PROP_CODE_ZoomFactor] * 5 / 4; break;
    case TPZ_COMMAND_SAVE: {
        if (!document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        int32_t result = Save(viewer);
        SaveCompletedNotification notification = {{}, result == TPZ_MESSAGE_SUCCEEDED};
        Notify(viewer, &notification.header, TPN_SAVE_COMPLETED);
        /* The command ran; whether the file was saved is told by the notification. */
        return result == TPZ_ERROR_CANCELLED ? result : TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_COMMAND_PRINT:
    case TPZ_COMMAND_PRINT_PAGES: return PrintViewer(viewer, 0, code == TPZ_COMMAND_PRINT_PAGES);
    case TPZ_COMMAND_SEND_DOCUMENT: {
        /* E-mail is a folder stand-in: the outbox of TRAPEZE_STUB_OUTBOX; with none, sending is unavailable. */
        std::string outbox = Folder("TRAPEZE_STUB_OUTBOX");
        if (outbox.empty()) return TPZ_ERROR_COMMAND_DISABLED;
        if (!document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        return WriteInto(viewer, outbox, viewer.strings[TPZ_PROP_CODE_EmailFileName]);
    }
    case TPZ_COMMAND_PREVIOUS_PAGE:
    case TPZ_COMMAND_NEXT_PAGE: {
        if (!document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        return ChangePage(viewer, document->currentPage + (code == TPZ_COMMAND_NEXT_PAGE ? 1 : -1));
    }
    case TPZ_COMMAND_ROTATE_PAGE_LEFT:
    case TPZ_COMMAND_ROTATE_PAGE_INVERT:
    case TPZ_COMMAND_ROTATE_PAGE_RIGHT: {
        if (!document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        int16_t &rotation = CurrentPage(viewer).rotation;
        rotation = (int16_t)((rotation + (code == TPZ_COMMAND_ROTATE_PAGE_LEFT ? 270 : code == TPZ_COMMAND_ROTATE_PAGE_RIGHT ? 90 : 180)) % 360);
        document->changed = true;
        break;
    }
    case TPZ_COMMAND_MOVE_PAGES: {
        /* The move dialog, accepted unchanged, moves the current page to the end. */
        if (!document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        if (DialogCancelled()) return TPZ_ERROR_CANCELLED;
        std::vector<Page> &pages = document->pages;
        Page moved = std::move(pages[document->currentPage - 1]);
        pages.erase(pages.begin() + (document->currentPage - 1));
        pages.push_back(std::move(moved));
        document->currentPage = (int32_t)pages.size();
        document->changed = true;
        PagesMovedNotification notification = {{}, 1};
        Notify(viewer, &notification.header, TPN_PAGES_MOVED);
        break;
    }
    case TPZ_COMMAND_DELETE_PAGES:
        /* The page range dialog, accepted unchanged, names the current page. */
        if (DialogCancelled()) return TPZ_ERROR_CANCELLED;
        /* fall through */
    case TPZ_COMMAND_DELETE_PAGE:
        if (!document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        return DeletePages(viewer, document->currentPage, document->currentPage);
    default: {
        static const std::map<int, int> panes = {{TPZ_COMMAND_VIEW_TOOLBAR, TPZ_PROP_CODE_ToolbarVisible},
            {TPZ_COMMAND_VIEW_THUMBNAILS, TPZ_PROP_CODE_ThumbnailPaneVisible}, {TPZ_COMMAND_VIEW_STATUS_BAR, TPZ_PROP_CODE_StatusBarVisible}};
        /* The annotation tool commands and the tools (ImageTool) they choose. */
        static const std::map<int, int> tools = {{44, 3}, {82, 26}, {89, 7}, {90, 8}, {91, 9}, {92, 10}, {93, 11},
            {97, 15}, {99, 25}, {100, 17}, {101, 18}, {102, 19}, {115, 27}, {116, 28}, {117, 29}, {118, 30}, {124, 32},
            {155, 34}, {168, 35}};
        auto pane = panes.find(code);
        auto tool = tools.find(code);
        if (pane != panes.end()) viewer.values[pane->second] = !viewer.values[pane->second];
        else if (tool != tools.end()) viewer.values[TPZ_PROP_CODE_CurrentTool] = tool->second;
        else return TPZ_ERROR_CALL_NOT_IMPLEMENTED; /* a command the stand-in does not carry out */
        break;
    }
    }
    return TPZ_MESSAGE_SUCCEEDED;
}

int32_t HandleMessage(Viewer &viewer, int32_t message, uintptr_t wParam, uintptr_t lParam) {
    CommandState *command;
    switch (message) {
    case TPZ_MSG_SetProperty: return SetProperty(viewer, (int32_t)wParam, lParam);
    case TPZ_MSG_GetProperty: return GetProperty(viewer, (int32_t)wParam, lParam);
    case TPZ_MSG_ExecuteCommand: return ExecuteCommand(viewer, (int32_t)wParam);
    case TPZ_MSG_EnableCommand:
        if (!(command = Command(viewer, (int32_t)wParam)) || command->removed) return TPZ_ERROR_INVALID_PARAMETER;
        command->enabled = true;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_DisableCommand:
        if (!(command = Command(viewer, (int32_t)wParam)) || command->removed) return TPZ_ERROR_INVALID_PARAMETER;
        if (!command->enabled) return TPZ_ERROR_COMMAND_DISABLED;
        command->enabled = false;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_RemoveCommand:
        if (!(command = Command(viewer, (int32_t)wParam))) return TPZ_ERROR_INVALID_PARAMETER;
        command->removed = true;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_CommandEnabled:
        if (!(command = Command(viewer, (int32_t)wParam))) return TPZ_ERROR_INVALID_PARAMETER;
        *(int32_t *)lParam = command->enabled && !command->removed;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SetNotifyOnly:
        if (!(command = Command(viewer, (int32_t)wParam))) return TPZ_ERROR_INVALID_PARAMETER;
        command->notifyOnly = true;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SetCheckState:
        return Command(viewer, (int32_t)wParam) ? TPZ_MESSAGE_SUCCEEDED : TPZ_ERROR_INVALID_PARAMETER;
    case TPZ_MSG_OpenFile: {
        int32_t result = Open(viewer, (const FileOpenInfo *)lParam);
        NotificationHeader opened = {};
        if (result == TPZ_MESSAGE_SUCCEEDED) Notify(viewer, &opened, TPN_DOCUMENT_OPENED);
        return result;
    }
    case TPZ_MSG_CloseFile:
        if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        if ((int32_t)wParam != 0 && viewer.document->changed) {
            /* "Save changes?" */
            if (DialogCancelled()) return TPZ_ERROR_CANCELLED;
            int32_t saved = Save(viewer);
            if (saved != TPZ_MESSAGE_SUCCEEDED) return saved;
        }
        viewer.document.reset();
        {
            NotificationHeader closed = {};
            Notify(viewer, &closed, TPN_DOCUMENT_CLOSED);
        }
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_ToggleRxfTiff:
        if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        if (viewer.document->type != TypeTiff && viewer.document->type != TypeRxf) return 0x2000005; /* unsupported */
        viewer.document->type = viewer.document->type == TypeTiff ? TypeRxf : TypeTiff;
        viewer.document->saveType = viewer.document->type;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_IsTrimConfigured:
        *(int32_t *)lParam = !Folder("TRAPEZE_STUB_RECORDS").empty();
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SaveAsTrim: {
        /* The records store is a folder stand-in: TRAPEZE_STUB_RECORDS; a new record is a copy in it. */
        std::string records = Folder("TRAPEZE_STUB_RECORDS");
        if (records.empty()) return TPZ_ERROR_CALL_NOT_IMPLEMENTED;
        if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        if (DialogCancelled()) return TPZ_ERROR_CANCELLED;
        int32_t result = WriteInto(viewer, records, "record");
        return result == TPZ_MESSAGE_SUCCEEDED ? 0 : result;
    }
    case TPZ_MSG_CreateTiff:
        viewer.title = lParam ? (const char *)lParam : "";
        viewer.document.reset(new Document());
        viewer.document->type = viewer.document->saveType = 6; /* TIFF */
        viewer.document->pages.resize(1);
        viewer.document->pages[0] = Page{1700, 2200, 200, 200, 0, std::vector<uint8_t>((size_t)1700 * 2200 * 3, 0xFF)};
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SaveAs: return SaveAs(viewer, (const char *)lParam);
    case TPZ_MSG_WriteFile:
        return viewer.document ? Write(viewer, (const char *)lParam, viewer.document->saveType) : TPZ_ERROR_NO_CURRENT_DOCUMENT;
    case TPZ_MSG_WriteFileAsType: return Write(viewer, (const char *)lParam, (int16_t)wParam);
    case TPZ_MSG_AppendDocument: return Append(viewer, (const char *)lParam);
    case TPZ_MSG_AppendDocumentEx: return lParam ? Append(viewer, ((const AppendDocumentInfo *)lParam)->filePath) : TPZ_ERROR_INVALID_PARAMETER;
    case TPZ_MSG_DeletePages: return DeletePages(viewer, (int32_t)wParam, (int32_t)lParam);
    case TPZ_MSG_GetDIB:
        if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        *(void **)lParam = PageToDib(CurrentPage(viewer));
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_AppendDIB: return AppendDib(viewer, (const AppendDibInfo *)lParam);
    case TPZ_MSG_DisplayPrintDialog: return PrintViewer(viewer, (uint32_t)wParam, false);
    case TPZ_MSG_SetMessageBarText: {
        /* Disabled by the flag, the bar stays so until it is enabled again: no flag and no text. */
        if ((int32_t)wParam & 1) viewer.messageBarDisabled = true;
        else if (!lParam) viewer.messageBarDisabled = false;
        viewer.messageBarShown = lParam != 0 && !viewer.messageBarDisabled;
        /* The host is told of the new status text and may replace it in the buffer. */
        char text[256] = {0};
        strncpy(text, lParam ? (const char *)lParam : "", sizeof text - 1);
        StatusTextNotification notification = {{}, 0, 0, text, (int32_t)sizeof text};
        if (viewer.messageBarShown) Notify(viewer, &notification.header, TPN_STATUS_TEXT_ANSI);
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_SetToolPopupLocation: {
        const ToolPopupLocation *location = (const ToolPopupLocation *)lParam;
        return location && location->name ? TPZ_MESSAGE_SUCCEEDED : TPZ_ERROR_INVALID_PARAMETER;
    }
    case TPZ_MSG_SetPreference:
        if (!wParam || !lParam) return TPZ_ERROR_INVALID_PARAMETER;
        viewer.preferences[(const char *)wParam] = *(const TPZ_Variant *)lParam;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_GetPreference: {
        if (!wParam || !lParam) return TPZ_ERROR_INVALID_PARAMETER;
        auto found = viewer.preferences.find((const char *)wParam);
        if (found != viewer.preferences.end()) { *(TPZ_Variant *)lParam = found->second; return TPZ_MESSAGE_SUCCEEDED; }
        /* One written earlier is read back from the INI file. */
        char16_t text[64];
        if (iniFilePath.empty() || !GetPrivateProfileString(Widen(PreferencesSection()).c_str(), Widen((const char *)wParam).c_str(),
                                                           u"", text, 64, Widen(iniFilePath).c_str()))
            return TPZ_ERROR_FILE_NOT_FOUND;
        TPZ_Variant *value = (TPZ_Variant *)lParam;
        std::string written = Narrow(text);
        value->vt = (uint16_t)atoi(written.c_str());
        value->value = atoll(written.substr(written.find(',') + 1).c_str());
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_WritePrefs:
        /* The preferences are written to the INI file, in the section of the preferences root: "type,value". */
        if (iniFilePath.empty()) return TPZ_MESSAGE_SUCCEEDED;
        for (const auto &preference : viewer.preferences) {
            std::string value = std::to_string(preference.second.vt) + "," + std::to_string(preference.second.value);
            if (!WritePrivateProfileString(Widen(PreferencesSection()).c_str(), Widen(preference.first).c_str(),
                                           Widen(value).c_str(), Widen(iniFilePath).c_str()))
                return errno;
        }
        return TPZ_MESSAGE_SUCCEEDED;
    default: return HandleAnnotationMessage(viewer, message, wParam, lParam);
    }
}

} // namespace

/* Answers the two-pass string protocol: first the size with its null, then the text. */
int32_t GiveString(const std::string &value, GetStringPropertyInfo *info) {
    if (!info) return TPZ_ERROR_INVALID_PARAMETER;
    if (!info->buffer) { info->sizeInChars = (int32_t)value.size() + 1; return TPZ_MESSAGE_SUCCEEDED; }
    if (info->sizeInChars <= 0) return TPZ_ERROR_INSUFFICIENT_BUFFER;
    size_t count = value.size() < (size_t)info->sizeInChars - 1 ? value.size() : (size_t)info->sizeInChars - 1;
    memcpy(info->buffer, value.data(), count);
    info->buffer[count] = 0;
    return TPZ_MESSAGE_SUCCEEDED;
}

/* Answers the two-pass groups protocol: first the count and size, then the names, each ended by a null. */
int32_t GiveGroups(const std::vector<std::string> &names, GetAnnotationGroupsInfo *info) {
    if (!info) return TPZ_ERROR_INVALID_PARAMETER;
    std::string packed;
    for (const std::string &name : names) { packed += name; packed += '\0'; }
    info->groupCount = (int32_t)names.size();
    if (!info->groupsBuffer) { info->sizeInChars = (int32_t)packed.size() + 1; return TPZ_MESSAGE_SUCCEEDED; }
    if ((size_t)info->sizeInChars < packed.size()) return TPZ_ERROR_INSUFFICIENT_BUFFER;
    memcpy(info->groupsBuffer, packed.data(), packed.size());
    return TPZ_MESSAGE_SUCCEEDED;
}

std::vector<std::string> TakeGroups(const SetAnnotationGroupsInfo *info) {
    std::vector<std::string> names;
    const char *name = info->groupNames;
    for (int32_t i = 0; name && i < info->groupCount; i++) { names.push_back(name); name += strlen(name) + 1; }
    return names;
}

/* The engine's dialogs answer as a user who accepts them unchanged, or Cancel when TRAPEZE_STUB_DIALOGS=cancel. */
bool DialogCancelled() {
    const char *answer = getenv("TRAPEZE_STUB_DIALOGS");
    return answer && !strcmp(answer, "cancel");
}


Viewer *FindViewer(void *window) {
    std::lock_guard<std::recursive_mutex> guard(viewersLock);
    auto found = viewers.find(window);
    return found == viewers.end() ? nullptr : found->second;
}

/* The licence server of this stand-in always refuses. */
TPZ_EXPORT BOOL32 SetTrapezeLicense(const char *, const char *, const char *) {
    return Fail(TPZ_ERROR_UNLICENSED_OPERATION, 0);
}

TPZ_EXPORT BOOL32 SetTrapezeIniFile(const char *path) {
    if (!path) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    iniFilePath = path;
    return Succeed(1);
}

TPZ_EXPORT BOOL32 SetTrapezeWindowPrefsRoot(const char *root) {
    if (!root) return Fail(TPZ_ERROR_INVALID_PARAMETER, 0);
    preferencesRoot = root;
    return Succeed(1);
}

TPZ_EXPORT void *CreateTrapezeWindow(uint32_t, int32_t, int32_t, int32_t, int32_t, void *parent, int32_t) {
    std::lock_guard<std::recursive_mutex> guard(viewersLock);
    if (!parent) return Fail(1400, (void *)nullptr); /* ERROR_INVALID_WINDOW_HANDLE */
    void *window = malloc(1);
    Viewer *viewer = new Viewer();
    viewer->window = window;
    viewer->parent = parent;
    viewer->values[TPZ_PROP_CODE_ZoomFactor] = 10000;
    LoadStamps(*viewer, nullptr);
    viewers[window] = viewer;
    return Succeed(window);
}

TPZ_EXPORT BOOL32 DestroyTrapezeWindow(void *window) {
    std::lock_guard<std::recursive_mutex> guard(viewersLock);
    auto found = viewers.find(window);
    if (found == viewers.end()) return Fail(1400, 0);
    delete found->second;
    viewers.erase(found);
    return Succeed(1);
}

TPZ_EXPORT int32_t SendMessage(void *window, int32_t message, uintptr_t wParam, uintptr_t lParam) {
    Viewer *viewer = FindViewer(window);
    if (!viewer) return Fail(1400, 0);
    return Reply(HandleMessage(*viewer, message, wParam, lParam));
}
