/*
 * Stand-in for the native Trapeze engine and the Win32 DLLs (user32, kernel32, advapi32, NTDLL) that the
 * library calls, so that it runs on Mono on Linux. It is not the real engine: it paints nothing, its viewer
 * window is a handle with state, and its devices are folders. This header is shared by its files.
 */
#pragma once
#include <cerrno>
#include <cstdint>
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
struct StubMenuItem { std::string text; int32_t id; void *subMenu; bool separator; };
void *StubCreateMenu(const std::vector<StubMenuItem> &items);
