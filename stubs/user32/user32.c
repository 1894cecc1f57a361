/*
 * Stand-in for the Windows user32 functions the manager imports, for running under Mono on
 * Linux (src/App.config maps user32.dll here). No screen reader or layered window manager
 * listens on X11, so the accessibility notification does nothing; the layered-window calls are
 * only used on Windows and report failure here.
 */
#include <stdint.h>

void NotifyWinEvent(uint32_t kind, void *hwnd, int32_t object_id, int32_t child_id)
{
    (void)kind; (void)hwnd; (void)object_id; (void)child_id;
}

void *GetDC(void *hwnd) { (void)hwnd; return 0; }

int32_t ReleaseDC(void *hwnd, void *dc) { (void)hwnd; (void)dc; return 0; }

int32_t UpdateLayeredWindow(void *hwnd, void *dst_dc, void *dst, void *size, void *src_dc, void *src, int32_t key, void *blend, int32_t flags)
{
    (void)hwnd; (void)dst_dc; (void)dst; (void)size; (void)src_dc; (void)src; (void)key; (void)blend; (void)flags;
    return 0;
}
