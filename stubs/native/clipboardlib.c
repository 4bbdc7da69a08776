/* Stands in for the maker's native clipboard library (ClipboardLib.dll): saves every format of the stand-in clipboard and restores it by handle. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include "winstub.h"

#define CLIPBOARDLIB_SLOTS 64

typedef struct {
    int count;
    uint32_t *formats;
    void **data;
    size_t *sizes;
} saved_clipboard;

static pthread_mutex_t slots_lock = PTHREAD_MUTEX_INITIALIZER;
static saved_clipboard *slots[CLIPBOARDLIB_SLOTS];
static int initialized;

static void free_saved(saved_clipboard *saved)
{
    for (int i = 0; i < saved->count; i++)
        free(saved->data[i]);
    free(saved->formats);
    free(saved->data);
    free(saved->sizes);
    free(saved);
}

int ClipboardLib_Init(void)
{
    initialized = 1;
    return 0;
}

const char *ClipboardLib_Version(void)
{
    return "1.0-stand-in";
}

/* A handle to a copy of every clipboard format; -1 when the clipboard is empty, cannot be opened or no slot is free. */
int ClipboardLib_SaveClipboard(void)
{
    if (!initialized || !OpenClipboard(NULL))
        return -1;
    int total = CountClipboardFormats();
    saved_clipboard *saved = calloc(1, sizeof *saved);
    saved->formats = calloc(total > 0 ? total : 1, sizeof *saved->formats);
    saved->data = calloc(total > 0 ? total : 1, sizeof *saved->data);
    saved->sizes = calloc(total > 0 ? total : 1, sizeof *saved->sizes);
    for (uint32_t format = EnumClipboardFormats(0); format != 0 && saved->count < total; format = EnumClipboardFormats(format)) {
        void *hmem = GetClipboardData(format);
        void *source = hmem ? GlobalLock(hmem) : NULL;
        if (!source)
            continue;
        size_t size = GlobalSize(hmem);
        saved->data[saved->count] = malloc(size ? size : 1);
        memcpy(saved->data[saved->count], source, size);
        GlobalUnlock(hmem);
        saved->formats[saved->count] = format;
        saved->sizes[saved->count] = size;
        saved->count++;
    }
    CloseClipboard();

    int handle = -1;
    pthread_mutex_lock(&slots_lock);
    for (int i = 0; saved->count > 0 && i < CLIPBOARDLIB_SLOTS; i++) {
        if (!slots[i]) {
            slots[i] = saved;
            handle = i;
            break;
        }
    }
    pthread_mutex_unlock(&slots_lock);
    if (handle == -1)
        free_saved(saved);
    return handle;
}

/* Puts the saved formats back and frees the handle: the number of formats (>= 0); -1 for an unknown handle,
   -2 when the clipboard cannot be opened (the handle stays for a retry). No flags are defined. */
int ClipboardLib_RestoreClipboard(int handle, int flags)
{
    (void)flags;
    if (handle < 0 || handle >= CLIPBOARDLIB_SLOTS)
        return -1;
    pthread_mutex_lock(&slots_lock);
    saved_clipboard *saved = slots[handle];
    if (!saved || !OpenClipboard(NULL)) {
        pthread_mutex_unlock(&slots_lock);
        return saved ? -2 : -1;
    }
    slots[handle] = NULL;
    pthread_mutex_unlock(&slots_lock);

    EmptyClipboard();
    for (int i = 0; i < saved->count; i++) {
        void *hmem = GlobalAlloc(GMEM_MOVEABLE, saved->sizes[i]);
        void *target = hmem ? GlobalLock(hmem) : NULL;
        if (!target)
            continue;
        memcpy(target, saved->data[i], saved->sizes[i]);
        GlobalUnlock(hmem);
        SetClipboardData(saved->formats[i], hmem);
    }
    CloseClipboard();
    int restored = saved->count;
    free_saved(saved);
    return restored;
}
