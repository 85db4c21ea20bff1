/* The window record of the folder dialog that user32.c and shell32.c share (a HWND points to it). */
#include <stdint.h>

typedef intptr_t (*WNDPROC)(void *hwnd, unsigned msg, uintptr_t w, intptr_t l);
typedef struct { int left, top, right, bottom; } RECT;
typedef struct {
    WNDPROC proc;
    intptr_t exstyle;
    RECT rc;
    int shown, foreground;
    uint16_t title[256];
    int nposted;
    struct { unsigned msg; uintptr_t w; intptr_t l; } posted[8];
} WINDOW;
