/* Stand-in for Windows' kernel32.dll: the global memory functions that the
 * clipboard uses. A movable block is a struct global that knows its size;
 * its handle is its address. Mono maps kernel32.dll into its own process,
 * so this library is found only when it is preloaded (LD_PRELOAD). */
#include "stub.h"

void *GlobalAlloc(unsigned flags, size_t bytes)
{
    struct global *g = malloc(sizeof *g + bytes);
    if (g) g->size = bytes;
    return g;
}

void *GlobalLock(void *mem) { return mem ? ((struct global *)mem)->bytes : NULL; }

int GlobalUnlock(void *mem) { return 0; }

void *GlobalFree(void *mem) { free(mem); return NULL; }

/* The sign-in stand-in's token (advapi32.c) is a uid: there is nothing to close. */
int CloseHandle(void *h) { return 1; }
