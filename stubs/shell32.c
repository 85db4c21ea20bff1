/* Stand-in for shell32.dll (the calls of BrowseForFolderDialog): SHBrowseForFolderW is a real
 * folder chooser window, Debian's zenity. Around it the dialog does what the Windows one does to
 * its BROWSEINFO callback and window: BFFM_INITIALIZED with the dialog's own window record (see
 * user32.c), the messages posted to it (BFFM_SETSELECTIONW: the initial folder), WM_ACTIVATE
 * and at the end WM_DESTROY, all through the window procedure the program may have subclassed.
 * The zenity window is titled with the text SetWindowTextW gave. A PIDL here is the path in
 * UTF-8 in memory from malloc (ole32.c's CoTaskMemFree frees it). */
#define _GNU_SOURCE
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#include "window.h"

typedef int (*BFFCALLBACK)(void *hwnd, unsigned msg, intptr_t l, intptr_t data);
typedef struct {
    void *hwndOwner, *pidlRoot;
    uint16_t *pszDisplayName;
    const uint16_t *lpszTitle;
    unsigned ulFlags;
    BFFCALLBACK lpfn;
    intptr_t lParam;
    int iImage;
} BROWSEINFOW;

#define WM_DESTROY 2
#define WM_ACTIVATE 6
#define WA_ACTIVE 1
#define BFFM_INITIALIZED 1
#define BFFM_SETSELECTIONW 0x467
#define MAX_PATH 260

extern char **environ;

/* The dialog's own window procedure: keeps the initial folder of BFFM_SETSELECTIONW. */
static char selection[4096];
static intptr_t dialog_proc(void *hwnd, unsigned msg, uintptr_t w, intptr_t l)
{
    if (msg == BFFM_SETSELECTIONW && l) {
        if ((int)w) {                           /* a UTF-16 path */
            char *in = (char *)l, *out = selection;
            size_t il = 0, ol = sizeof(selection) - 1;
            while (((uint16_t *)l)[il / 2]) il += 2;
            iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
            iconv(cd, &in, &il, &out, &ol);
            iconv_close(cd);
            *out = 0;
        } else                                  /* a PIDL */
            snprintf(selection, sizeof(selection), "%s", (char *)l);
    }
    return 0;
}

int SHGetSpecialFolderLocation(void *owner, int folder, char **pidl)
{
    *pidl = strdup("/");                        /* every folder is under the file system root */
    return 0;
}

void *SHBrowseForFolderW(BROWSEINFOW *bi)
{
    WINDOW wnd = { dialog_proc, 0, { 0, 0, 500, 400 } };
    char title[1024] = "--title=", *in = (char *)wnd.title, *out = title + 8, file[4200], path[4097];
    size_t il, ol = sizeof(title) - 9, n = 0;
    int fd[2], status, i;
    ssize_t r;
    pid_t pid;
    posix_spawn_file_actions_t fa;

    selection[0] = 0;
    if (bi->lpfn) bi->lpfn(&wnd, BFFM_INITIALIZED, 0, bi->lParam);
    for (i = 0; i < wnd.nposted; i++)
        wnd.proc(&wnd, wnd.posted[i].msg, wnd.posted[i].w, wnd.posted[i].l);
    wnd.proc(&wnd, WM_ACTIVATE, WA_ACTIVE, 0);

    for (il = 0; wnd.title[il / 2]; il += 2);
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &il, &out, &ol);
    iconv_close(cd);
    *out = 0;
    snprintf(file, sizeof(file), "--filename=%s/", selection);
    char *argv[] = { "zenity", "--file-selection", "--directory", title, selection[0] ? file : NULL, NULL };
    if (pipe(fd)) return NULL;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", 0, 0);
    posix_spawn_file_actions_adddup2(&fa, fd[1], 1);
    posix_spawn_file_actions_addclose(&fa, fd[0]);
    posix_spawn_file_actions_addclose(&fa, fd[1]);
    /* Like a Windows process, the chooser inherits no other handle of the program's. */
    posix_spawn_file_actions_addclosefrom_np(&fa, 3);
    status = posix_spawnp(&pid, "zenity", &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    close(fd[1]);
    while (!status && n < sizeof(path) - 1 && (r = read(fd[0], path + n, sizeof(path) - 1 - n)) > 0) n += r;
    close(fd[0]);
    if (!status && waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0) {
        while (n && path[n - 1] == '\n') n--;
        path[n] = 0;
    } else
        n = 0;

    wnd.proc(&wnd, WM_DESTROY, 0, 0);
    return n ? strdup(path) : NULL;
}

int SHGetPathFromIDListW(const char *pidl, uint16_t *buf)
{
    char *in = (char *)pidl, *out = (char *)buf;
    size_t il = strlen(pidl), ol = (MAX_PATH - 1) * 2;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    size_t r = iconv(cd, &in, &il, &out, &ol);
    iconv_close(cd);
    *(uint16_t *)out = 0;
    return r != (size_t)-1;
}
