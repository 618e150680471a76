/*
 * Stand-in for the Win32 functions of kernel32, user32, advapi32 and NTDLL that the library calls: global
 * memory with Windows handle semantics, INI files, the registry (keys are accepted and kept), menus and memcpy.
 * Part of the plain stand-in in stubs/, not the real Windows API.
 */
#include "stub.h"
#include <cstdlib>
#include <fstream>
#include <map>
#include <mutex>
#include <set>
#include <sstream>
#include <unordered_map>

namespace {

const uint32_t GmemMoveable = 0x0002;
const uint32_t GmemZeroInit = 0x0040;
const uint32_t GmemInvalidHandle = 0x8000;
const int ErrorInvalidHandle = 6;
const int ErrorNotEnoughMemory = 8;
const int ErrorNotLocked = 158;

struct Block {
    void *data;
    size_t size;
    bool moveable;
    int locks;
};

std::mutex memoryLock;
/* Live blocks by handle: the pointer itself for fixed blocks, a cell holding the pointer for moveable ones. */
std::unordered_map<void *, Block> blocks;

Block *Find(void *handle) {
    auto found = blocks.find(handle);
    return found == blocks.end() ? nullptr : &found->second;
}

} // namespace

void *StubGlobalAlloc(uint32_t flags, size_t size) {
    std::lock_guard<std::mutex> guard(memoryLock);
    void *data = (flags & GmemZeroInit) ? calloc(1, size ? size : 1) : malloc(size ? size : 1);
    if (!data) return Fail(ErrorNotEnoughMemory, (void *)nullptr);
    void *handle = data;
    if (flags & GmemMoveable) {
        /* As on Windows the handle's first bytes hold the data pointer. Cells are never reused, so a freed
           handle stays unknown. */
        void **cell = (void **)malloc(sizeof(void *));
        *cell = data;
        handle = cell;
    }
    blocks[handle] = Block{data, size, (flags & GmemMoveable) != 0, 0};
    return Succeed(handle);
}

void *StubGlobalLock(void *handle) {
    std::lock_guard<std::mutex> guard(memoryLock);
    Block *block = Find(handle);
    if (!block) return Fail(ErrorInvalidHandle, (void *)nullptr);
    if (block->moveable) block->locks++;
    return Succeed(block->data);
}

BOOL32 StubGlobalUnlock(void *handle) {
    std::lock_guard<std::mutex> guard(memoryLock);
    Block *block = Find(handle);
    if (!block) return Fail(ErrorInvalidHandle, 0);
    if (!block->moveable) return Succeed(0);
    if (block->locks == 0) return Fail(ErrorNotLocked, 0);
    return Succeed(--block->locks > 0 ? 1 : 0);
}

size_t StubGlobalSize(void *handle) {
    std::lock_guard<std::mutex> guard(memoryLock);
    Block *block = Find(handle);
    if (!block) return Fail(ErrorInvalidHandle, (size_t)0);
    return Succeed(block->size);
}

void *StubGlobalFree(void *handle) {
    std::lock_guard<std::mutex> guard(memoryLock);
    if (!handle) return Succeed((void *)nullptr);
    Block *block = Find(handle);
    if (!block) return Fail(ErrorInvalidHandle, handle);
    free(block->data);
    blocks.erase(handle);
    return Succeed((void *)nullptr);
}

void *StubGlobalFromBytes(const void *bytes, size_t size) {
    void *handle = StubGlobalAlloc(GmemMoveable, size);
    if (!handle) return nullptr;
    memcpy(StubGlobalLock(handle), bytes, size);
    StubGlobalUnlock(handle);
    return Succeed(handle);
}

/* ---------------------------------------------------------------- kernel32: global memory and errors */

TPZ_EXPORT void *GlobalAlloc(uint32_t flags, uintptr_t size) { return StubGlobalAlloc(flags, (uint32_t)size); }
TPZ_EXPORT void *GlobalLock(void *handle) { return StubGlobalLock(handle); }
TPZ_EXPORT BOOL32 GlobalUnlock(void *handle) { return StubGlobalUnlock(handle); }
TPZ_EXPORT int32_t GlobalSize(void *handle) { return (int32_t)StubGlobalSize(handle); }
TPZ_EXPORT void *GlobalFree(void *handle) { return StubGlobalFree(handle); }

TPZ_EXPORT uint32_t GlobalFlags(void *handle) {
    std::lock_guard<std::mutex> guard(memoryLock);
    Block *block = Find(handle);
    if (!block) return Fail(ErrorInvalidHandle, GmemInvalidHandle);
    return Succeed((uint32_t)(block->locks & 0xFF));
}

/* Sets the last error; Mono copies errno into the last Win32 error after the call. */
TPZ_EXPORT void SetLastError(int32_t errorCode) { errno = errorCode; }

/* NTDLL memcpy, with the int length that the C# declaration passes. */
TPZ_EXPORT void StubMemcpy(void *destination, const void *source, int32_t length) {
    if (length > 0) memcpy(destination, source, (size_t)length);
}

/* ---------------------------------------------------------------- kernel32: INI files (UTF-16 strings) */

std::string Narrow(const char16_t *text) {
    std::string result;
    if (!text) return result;
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) result += (char)c;
        else if (c < 0x800) { result += (char)(0xC0 | c >> 6); result += (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { result += (char)(0xE0 | c >> 12); result += (char)(0x80 | ((c >> 6) & 0x3F)); result += (char)(0x80 | (c & 0x3F)); }
        else { result += (char)(0xF0 | c >> 18); result += (char)(0x80 | ((c >> 12) & 0x3F)); result += (char)(0x80 | ((c >> 6) & 0x3F)); result += (char)(0x80 | (c & 0x3F)); }
    }
    return result;
}

std::u16string Widen(const std::string &text) {
    std::u16string result;
    for (size_t i = 0; i < text.size();) {
        uint32_t c = (unsigned char)text[i];
        int extra = c < 0x80 ? 0 : c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
        c = extra == 0 ? c : extra == 1 ? c & 0x1F : extra == 2 ? c & 0x0F : c & 0x07;
        for (int k = 1; k <= extra && i + k < text.size(); k++) c = (c << 6) | ((unsigned char)text[i + k] & 0x3F);
        i += extra + 1;
        if (c >= 0x10000) { c -= 0x10000; result += (char16_t)(0xD800 + (c >> 10)); result += (char16_t)(0xDC00 + (c & 0x3FF)); }
        else result += (char16_t)c;
    }
    return result;
}

namespace {

std::string Trim(const std::string &text) {
    size_t first = text.find_first_not_of(" \t\r\n");
    if (first == std::string::npos) return "";
    return text.substr(first, text.find_last_not_of(" \t\r\n") - first + 1);
}

/* The lines of an INI file; false when it cannot be read. */
bool ReadLines(const std::string &path, std::vector<std::string> &lines) {
    std::ifstream file(path);
    if (!file) return false;
    std::string line;
    while (std::getline(file, line)) lines.push_back(line);
    return true;
}

std::mutex iniLock;

} // namespace

TPZ_EXPORT int32_t GetPrivateProfileString(const char16_t *section, const char16_t *key, const char16_t *defaultValue,
                                           char16_t *buffer, int32_t size, const char16_t *fileName) {
    std::lock_guard<std::mutex> guard(iniLock);
    std::string value = Narrow(defaultValue);
    std::vector<std::string> lines;
    int error = 0;
    if (!fileName || !ReadLines(Narrow(fileName), lines)) {
        error = 2; /* ERROR_FILE_NOT_FOUND */
    } else {
        std::string wantedSection = Lower(Narrow(section)), wantedKey = Lower(Narrow(key)), current;
        for (const std::string &raw : lines) {
            std::string line = Trim(raw);
            if (line.empty() || line[0] == ';') continue;
            if (line[0] == '[') { current = Lower(Trim(line.substr(1, line.find(']') - 1))); continue; }
            size_t equals = line.find('=');
            if (current == wantedSection && equals != std::string::npos && Lower(Trim(line.substr(0, equals))) == wantedKey) {
                value = Trim(line.substr(equals + 1));
                break;
            }
        }
    }
    std::u16string wide = Widen(value);
    if (size <= 0) return Fail(error, 0);
    int32_t count = (int32_t)wide.size() < size - 1 ? (int32_t)wide.size() : size - 1;
    memcpy(buffer, wide.data(), count * sizeof(char16_t));
    buffer[count] = 0;
    return Fail(error, count);
}

TPZ_EXPORT int32_t WritePrivateProfileString(const char16_t *section, const char16_t *key, const char16_t *value,
                                             const char16_t *fileName) {
    std::lock_guard<std::mutex> guard(iniLock);
    if (!fileName || !section) return Fail(87, 0);
    std::string path = Narrow(fileName), wantedSection = Lower(Narrow(section)), wantedKey = Lower(Narrow(key));
    std::vector<std::string> lines, output;
    ReadLines(path, lines);
    std::string current;
    bool inSection = false, written = !value, sectionSeen = false;
    for (const std::string &raw : lines) {
        std::string line = Trim(raw);
        if (!line.empty() && line[0] == '[') {
            if (inSection && !written) { output.push_back(Narrow(key) + "=" + Narrow(value)); written = true; }
            current = Lower(Trim(line.substr(1, line.find(']') - 1)));
            inSection = current == wantedSection;
            sectionSeen |= inSection;
            output.push_back(raw);
            continue;
        }
        size_t equals = line.find('=');
        if (inSection && equals != std::string::npos && Lower(Trim(line.substr(0, equals))) == wantedKey) {
            if (value && !written) { output.push_back(Narrow(key) + "=" + Narrow(value)); written = true; }
            continue;
        }
        output.push_back(raw);
    }
    if (!written) {
        if (!sectionSeen) output.push_back("[" + Narrow(section) + "]");
        output.push_back(Narrow(key) + "=" + Narrow(value));
    }
    std::ofstream file(path, std::ios::trunc);
    if (!file) return Fail(5, 0); /* ERROR_ACCESS_DENIED */
    for (const std::string &line : output) file << line << "\n";
    return Succeed(1);
}

/* ---------------------------------------------------------------- advapi32: registry keys */

namespace {
std::mutex registryLock;
std::map<uintptr_t, std::string> openKeys;
std::set<std::string> existingKeys;
uintptr_t nextKey = 0x1000;
} // namespace

TPZ_EXPORT int32_t RegCreateKeyEx(uintptr_t root, const char *subKey, int32_t, const char *, uint32_t, uint32_t, void *,
                                  uintptr_t *result, intptr_t *disposition) {
    std::lock_guard<std::mutex> guard(registryLock);
    if (!subKey || !result) return 87;
    std::string path = std::to_string(root) + "\\" + subKey;
    bool created = existingKeys.insert(path).second;
    *result = nextKey++;
    openKeys[*result] = path;
    if (disposition) *disposition = created ? 1 : 2; /* REG_CREATED_NEW_KEY, REG_OPENED_EXISTING_KEY */
    return 0;
}

TPZ_EXPORT int32_t RegCloseKey(uintptr_t key) {
    std::lock_guard<std::mutex> guard(registryLock);
    return openKeys.erase(key) ? 0 : ErrorInvalidHandle;
}

/* ---------------------------------------------------------------- user32: menus and focus */

namespace {
std::mutex menuLock;
std::map<void *, std::vector<StubMenuItem>> menus;
const uint32_t MiimState = 0x1, MiimId = 0x2, MiimSubMenu = 0x4, MiimType = 0x10, MiimString = 0x40, MiimFType = 0x100;
const uint32_t MftSeparator = 0x800, MfsChecked = 0x8;

struct MenuItemInfoA {
    uint32_t cbSize, fMask, fType, fState, wID;
    void *hSubMenu, *hbmpChecked, *hbmpUnchecked;
    uintptr_t dwItemData;
    char *dwTypeData;
    uint32_t cch;
    void *hbmpItem;
};
} // namespace

void *StubCreateMenu(const std::vector<StubMenuItem> &items) {
    std::lock_guard<std::mutex> guard(menuLock);
    void *menu = malloc(1);
    menus[menu] = items;
    return menu;
}

TPZ_EXPORT BOOL32 DestroyMenu(void *menu) {
    std::vector<StubMenuItem> items;
    {
        std::lock_guard<std::mutex> guard(menuLock);
        auto found = menus.find(menu);
        if (found == menus.end()) return Fail(1401, 0); /* ERROR_INVALID_MENU_HANDLE */
        items = found->second;
        menus.erase(found);
    }
    for (const StubMenuItem &item : items)
        if (item.subMenu) DestroyMenu(item.subMenu);
    return Succeed(1);
}

TPZ_EXPORT int32_t GetMenuItemCount(void *menu) {
    std::lock_guard<std::mutex> guard(menuLock);
    auto found = menus.find(menu);
    if (found == menus.end()) return Fail(1401, -1);
    return Succeed((int32_t)found->second.size());
}

TPZ_EXPORT BOOL32 GetMenuItemInfoA(void *menu, int32_t item, BOOL32 byPosition, MenuItemInfoA *info) {
    std::lock_guard<std::mutex> guard(menuLock);
    auto found = menus.find(menu);
    if (found == menus.end()) return Fail(1401, 0);
    const std::vector<StubMenuItem> &items = found->second;
    const StubMenuItem *entry = nullptr;
    if (byPosition) { if (item >= 0 && item < (int32_t)items.size()) entry = &items[item]; }
    else for (const StubMenuItem &candidate : items) if (candidate.id == item) entry = &candidate;
    if (!entry || !info) return Fail(1456, 0); /* ERROR_MENU_ITEM_NOT_FOUND */
    if (info->fMask & (MiimType | MiimFType)) info->fType = entry->separator ? MftSeparator : 0;
    if (info->fMask & MiimState) info->fState = entry->checked ? MfsChecked : 0;
    if (info->fMask & MiimId) info->wID = (uint32_t)entry->id;
    if (info->fMask & MiimSubMenu) info->hSubMenu = entry->subMenu;
    if (info->fMask & (MiimString | MiimType)) {
        if (!info->dwTypeData || info->cch == 0) {
            info->cch = (uint32_t)entry->text.size();
        } else {
            size_t count = entry->text.size() < info->cch - 1 ? entry->text.size() : info->cch - 1;
            memcpy(info->dwTypeData, entry->text.data(), count);
            info->dwTypeData[count] = 0;
            info->cch = (uint32_t)count;
        }
    }
    return Succeed(1);
}

TPZ_EXPORT void *SetFocus(void *window) { return Succeed(window); }
