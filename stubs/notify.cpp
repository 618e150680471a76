/*
 * Stand-in for the native Trapeze engine: sends the viewer's notifications (WM_NOTIFY) to its parent window.
 * There is no user32 here, so they go through Mono's own message dispatch (XplatUI.SendMessage), found with the
 * Mono embedding API in the running process. It also gives user32 GetWindowRect, from Mono's window positions.
 * Part of the plain stand-in in stubs/.
 */
#include "notify.h"
#include "trapeze_codes.h"
#include <dlfcn.h>
#include <mutex>

namespace {

typedef void *(*ImageLoaded)(const char *);
typedef void *(*ClassFromName)(void *, const char *, const char *);
typedef void *(*MethodFromName)(void *, const char *, int);
typedef void *(*RuntimeInvoke)(void *, void *, void **, void **);

const int32_t WmNotify = 0x4E;

/* A static method of Mono's XplatUI by name and parameter count, or null outside Mono. */
void *XplatMethod(const char *name, int parameters, RuntimeInvoke &invoke) {
    static std::once_flag once;
    static void *xplatUI = nullptr;
    static MethodFromName methodFromName = nullptr;
    static RuntimeInvoke runtimeInvoke = nullptr;
    std::call_once(once, [] {
        auto imageLoaded = (ImageLoaded)dlsym(RTLD_DEFAULT, "mono_image_loaded");
        auto classFromName = (ClassFromName)dlsym(RTLD_DEFAULT, "mono_class_from_name");
        methodFromName = (MethodFromName)dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
        runtimeInvoke = (RuntimeInvoke)dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
        if (!imageLoaded || !classFromName || !methodFromName || !runtimeInvoke) return;
        void *image = imageLoaded("System.Windows.Forms");
        xplatUI = image ? classFromName(image, "System.Windows.Forms", "XplatUI") : nullptr;
    });
    invoke = runtimeInvoke;
    return xplatUI ? methodFromName(xplatUI, name, parameters) : nullptr;
}

} // namespace

intptr_t SendToWindow(void *window, int32_t message, intptr_t wParam, intptr_t lParam) {
    RuntimeInvoke invoke;
    void *method = XplatMethod("SendMessage", 4, invoke);
    if (!method) return 0;
    void *args[] = {&window, &message, &wParam, &lParam};
    void *result = invoke(method, nullptr, args, nullptr);
    /* A boxed IntPtr: the value follows the object header (vtable and sync pointers). */
    return result ? *(intptr_t *)((char *)result + 2 * sizeof(void *)) : 0;
}

intptr_t Notify(Viewer &viewer, NotificationHeader *notification, int32_t code) {
    if (!viewer.values[TPZ_PROP_CODE_NotificationsEnabled]) return 0;
    notification->hwndFrom = viewer.window;
    notification->idFrom = 0;
    notification->code = code;
    int saved = errno;
    intptr_t result = SendToWindow(viewer.parent, WmNotify, 0, (intptr_t)notification);
    errno = saved;
    return result;
}

bool WindowRect(void *window, TPZ_WinRect &rect) {
    RuntimeInvoke invoke;
    void *position = XplatMethod("GetWindowPos", 8, invoke);
    void *toScreen = XplatMethod("ClientToScreen", 3, invoke);
    if (!position || !toScreen) return false;
    int32_t x = 0, y = 0, width = 0, height = 0, clientWidth = 0, clientHeight = 0, left = 0, top = 0;
    int32_t topLevel = 0;
    void *args[] = {&window, &topLevel, &x, &y, &width, &height, &clientWidth, &clientHeight};
    invoke(position, nullptr, args, nullptr);
    void *screen[] = {&window, &left, &top};
    invoke(toScreen, nullptr, screen, nullptr);
    rect = {left, top, left + width, top + height};
    return true;
}

/* user32 GetWindowRect: a viewer window covers its parent. */
TPZ_EXPORT BOOL32 GetWindowRect(void *window, TPZ_WinRect *rect) {
    Viewer *viewer = FindViewer(window);
    if (!rect || !WindowRect(viewer ? viewer->parent : window, *rect)) return Fail(1400, 0); /* ERROR_INVALID_WINDOW_HANDLE */
    return Succeed(1);
}
