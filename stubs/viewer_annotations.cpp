/*
 * Stand-in for the native Trapeze engine: the viewer's annotations of the current page, their groups,
 * exemption codes and stamps. It paints nothing; the host's messages and the mouse messages sent to the viewer
 * window do the work. Part of the plain stand-in in stubs/, not the real engine.
 */
#include "notify.h"
#include "trapeze_codes.h"
#include <algorithm>
#include <dlfcn.h>
#include <fstream>

namespace {

struct AnnotationNotification { NotificationHeader header; int32_t annotationNum; };
struct ExemptionCodeActionNotification { NotificationHeader header; int32_t annotationNum; int32_t action; };
struct ContextMenuNotification { NotificationHeader header; int32_t mouseX, mouseY; uint8_t pane; };
struct AnnotationPropertyInfo { uint32_t annotationNo; const char *property; const TPZ_Variant *value; };
struct SystemTime { uint16_t year, month, dayOfWeek, day, hour, minute, second, milliseconds; };

enum { ActionShowAddMenu = 0, ActionFromSettings = 1, ActionShowDialog = 2, ActionMostRecent = 3 };
enum { SelectDeselect = 1, SelectExtend = 2 };
enum { DisplayNormal = 0, DisplayHidden = 2 };
enum { TypePicture = 4, TypeRectangleText = 6, TypeUnknown = 127 };
const int32_t Several = -1, FirstStampId = 2000, VariantBool = 0x0B;
enum { WmMouseMove = 0x200, WmLButtonDown = 0x201, WmLButtonUp = 0x202, WmLButtonDblClk = 0x203, WmRButtonUp = 0x205 };
const int32_t MkLButton = 1, SizingHandle = 4, ImagePane = 1;

Annotations *PageAnnotations(Viewer &viewer) {
    if (!viewer.document) return nullptr;
    return &viewer.document->pages[viewer.document->currentPage - 1].annotations;
}

Annotation *Find(Viewer &viewer, intptr_t annotationNum) {
    Annotations *annotations = PageAnnotations(viewer);
    if (!annotations || annotationNum < 0 || annotationNum >= (intptr_t)annotations->size()) return nullptr;
    return &(*annotations)[annotationNum];
}

/* A change to one annotation (or several, -1): recorded, and the host told; with no handler for several, it
   is told of each. */
void Changed(Viewer &viewer, int32_t annotationNum) {
    viewer.document->changed = true;
    Annotations &annotations = *PageAnnotations(viewer);
    if (viewer.values[TPZ_PROP_CODE_AnnotationTimesEnabled])
        for (size_t i = 0; i < annotations.size(); i++)
            if (annotationNum == Several || (int32_t)i == annotationNum) annotations[i].modified = AnnotationNow();
    AnnotationNotification notification = {{}, annotationNum};
    if (Notify(viewer, &notification.header, TPN_ANNOTATION_CHANGED) == 1 && annotationNum == Several)
        for (size_t i = 0; i < annotations.size(); i++) {
            notification = {{}, (int32_t)i};
            Notify(viewer, &notification.header, TPN_ANNOTATION_CHANGED);
        }
}

/* The first code/description pair of a set of pairs. */
std::string FirstPair(const std::string &pairs) {
    size_t code = pairs.find('\0');
    if (code == std::string::npos) return "";
    size_t description = pairs.find('\0', code + 1);
    return description == std::string::npos ? pairs : pairs.substr(0, description + 1);
}

void SetCodes(Viewer &viewer, Annotation &annotation, const std::string &codes) {
    annotation.exemptionCodes = codes;
    if (!codes.empty()) viewer.mostRecentCodes = codes;
}

/* A redaction added while exemption code notifications are on gets the codes of the automatic action, which
   the host may change first. The dialog and the menu, accepted unchanged, offer the most recent codes. */
void AddAutoExemptionCodes(Viewer &viewer, int32_t annotationNum) {
    ExemptionCodeActionNotification notification = {{}, annotationNum, viewer.exemptionCodeAction};
    Notify(viewer, &notification.header, TPN_ADDING_AUTO_EXEMPTION_CODES);
    std::string codes;
    switch (notification.action) {
    case ActionFromSettings: codes = NormalPairs(viewer.exemptionCodePairs); break;
    case ActionMostRecent: codes = viewer.mostRecentCodes; break;
    case ActionShowDialog: codes = DialogCancelled() ? "" : viewer.mostRecentCodes; break;
    case ActionShowAddMenu: codes = DialogCancelled() ? "" : FirstPair(viewer.mostRecentCodes); break;
    default: break; /* no exemption codes */
    }
    Annotation *annotation = Find(viewer, annotationNum);
    if (annotation && !codes.empty()) SetCodes(viewer, *annotation, codes);
}

/* The topmost annotation of the current page under a point, or -1. */
int32_t AnnotationAt(Viewer &viewer, TPZ_WinPoint point) {
    Annotations &annotations = *PageAnnotations(viewer);
    for (int32_t i = (int32_t)annotations.size() - 1; i >= 0; i--) {
        const TPZ_WinRect &r = annotations[i].rect;
        if (point.x >= r.left && point.x < r.right && point.y >= r.top && point.y < r.bottom) return i;
    }
    return -1;
}

int32_t Notice(Viewer &viewer, int32_t code, int32_t annotationNum) {
    AnnotationNotification notification = {{}, annotationNum};
    return (int32_t)Notify(viewer, &notification.header, code);
}

/* What only a mouse does, from the mouse messages a real window gets (points in page pixels): pressing the left
   button on an annotation selects it, and moving with it held drags the annotation, or sizes it from its
   bottom-right corner, once the host agrees; a double click edits it; the right button asks for the context menu. */
int32_t Mouse(Viewer &viewer, int32_t message, uintptr_t wParam, uintptr_t lParam) {
    TPZ_WinPoint point = {(int16_t)(lParam & 0xFFFF), (int16_t)((lParam >> 16) & 0xFFFF)};
    auto &gesture = viewer.gesture;
    if (message == WmRButtonUp) {
        ContextMenuNotification notification = {{}, point.x, point.y, ImagePane};
        if (viewer.values[TPZ_PROP_CODE_ImageContextMenuEnabled]) Notify(viewer, &notification.header, TPN_CONTEXT_MENU);
        return 0;
    }
    if (!viewer.document) return 0;
    int32_t under = AnnotationAt(viewer, point);
    Annotation *annotation = Find(viewer, gesture.annotation);
    switch (message) {
    case WmLButtonDown:
        gesture = {};
        gesture.annotation = under;
        if (under < 0) return 0;
        for (Annotation &other : *PageAnnotations(viewer)) other.selected = false;
        annotation = Find(viewer, under);
        annotation->selected = true;
        gesture.from = point;
        gesture.rect = annotation->rect;
        gesture.sizing = point.x >= annotation->rect.right - SizingHandle && point.y >= annotation->rect.bottom - SizingHandle;
        return 0;
    case WmMouseMove:
        if (!annotation || !(wParam & MkLButton) || gesture.cancelled) return 0;
        if (!gesture.started) {
            gesture.started = true;
            gesture.cancelled = Notice(viewer, gesture.sizing ? TPN_ANNOTATION_SIZING : TPN_ANNOTATION_BEGIN_DRAG, gesture.annotation) == 1;
            if (gesture.cancelled) return 0;
        }
        if (gesture.sizing) {
            annotation->rect.right = std::max(point.x, gesture.rect.left + 1);
            annotation->rect.bottom = std::max(point.y, gesture.rect.top + 1);
        } else {
            int32_t dx = point.x - gesture.from.x, dy = point.y - gesture.from.y;
            annotation->rect = {gesture.rect.left + dx, gesture.rect.top + dy, gesture.rect.right + dx, gesture.rect.bottom + dy};
        }
        return 0;
    case WmLButtonUp: {
        bool moved = annotation && gesture.started && !gesture.cancelled;
        int32_t moving = gesture.annotation;
        gesture = {};
        if (moved) Changed(viewer, moving);
        return 0;
    }
    default: /* a double click */
        if (under >= 0 && Notice(viewer, TPN_ANNOTATION_EDITING, under) != 1) Changed(viewer, under);
        return 0;
    }
}

int32_t Insert(Viewer &viewer, int32_t typeCode, const void *info) {
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    Annotation annotation;
    if (!AnnotationFromInfo(typeCode, info, annotation)) return TPZ_ERROR_INVALID_PARAMETER;
    if (!viewer.values[TPZ_PROP_CODE_AnnotationTimesEnabled]) annotation.created.clear();
    annotation.groups = viewer.groups[TPZ_PROP_CODE_NewAnnotationGroups];
    Annotations &annotations = *PageAnnotations(viewer);
    annotations.push_back(annotation);
    int32_t annotationNum = (int32_t)annotations.size() - 1;
    viewer.lastAddedAnnotation = annotationNum;
    viewer.document->changed = true;
    if (!annotation.exemptionCodes.empty()) viewer.mostRecentCodes = annotation.exemptionCodes;
    AnnotationNotification created = {{}, annotationNum};
    Notify(viewer, &created.header, TPN_ANNOTATION_CREATED);
    if (annotation.xmlType == TPZ_XML_REDACTION && annotation.exemptionCodes.empty() &&
        viewer.values[TPZ_PROP_CODE_ExemptionCodeNotifications])
        AddAutoExemptionCodes(viewer, annotationNum);
    return TPZ_MESSAGE_SUCCEEDED;
}

/* Deletes a group from one page: the host is asked first, about the one annotation of the current page or
   about several (-1), and may cancel; asked about several with no handler for them, it is asked about each. */
void DeleteGroupOnPage(Viewer &viewer, int32_t pageNum, const std::string &group) {
    Annotations &annotations = viewer.document->pages[pageNum - 1].annotations;
    std::vector<bool> doomed(annotations.size());
    std::vector<int32_t> numbers;
    for (size_t i = 0; i < annotations.size(); i++)
        if (std::find(annotations[i].groups.begin(), annotations[i].groups.end(), group) != annotations[i].groups.end()) {
            doomed[i] = true;
            numbers.push_back((int32_t)i);
        }
    if (numbers.empty()) return;
    bool current = pageNum == viewer.document->currentPage;
    AnnotationNotification deleting = {{}, current && numbers.size() == 1 ? numbers[0] : Several};
    intptr_t reply = Notify(viewer, &deleting.header, TPN_ANNOTATION_DELETING);
    if (reply == 1) return;
    if (reply == 2)
        for (int32_t number : numbers) {
            deleting = {{}, number};
            doomed[number] = Notify(viewer, &deleting.header, TPN_ANNOTATION_DELETING) != 1;
        }
    Annotations kept;
    for (size_t i = 0; i < annotations.size(); i++)
        if (!doomed[i]) kept.push_back(annotations[i]);
    if (kept.size() != annotations.size()) viewer.document->changed = true;
    annotations = kept;
}

int32_t DeleteGroup(Viewer &viewer, int32_t pageNum, const char *group) {
    if (!viewer.document) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    if (viewer.gesture.started && !viewer.gesture.cancelled) return TPZ_ERROR_BUSY; /* an annotation is being dragged */
    int32_t count = (int32_t)viewer.document->pages.size();
    if (!group || pageNum < -1 || pageNum > count) return TPZ_ERROR_INVALID_PARAMETER;
    if (pageNum == -1)
        for (int32_t page = 1; page <= count; page++) DeleteGroupOnPage(viewer, page, group);
    else
        DeleteGroupOnPage(viewer, pageNum == 0 ? viewer.document->currentPage : pageNum, group);
    return TPZ_MESSAGE_SUCCEEDED;
}

int32_t GiveTime(const std::string &time, SystemTime *result) {
    if (time.empty()) return TPZ_ERROR_CANCELLED; /* the annotation has no such time */
    struct tm parts = {};
    if (!result || !strptime(time.c_str(), "%Y-%m-%d %H:%M:%S", &parts)) return TPZ_ERROR_INVALID_PARAMETER;
    time_t seconds = timegm(&parts);
    gmtime_r(&seconds, &parts);
    *result = {(uint16_t)(parts.tm_year + 1900), (uint16_t)(parts.tm_mon + 1), (uint16_t)parts.tm_wday, (uint16_t)parts.tm_mday,
               (uint16_t)parts.tm_hour, (uint16_t)parts.tm_min, (uint16_t)parts.tm_sec, 0};
    return TPZ_MESSAGE_SUCCEEDED;
}

/* Puts a set of pairs into the caller's exemption codes, freeing the handle it replaces. */
void GiveCodes(const std::string &pairs, TPZ_ExemptionCodes *codes) {
    if (codes->hCodeDescriptionPairs) StubGlobalFree(codes->hCodeDescriptionPairs);
    std::string packed = pairs + std::string(1, '\0');
    codes->hCodeDescriptionPairs = StubGlobalFromBytes(packed.data(), packed.size());
}

std::vector<std::string> ReadStamps(const std::string &path, bool &found) {
    std::vector<std::string> stamps;
    std::ifstream file(path);
    found = (bool)file;
    std::string line;
    while (std::getline(file, line)) {
        if (!line.empty() && line.back() == '\r') line.pop_back();
        if (!line.empty() && line[0] != '#') stamps.push_back(line);
    }
    return stamps;
}

} // namespace

int32_t LoadStamps(Viewer &viewer, const char *sharedFile) {
    Dl_info library;
    std::string beside;
    if (dladdr((void *)&LoadStamps, &library) && library.dli_fname) {
        beside = library.dli_fname;
        beside = beside.substr(0, beside.find_last_of('/') + 1) + "stamps.txt";
    }
    bool found;
    std::vector<std::string> stamps = ReadStamps(beside, found);
    if (sharedFile) {
        std::vector<std::string> shared = ReadStamps(sharedFile, found);
        if (!found) return TPZ_ERROR_FILE_NOT_FOUND;
        stamps.insert(stamps.end(), shared.begin(), shared.end());
    }
    viewer.stamps = stamps;
    return TPZ_MESSAGE_SUCCEEDED;
}

bool GetAnnotationProperty(Viewer &viewer, int code, uintptr_t lParam) {
    Annotations *annotations = PageAnnotations(viewer);
    switch (code) {
    case TPZ_PROP_CODE_CurrentPageAnnotationCount: *(int32_t *)lParam = (int32_t)annotations->size(); return true;
    case TPZ_PROP_CODE_AnnotationGroupCount: *(int32_t *)lParam = (int32_t)GroupsOf(*annotations).size(); return true;
    case TPZ_PROP_CODE_LastAddedAnnotationNum: *(int32_t *)lParam = viewer.lastAddedAnnotation; return true;
    case TPZ_PROP_CODE_MostRecentExemptionCodes: GiveCodes(viewer.mostRecentCodes, (TPZ_ExemptionCodes *)lParam); return true;
    case TPZ_PROP_CODE_StampMenu: {
        std::vector<StubMenuItem> items;
        for (size_t i = 0; i < viewer.stamps.size(); i++)
            items.push_back({viewer.stamps[i], FirstStampId + (int32_t)i, nullptr, false,
                             viewer.stamps[i] == viewer.strings[TPZ_PROP_CODE_CurrentStamp]});
        *(void **)lParam = StubCreateMenu(items);
        return true;
    }
    default: return false;
    }
}

int32_t HandleAnnotationMessage(Viewer &viewer, int32_t message, uintptr_t wParam, uintptr_t lParam) {
    /* Messages that need no document. */
    switch (message) {
    case WmMouseMove: case WmLButtonDown: case WmLButtonUp: case WmLButtonDblClk: case WmRButtonUp:
        return Mouse(viewer, message, wParam, lParam);
    case TPZ_MSG_WmCommand: {
        /* A stamp chosen by its id: 0 when it is chosen. */
        intptr_t index = (int16_t)wParam - FirstStampId;
        if (index < 0 || index >= (intptr_t)viewer.stamps.size()) return TPZ_ERROR_INVALID_PARAMETER;
        viewer.strings[TPZ_PROP_CODE_CurrentStamp] = viewer.stamps[index];
        return 0;
    }
    case TPZ_MSG_ReloadStamps: return LoadStamps(viewer, (const char *)lParam);
    case TPZ_MSG_ShowPreferencesPanes:
    case TPZ_MSG_AnnotationTypePreferencesDialog:
    case TPZ_MSG_ShowThumbnailSizePrefDialog:
    case TPZ_MSG_ExemptionCodesDialog: return DialogCancelled() ? TPZ_ERROR_CANCELLED : TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_ShowExemptionCodeMenu: {
        /* The menu offers the most recent codes; choosing the first puts it in the caller's structure. */
        TPZ_ExemptionCodes *codes = (TPZ_ExemptionCodes *)lParam;
        if (!codes) return TPZ_ERROR_INVALID_PARAMETER;
        if (DialogCancelled() || viewer.mostRecentCodes.empty()) return TPZ_ERROR_CANCELLED;
        GiveCodes(FirstPair(viewer.mostRecentCodes), codes);
        return TPZ_MESSAGE_SUCCEEDED;
    }
    default: break;
    }
    if (!viewer.document) {
        switch (message) {
        case TPZ_MSG_InsertAnnotation: case TPZ_MSG_SelectAnnotation: case TPZ_MSG_SetAnnotationDisplayMode:
        case TPZ_MSG_IsAnnotationSelected: case TPZ_MSG_SetAnnotationProperty: case TPZ_MSG_GetAnnotationText:
        case TPZ_MSG_GetAnnotationType: case TPZ_MSG_GetAnnotationBoundingRectangle: case TPZ_MSG_GetAnnotationCreationTime:
        case TPZ_MSG_GetAnnotationModifyTime: case TPZ_MSG_GetAnnotations: case TPZ_MSG_SetAnnotations: case TPZ_MSG_SetGroups:
        case TPZ_MSG_GetGroups: case TPZ_MSG_GetGroup: case TPZ_MSG_DeleteGroup: case TPZ_MSG_GetDisplayBackColour:
        case TPZ_MSG_SetDisplayBackColour: case TPZ_MSG_SetExemptionCodes: case TPZ_MSG_GetExemptionCodes:
        case TPZ_MSG_IsPageRedacted:
            return TPZ_ERROR_NO_CURRENT_DOCUMENT;
        default: return HandleTextMessage(viewer, message, wParam, lParam);
        }
    }
    Annotations &annotations = *PageAnnotations(viewer);
    Annotation *annotation = Find(viewer, (int32_t)wParam);
    switch (message) {
    case TPZ_MSG_InsertAnnotation: return Insert(viewer, (int32_t)wParam, (const void *)lParam);
    case TPZ_MSG_DeleteGroup: return DeleteGroup(viewer, (int32_t)wParam, (const char *)lParam);
    case TPZ_MSG_GetGroup: {
        std::vector<std::string> groups = GroupsOf(annotations);
        if ((int32_t)wParam < 0 || (int32_t)wParam >= (int32_t)groups.size()) return TPZ_ERROR_INVALID_PARAMETER;
        return GiveString(groups[(int32_t)wParam], (GetStringPropertyInfo *)lParam);
    }
    case TPZ_MSG_GetAnnotations: {
        AnnotationSet *set = NewAnnotationSet(annotations);
        *(int32_t *)wParam = AnnotationSetSize(set);
        *(void **)lParam = set;
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_SetAnnotations: {
        AnnotationSet *set = FindAnnotationSet((void *)lParam);
        if (!set && lParam) return TPZ_ERROR_INVALID_HANDLE;
        annotations = set ? set->annotations : Annotations();
        Changed(viewer, Several);
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_IsPageRedacted: {
        int32_t pageNum = (int32_t)wParam == -1 ? viewer.document->currentPage : (int32_t)wParam;
        if (pageNum < 1 || pageNum > (int32_t)viewer.document->pages.size()) return TPZ_ERROR_INVALID_PARAMETER;
        const Annotations &page = viewer.document->pages[pageNum - 1].annotations;
        *(int32_t *)lParam = std::any_of(page.begin(), page.end(), [](const Annotation &a) { return a.xmlType == TPZ_XML_REDACTION; });
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_SelectAnnotation: case TPZ_MSG_IsAnnotationSelected: case TPZ_MSG_SetAnnotationDisplayMode:
    case TPZ_MSG_SetAnnotationProperty: case TPZ_MSG_GetAnnotationText: case TPZ_MSG_GetAnnotationType:
    case TPZ_MSG_GetAnnotationBoundingRectangle: case TPZ_MSG_GetAnnotationCreationTime: case TPZ_MSG_GetAnnotationModifyTime:
    case TPZ_MSG_SetGroups: case TPZ_MSG_GetGroups: case TPZ_MSG_GetDisplayBackColour: case TPZ_MSG_SetDisplayBackColour:
    case TPZ_MSG_SetExemptionCodes: case TPZ_MSG_GetExemptionCodes:
        break;
    default: return HandleTextMessage(viewer, message, wParam, lParam);
    }
    /* Messages about one annotation of the current page, numbered from 0. */
    if (!annotation) return TPZ_ERROR_INVALID_PARAMETER;
    switch (message) {
    case TPZ_MSG_SelectAnnotation:
        if ((int32_t)lParam & SelectDeselect) { annotation->selected = false; return TPZ_MESSAGE_SUCCEEDED; }
        if (!annotation->selectable) return TPZ_ERROR_INVALID_PARAMETER;
        if (!((int32_t)lParam & SelectExtend)) for (Annotation &other : annotations) other.selected = false;
        annotation->selected = true;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_IsAnnotationSelected: *(int32_t *)lParam = annotation->selected; return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SetAnnotationDisplayMode:
        /* Only an annotation that can be selected can be shown mixed or hidden. */
        if ((int32_t)lParam < DisplayNormal || (int32_t)lParam > DisplayHidden) return TPZ_ERROR_INVALID_PARAMETER;
        if ((int32_t)lParam != DisplayNormal && !annotation->selectable) return TPZ_ERROR_INVALID_PARAMETER;
        annotation->displayMode = (int32_t)lParam;
        Changed(viewer, (int32_t)wParam);
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SetAnnotationProperty: {
        const AnnotationPropertyInfo *info = (const AnnotationPropertyInfo *)lParam;
        if (!info || !info->property || !info->value) return TPZ_ERROR_INVALID_PARAMETER;
        int32_t value = info->value->vt == VariantBool ? (int16_t)info->value->value != 0 : (int32_t)info->value->value;
        annotation->properties[info->property] = value;
        if (!strcmp(info->property, "Selectable")) annotation->selectable = value != 0;
        Changed(viewer, (int32_t)wParam);
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_GetAnnotationText: return GiveString(annotation->text, (GetStringPropertyInfo *)lParam);
    case TPZ_MSG_GetAnnotationType:
        *(uint8_t *)lParam = annotation->xmlType == TPZ_XML_PICTURE ? TypePicture
                             : annotation->xmlType == TPZ_XML_RECTANGLE ? TypeRectangleText : TypeUnknown;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_GetAnnotationBoundingRectangle: *(TPZ_WinRect *)lParam = annotation->rect; return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_GetAnnotationCreationTime: return GiveTime(annotation->created, (SystemTime *)lParam);
    case TPZ_MSG_GetAnnotationModifyTime: return GiveTime(annotation->modified, (SystemTime *)lParam);
    case TPZ_MSG_SetGroups:
        if (!lParam) return TPZ_ERROR_INVALID_PARAMETER;
        annotation->groups = TakeGroups((const SetAnnotationGroupsInfo *)lParam);
        Changed(viewer, (int32_t)wParam);
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_GetGroups: return GiveGroups(annotation->groups, (GetAnnotationGroupsInfo *)lParam);
    case TPZ_MSG_GetDisplayBackColour:
    case TPZ_MSG_SetDisplayBackColour:
        /* A picture has no display background colour. */
        if (annotation->xmlType == TPZ_XML_PICTURE) return TPZ_ERROR_INVALID_PARAMETER;
        if (message == TPZ_MSG_GetDisplayBackColour) { *(int32_t *)lParam = annotation->displayBackColour; return TPZ_MESSAGE_SUCCEEDED; }
        annotation->displayBackColour = (int32_t)lParam;
        Changed(viewer, (int32_t)wParam);
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SetExemptionCodes:
        if (!lParam) return TPZ_ERROR_INVALID_PARAMETER;
        SetCodes(viewer, *annotation, PairsOfHandle(((const TPZ_ExemptionCodes *)lParam)->hCodeDescriptionPairs));
        Changed(viewer, (int32_t)wParam);
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_GetExemptionCodes:
        if (!lParam) return TPZ_ERROR_INVALID_PARAMETER;
        ((TPZ_ExemptionCodes *)lParam)->hCodeDescriptionPairs = nullptr; /* the caller's structure is zeroed */
        GiveCodes(annotation->exemptionCodes, (TPZ_ExemptionCodes *)lParam);
        return TPZ_MESSAGE_SUCCEEDED;
    default: return TPZ_ERROR_INVALID_PARAMETER;
    }
}
