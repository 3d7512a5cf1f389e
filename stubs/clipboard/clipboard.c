/*
 * Stand-in for the Windows clipboard functions of user32.dll and kernel32.dll that
 * ZUGFeRDComposer's MyClipboard calls (IsClipboardFormatAvailable, OpenClipboard,
 * GetClipboardData, CloseClipboard, GlobalLock, GlobalUnlock). Windows' clipboard doesn't exist
 * here; the build makes libuser32.so and libkernel32.so from this file, which Mono loads for
 * user32.dll and kernel32.dll. The clipboard holds the text of the UTF-8 file that the
 * environment variable CLIPBOARD_FILE names, handed out as CF_UNICODETEXT (UTF-16 with its
 * terminating zero); with the variable unset or the file missing it holds no text.
 */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CF_UNICODETEXT 13

static char *clipboard_data;

/* Reads the clipboard file; returns its size in bytes or -1 when there is none. */
static long read_clipboard_file(char **text)
{
    const char *name = getenv("CLIPBOARD_FILE");
    FILE *file = name ? fopen(name, "rb") : NULL;
    long size;
    if (!file)
        return -1;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    fseek(file, 0, SEEK_SET);
    *text = malloc(size + 1);
    size = (long)fread(*text, 1, size, file);
    fclose(file);
    return size;
}

int IsClipboardFormatAvailable(unsigned int format)
{
    char *text = NULL;
    long size = read_clipboard_file(&text);
    free(text);
    return format == CF_UNICODETEXT && size >= 0;
}

int OpenClipboard(void *owner)
{
    (void)owner;
    return 1;
}

void *GetClipboardData(unsigned int format)
{
    char *text = NULL, *in, *out;
    long size = read_clipboard_file(&text);
    size_t in_left, out_left;
    iconv_t cd;
    if (format != CF_UNICODETEXT || size < 0)
        return NULL;
    free(clipboard_data);
    /* UTF-16 needs at most two bytes per UTF-8 byte, plus the terminating zero. */
    clipboard_data = calloc(2 * size + 2, 1);
    cd = iconv_open("UTF-16LE", "UTF-8");
    in = text;
    in_left = size;
    out = clipboard_data;
    out_left = 2 * size;
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    free(text);
    return clipboard_data;
}

int CloseClipboard(void)
{
    return 1;
}

void *GlobalLock(void *mem)
{
    return mem;
}

int GlobalUnlock(void *mem)
{
    (void)mem;
    return 1;
}
