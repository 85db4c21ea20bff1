/* Stand-in for kernel32.dll (the calls GARDELIX makes):
 * - GetPrivateProfileStringA / WritePrivateProfileStringA over real INI files (IniFile, KeyConfig);
 *   strings come as Mono's ANSI, that is UTF-8.
 * - LoadLibraryA / GetModuleFileNameA / FreeLibrary over dlopen (the driver version checks of
 *   Jacarta2.Init and RutokenECP2.Init). An ELF driver carries no Windows version resource, so
 *   each driver stand-in has it in a small PE file "<driver>.version" beside it (stubs/Makefile);
 *   GetModuleFileNameA names that file when it exists, else the loaded module itself, and
 *   FileVersionInfo reads the version from it.
 * - GetLastError, GlobalLock / GlobalUnlock (the clipboard memory of user32.c). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <link.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    char *s;
    if (!f) { *len = 0; return calloc(1, 1); }
    fseek(f, 0, SEEK_END); *len = ftell(f); rewind(f);
    s = malloc(*len + 1);
    *len = fread(s, 1, *len, f);
    s[*len] = 0;
    fclose(f);
    return s;
}

/* Trims [*b, *e) of blanks. */
static void trim(const char **b, const char **e)
{
    while (*b < *e && strchr(" \t\r", **b)) (*b)++;
    while (*e > *b && strchr(" \t\r", (*e)[-1])) (*e)--;
}

/* Walks the lines of an INI text. Sets *sec_end after the last line of the section (the text
 * end if absent, with *sec_found 0) and returns the line of the key (NULL if absent); *vb, *ve bound
 * its value. Names compare case-insensitively, as Windows does. */
static const char *find_key(const char *s, const char *section, const char *key, const char **vb,
                            const char **ve, const char **sec_end, int *sec_found)
{
    int in = 0;
    *sec_found = 0;
    *sec_end = s + strlen(s);
    for (const char *l = s; *l; ) {
        const char *e = strchr(l, '\n'), *b = l, *next;
        e = e ? e : l + strlen(l);
        next = *e ? e + 1 : e;
        trim(&b, &e);
        if (b < e && *b == '[') {
            const char *c = memchr(b, ']', e - b), *nb = b + 1;
            if (in) return NULL;
            if (c) { trim(&nb, &c); in = (size_t)(c - nb) == strlen(section) && !strncasecmp(nb, section, c - nb); }
            *sec_found |= in;
        } else if (in && b < e && *b != ';') {
            const char *q = memchr(b, '=', e - b), *kb = b, *ke = q;
            if (q) {
                trim(&kb, &ke);
                if ((size_t)(ke - kb) == strlen(key) && !strncasecmp(kb, key, ke - kb)) {
                    *vb = q + 1; *ve = e;
                    trim(vb, ve);
                    return l;
                }
            }
        }
        if (in && b < e) *sec_end = next;
        l = next;
    }
    return NULL;
}

int GetPrivateProfileStringA(const char *section, const char *key, const char *def, char *ret,
                             unsigned size, const char *file)
{
    long len;
    char *s = read_file(file, &len);
    const char *vb, *ve, *se;
    int found;
    if (!find_key(s, section, key, &vb, &ve, &se, &found)) {
        vb = def ? def : "";
        ve = vb + strlen(vb);
        trim(&vb, &ve);
    }
    if (ve - vb >= 2 && (*vb == '"' || *vb == '\'') && ve[-1] == *vb) { vb++; ve--; }
    size_t n = size ? ve - vb : 0;
    if (size && n > size - 1) n = size - 1;
    if (size) { memcpy(ret, vb, n); ret[n] = 0; }
    free(s);
    return (int)n;
}

long WritePrivateProfileStringA(const char *section, const char *key, const char *val, const char *file)
{
    long len;
    char *s = read_file(file, &len);
    const char *vb, *ve, *se;
    int found;
    const char *line = find_key(s, section, key, &vb, &ve, &se, &found);
    FILE *f = fopen(file, "wb");
    if (!f) { free(s); return 0; }
    if (line) {                                 /* the key's line is replaced */
        const char *end = strchr(line, '\n');
        end = end ? end + 1 : line + strlen(line);
        fwrite(s, 1, line - s, f);
        fprintf(f, "%s=%s\r\n%s", key, val, end);
    } else {                                    /* the key goes at the end of its section */
        fwrite(s, 1, se - s, f);
        if (se > s && se[-1] != '\n') fputs("\r\n", f);
        if (!found) fprintf(f, "[%s]\r\n", section);
        fprintf(f, "%s=%s\r\n%s", key, val, se);
    }
    free(s);
    return fclose(f) == 0;
}

int GetLastError(void)
{
    return errno;
}

void *LoadLibraryA(const char *name)
{
    return dlopen(name, RTLD_NOW);
}

unsigned GetModuleFileNameA(void *module, char *buf, unsigned size)
{
    struct link_map *lm;
    char path[PATH_MAX + 16];
    if (!module || dlinfo(module, RTLD_DI_LINKMAP, &lm) || !realpath(lm->l_name, path))
        return 0;
    size_t n = strlen(path);
    strcat(path, ".version");
    if (access(path, R_OK)) path[n] = 0;
    n = strlen(path);
    if (!size) return 0;
    if (n > size - 1) n = size - 1;
    memcpy(buf, path, n);
    buf[n] = 0;
    return n;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

void *GlobalLock(void *mem)
{
    return mem;
}

int GlobalUnlock(void *mem)
{
    return 0;
}
