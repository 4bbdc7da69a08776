/* Stands in for the Windows headers: plain C prototypes of the Windows stand-in (winstub.c) for the other stubs/native files. */
#ifndef WINSTUB_H
#define WINSTUB_H
#include <stddef.h>
#include <stdint.h>

#define CF_UNICODETEXT 13
#define GMEM_MOVEABLE 0x0002
#define GMEM_ZEROINIT 0x0040

/* user32 clipboard: the calling thread must have it open (OpenClipboard) for Empty/Get/Set/Enum. */
int OpenClipboard(void *hwnd);
int CloseClipboard(void);
int EmptyClipboard(void);
void *GetClipboardData(uint32_t format);
void *SetClipboardData(uint32_t format, void *hmem);   /* the clipboard owns hmem afterwards */
uint32_t EnumClipboardFormats(uint32_t format);
int CountClipboardFormats(void);
uint32_t GetClipboardSequenceNumber(void);
void *GetClipboardOwner(void);
void *GetOpenClipboardWindow(void);

/* kernel32 global memory */
void *GlobalAlloc(uint32_t flags, size_t bytes);
void *GlobalLock(void *hmem);
int GlobalUnlock(void *hmem);
size_t GlobalSize(void *hmem);
void *GlobalFree(void *hmem);

#endif
