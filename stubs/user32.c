/* Stand-in for Windows' clipboard (user32.dll): a working replacement kept
 * in a folder, STUB_CLIPBOARD (unset: /tmp/clipboard), made when missing.
 * Each format is one file holding the block's bytes: a standard format is
 * named by its number ("13"), a registered one by its name. The clipboard
 * is held by a flock on the folder's ".lock" file while it is open. */
#include <dirent.h>
#include <fcntl.h>
#include <stdio.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>
#include "stub.h"

static char *names[256];   /* registered formats, 0xC000 up */
static int registered;
static int lock = -1;      /* the lock file while this process holds the clipboard */

static const char *folder(void)
{
    const char *dir = getenv("STUB_CLIPBOARD");
    return dir ? dir : "/tmp/clipboard";
}

void *CreateWindowExW(int ex, const uint16_t *cls, const uint16_t *name, int style, int x, int y,
                      int w, int h, void *parent, void *menu, void *inst, void *param)
{
    static int window;
    return &window;
}

int DestroyWindow(void *hwnd) { return 1; }

unsigned RegisterClipboardFormatW(const uint16_t *name)
{
    char *s = utf8(name);
    int i;
    for (i = 0; i < registered && strcmp(names[i], s); i++) ;
    if (i < registered) free(s);
    else if (registered < 256) names[registered++] = s;
    else { free(s); return 0; }
    return 0xC000 + i;
}

int OpenClipboard(void *owner)
{
    char path[4096];
    mkdir(folder(), 0700);
    snprintf(path, sizeof path, "%s/.lock", folder());
    int fd = open(path, O_RDWR | O_CREAT, 0600);
    if (fd < 0) return 0;
    if (flock(fd, LOCK_EX | LOCK_NB) != 0) { close(fd); return 0; }
    lock = fd;
    return 1;
}

int CloseClipboard(void)
{
    if (lock < 0) return 0;
    close(lock);
    lock = -1;
    return 1;
}

int EmptyClipboard(void)
{
    char path[4096];
    struct dirent *e;
    DIR *d = lock < 0 ? NULL : opendir(folder());
    if (!d) return 0;
    while ((e = readdir(d)))
    {
        if (e->d_name[0] == '.') continue;
        snprintf(path, sizeof path, "%s/%s", folder(), e->d_name);
        unlink(path);
    }
    closedir(d);
    return 1;
}

void *SetClipboardData(unsigned format, void *mem)
{
    char path[4096];
    struct global *g = mem;
    if (lock < 0 || !g || (format >= 0xC000 && format - 0xC000 >= (unsigned)registered)) return NULL;
    if (format >= 0xC000) snprintf(path, sizeof path, "%s/%s", folder(), names[format - 0xC000]);
    else snprintf(path, sizeof path, "%s/%u", folder(), format);
    FILE *f = fopen(path, "wb");
    if (!f) return NULL;
    int ok = fwrite(g->bytes, 1, g->size, f) == g->size;
    if (fclose(f) != 0 || !ok) return NULL;
    free(g);
    return mem;
}
