/* Stand-in for Windows' user32.dll: the window calls the plug-in makes to find
   and raise the kit creator's browser window (these machines run Linux).
   The windows are the lines of the UTF-8 text file named by the environment
   variable FMKC_WINDOWS (no variable or no file: no windows). A window's handle
   is its line number; a line "[hidden] title" is an invisible window and
   "[minimized] title" a minimised one. Built as libuser32.dll.so, which .NET
   finds for DllImport("user32.dll"). */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { HIDDEN = 1, MINIMIZED = 2 };

/* Splits a line into its title and flags (strips the end of line and a marker). */
static char *title_of(char *line, int *flags)
{
    line[strcspn(line, "\r\n")] = 0;
    if (strncmp(line, "\xEF\xBB\xBF", 3) == 0) line += 3;
    *flags = 0;
    if (strncmp(line, "[hidden]", 8) == 0) *flags = HIDDEN, line += 8;
    else if (strncmp(line, "[minimized]", 11) == 0) *flags = MINIMIZED, line += 11;
    if (*flags) line += strspn(line, " \t");
    return line;
}

/* Reads the title of window hwnd into a fresh string (free it); NULL when there is none. */
static char *window(intptr_t hwnd, int *flags)
{
    const char *name = getenv("FMKC_WINDOWS");
    FILE *file = name && *name ? fopen(name, "r") : NULL;
    char *line = NULL, *title = NULL;
    size_t cap = 0;
    if (!file) return NULL;
    for (intptr_t n = 1; getline(&line, &cap, file) >= 0; n++)
        if (n == hwnd) { title = strdup(title_of(line, flags)); break; }
    free(line);
    fclose(file);
    return title;
}

/* Converts UTF-8 to UTF-16 into out (room for max units; out may be NULL); returns the full length. */
static int utf16(const char *s, uint16_t *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = 0;
        if (c >= 0xF8 || (c >= 0x80 && c < 0xC0)) c = 0xFFFD;
        else if (c >= 0xC0) more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1, c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (more || c > 0x10FFFF) c = 0xFFFD;
        if (c >= 0x10000) {
            if (out && n < max) out[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            n++;
            c = 0xDC00 + (c & 0x3FF);
        }
        if (out && n < max) out[n] = (uint16_t)c;
        n++;
    }
    return n;
}

int EnumWindows(int (*callback)(intptr_t, intptr_t), intptr_t param)
{
    const char *name = getenv("FMKC_WINDOWS");
    FILE *file = name && *name ? fopen(name, "r") : NULL;
    char *line = NULL;
    size_t cap = 0;
    int flags, go = 1;
    if (!file) return 1;
    for (intptr_t n = 1; go && getline(&line, &cap, file) >= 0; n++)
        if (*title_of(line, &flags) || flags) go = callback(n, param);
    free(line);
    fclose(file);
    return go != 0;
}

int IsWindowVisible(intptr_t hwnd)
{
    int flags;
    char *title = window(hwnd, &flags);
    free(title);
    return title && !(flags & HIDDEN);
}

int IsIconic(intptr_t hwnd)
{
    int flags;
    char *title = window(hwnd, &flags);
    free(title);
    return title && (flags & MINIMIZED);
}

int GetWindowTextLength(intptr_t hwnd)
{
    int flags, n = 0;
    char *title = window(hwnd, &flags);
    if (title) n = utf16(title, NULL, 0);
    free(title);
    return n;
}

/* Copies at most max - 1 UTF-16 units and a NUL; returns the units copied. */
int GetWindowText(intptr_t hwnd, uint16_t *text, int max)
{
    int flags, n = 0;
    char *title;
    if (!text || max <= 0) return 0;
    title = window(hwnd, &flags);
    if (title) n = utf16(title, text, max - 1);
    if (n > max - 1) n = max - 1;
    text[n] = 0;
    free(title);
    return n;
}

int ShowWindow(intptr_t hwnd, int command) { return 1; }

int SetForegroundWindow(intptr_t hwnd)
{
    int flags;
    char *title = window(hwnd, &flags);
    if (!title) return 0;
    printf("[user32] SetForegroundWindow: %s\n", title);
    fflush(stdout);
    free(title);
    return 1;
}
