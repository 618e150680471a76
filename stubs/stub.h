/*
 * Stand-in for the native Trapeze engine and the Win32 DLLs (user32, kernel32, advapi32, NTDLL) that the
 * library calls, so that it runs on Mono on Linux. It is not the real engine: it paints nothing, its viewer
 * window is a handle with state, and its devices are folders. This header is shared by its files.
 */
#pragma once
#include <cerrno>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <string>
#include <vector>

#define TPZ_EXPORT extern "C" __attribute__((visibility("default")))

typedef int32_t BOOL32;

/* Sets the last error that Mono hands to Marshal.GetLastWin32Error, and returns the value given. */
template <typename T> inline T Fail(int error, T result) { errno = error; return result; }
template <typename T> inline T Succeed(T result) { errno = 0; return result; }

/* The text in lower case (ASCII), for the case-insensitive names of Windows. */
inline std::string Lower(std::string text) {
    for (char &c : text) c = (char)((c >= 'A' && c <= 'Z') ? c - 'A' + 'a' : c);
    return text;
}

/* A folder that a setting (an environment variable) names, or "" when the device or store is absent. */
inline std::string Folder(const char *setting) {
    const char *folder = getenv(setting);
    return folder && *folder ? std::string(folder) : std::string();
}

/* UTF-8 text as the UTF-16 of the wide Win32 functions, and back (win32.cpp). */
std::u16string Widen(const std::string &text);
std::string Narrow(const char16_t *text);
/* The INI file functions of kernel32 (win32.cpp). */
TPZ_EXPORT int32_t GetPrivateProfileString(const char16_t *section, const char16_t *key, const char16_t *defaultValue,
                                           char16_t *buffer, int32_t size, const char16_t *fileName);
TPZ_EXPORT int32_t WritePrivateProfileString(const char16_t *section, const char16_t *key, const char16_t *value,
                                             const char16_t *fileName);

/* The Win32 RECT and POINT layouts. */
struct TPZ_WinRect { int32_t left, top, right, bottom; };
struct TPZ_WinPoint { int32_t x, y; };

/* The shared GlobalAlloc allocator (win32.cpp). */
void *StubGlobalAlloc(uint32_t flags, size_t size);
void *StubGlobalLock(void *handle);
BOOL32 StubGlobalUnlock(void *handle);
size_t StubGlobalSize(void *handle);
void *StubGlobalFree(void *handle);
/* A moveable block holding a copy of the bytes given. */
void *StubGlobalFromBytes(const void *bytes, size_t size);

/* Menus (win32.cpp): a menu of string items and sub-menus, destroyed with DestroyMenu. */
struct StubMenuItem { std::string text; int32_t id; void *subMenu; bool separator; bool checked; };
void *StubCreateMenu(const std::vector<StubMenuItem> &items);
