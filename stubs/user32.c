/* Stand-in for user32.dll (the calls of BrowseForFolderDialog and MaskedBuffer.CaptureClipboard):
 * - the window calls act on the window record of the folder dialog of shell32.c (a HWND is a
 *   pointer to it): title, rectangle, extended style, shown/foreground flags, window procedure
 *   (subclassing through SetWindowLongPtrW(GWL_WNDPROC) and CallWindowProcW); SendMessageW calls
 *   the window procedure, PostMessageW queues the message for the dialog's loop in shell32.c.
 * - the clipboard is the X clipboard, read as CF_TEXT (UTF-8) with xclip. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "window.h"

#define GWL_WNDPROC (-4)
#define GWL_EXSTYLE (-20)
#define CF_TEXT 1

int SetWindowTextW(WINDOW *wnd, const uint16_t *text)
{
    int i;
    for (i = 0; i < 255 && text[i]; i++) wnd->title[i] = text[i];
    wnd->title[i] = 0;
    return 1;
}

int PostMessageW(WINDOW *wnd, unsigned msg, uintptr_t w, intptr_t l)
{
    if (wnd->nposted == 8) return 0;
    wnd->posted[wnd->nposted].msg = msg;
    wnd->posted[wnd->nposted].w = w;
    wnd->posted[wnd->nposted++].l = l;
    return 1;
}

intptr_t SendMessageW(WINDOW *wnd, unsigned msg, uintptr_t w, intptr_t l)
{
    return wnd->proc(wnd, msg, w, l);
}

intptr_t SetWindowLongPtrW(WINDOW *wnd, int index, intptr_t value)
{
    intptr_t old = index == GWL_WNDPROC ? (intptr_t)wnd->proc : index == GWL_EXSTYLE ? wnd->exstyle : 0;
    if (index == GWL_WNDPROC) wnd->proc = (WNDPROC)value;
    else if (index == GWL_EXSTYLE) wnd->exstyle = value;
    return old;
}

intptr_t GetWindowLongPtrW(WINDOW *wnd, int index)
{
    return index == GWL_WNDPROC ? (intptr_t)wnd->proc : index == GWL_EXSTYLE ? wnd->exstyle : 0;
}

intptr_t CallWindowProcW(WNDPROC proc, WINDOW *wnd, unsigned msg, uintptr_t w, intptr_t l)
{
    return proc(wnd, msg, w, l);
}

int GetWindowRect(WINDOW *wnd, RECT *rc)
{
    *rc = wnd->rc;
    return 1;
}

int MoveWindow(WINDOW *wnd, int x, int y, int width, int height, int repaint)
{
    wnd->rc = (RECT){ x, y, x + width, y + height };
    return 1;
}

int ShowWindow(WINDOW *wnd, int cmd)
{
    int was = wnd->shown;
    wnd->shown = cmd != 0;
    return was;
}

int SetForegroundWindow(WINDOW *wnd)
{
    wnd->foreground = 1;
    return 1;
}

static char *clip;

int OpenClipboard(void *owner)
{
    FILE *p = popen("xclip -selection clipboard -o 2>/dev/null", "r");
    size_t n = 0, r;
    if (!p) return 0;
    clip = malloc(4097);
    while (n < 4096 && (r = fread(clip + n, 1, 4096 - n, p)) > 0) n += r;
    clip[n] = 0;
    if (pclose(p) != 0) { free(clip); clip = NULL; }
    return 1;
}

int IsClipboardFormatAvailable(unsigned format)
{
    return format == CF_TEXT && clip;
}

void *GetClipboardData(unsigned format)
{
    return format == CF_TEXT ? clip : NULL;
}

int CloseClipboard(void)
{
    free(clip);
    clip = NULL;
    return 1;
}
