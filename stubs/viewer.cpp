/*
 * Stand-in for the native Trapeze engine: the licence, the viewer window and the messages that drive it
 * (properties, commands, preferences, the message bar). It is not the real engine and paints nothing.
 */
#include "viewer.h"
#include "trapeze_codes.h"
#include <cstdlib>
#include <mutex>
#include <set>

namespace {

std::recursive_mutex viewersLock;
std::map<void *, Viewer *> viewers;
std::string iniFilePath;
std::string preferencesRoot;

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

struct GetStringPropertyInfo { char *buffer; int32_t sizeInChars; };
struct GetAnnotationGroupsInfo { int32_t groupCount; int32_t sizeInChars; char *groupsBuffer; };
struct SetAnnotationGroupsInfo { int32_t groupCount; const char *groupNames; };
struct ExemptionCodeActionInfo { uint8_t action; int32_t size; char *pairs; };
struct ToolPopupLocation { int16_t size; int16_t flags; const char *name; int16_t location; int16_t adjustment; };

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

int32_t SetProperty(Viewer &viewer, int code, uintptr_t lParam) {
    auto found = Properties().find(code);
    if (found == Properties().end()) return TPZ_ERROR_INVALID_PARAMETER;
    if (found->second.describesDocument && !viewer.hasDocument) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
    switch (found->second.kind) {
    case TPZ_KIND_BOOL: viewer.values[code] = (int32_t)lParam != 0; break;
    case TPZ_KIND_INT:
    case TPZ_KIND_COLOUR: viewer.values[code] = (int32_t)lParam; break;
    case TPZ_KIND_STRING: viewer.strings[code] = lParam ? (const char *)lParam : ""; break;
    case TPZ_KIND_GROUPS: viewer.groups[code] = TakeGroups((const SetAnnotationGroupsInfo *)lParam); break;
    case TPZ_KIND_RECT: viewer.rects[code] = *(const TPZ_WinRect *)lParam; break;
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
    if (found->second.describesDocument && !viewer.hasDocument) return TPZ_ERROR_NO_CURRENT_DOCUMENT;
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
    case TPZ_KIND_MENU: *(void **)lParam = StubCreateMenu({}); break;
    case TPZ_KIND_ECODES: break; /* no exemption codes used yet: the caller's empty set stands */
    default: return TPZ_ERROR_INVALID_PARAMETER;
    }
    return TPZ_MESSAGE_SUCCEEDED;
}

/* The state of a command, or null for a code that is not a command. */
CommandState *Command(Viewer &viewer, int code) {
    if (!CommandCodes().count(code)) return nullptr;
    return &viewer.commands[code];
}

int32_t ExecuteCommand(Viewer &viewer, int code) {
    CommandState *command = Command(viewer, code);
    if (!command) return TPZ_ERROR_INVALID_PARAMETER;
    if (command->removed || !command->enabled) return TPZ_ERROR_COMMAND_DISABLED;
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
        if (!(command = Command(viewer, (int32_t)wParam))) return TPZ_ERROR_INVALID_PARAMETER;
        command->checked = (int32_t)lParam != 0;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SetMessageBarText:
        viewer.messageBarDisabled = ((int32_t)wParam & 1) != 0;
        viewer.messageBarShown = lParam != 0 && !viewer.messageBarDisabled;
        viewer.messageBarText = lParam ? (const char *)lParam : "";
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_SetToolPopupLocation: {
        const ToolPopupLocation *location = (const ToolPopupLocation *)lParam;
        if (!location || !location->name) return TPZ_ERROR_INVALID_PARAMETER;
        viewer.toolPopups[location->name] = {location->location, location->adjustment};
        return TPZ_MESSAGE_SUCCEEDED;
    }
    case TPZ_MSG_SetPreference:
        if (!wParam || !lParam) return TPZ_ERROR_INVALID_PARAMETER;
        viewer.preferences[(const char *)wParam] = *(const TPZ_Variant *)lParam;
        return TPZ_MESSAGE_SUCCEEDED;
    case TPZ_MSG_GetPreference: {
        if (!wParam || !lParam) return TPZ_ERROR_INVALID_PARAMETER;
        auto found = viewer.preferences.find((const char *)wParam);
        if (found == viewer.preferences.end()) return TPZ_ERROR_FILE_NOT_FOUND;
        *(TPZ_Variant *)lParam = found->second;
        return TPZ_MESSAGE_SUCCEEDED;
    }
    default: return TPZ_ERROR_CALL_NOT_IMPLEMENTED;
    }
}

} // namespace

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
    viewer->parent = parent;
    viewer->values[TPZ_PROP_CODE_ZoomFactor] = 10000;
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
