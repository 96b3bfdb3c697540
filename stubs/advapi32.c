/* Stand-in for Windows' sign-in check (advapi32.dll LogonUserW): a plain
 * stand-in, not a rebuilt sign-in service. A password is right only when it
 * equals the setting STUB_PASSWORD (unset: no password is accepted); the
 * token handed back is the current uid, which is what Mono's
 * WindowsIdentity(IntPtr) reads. */
#include <string.h>
#include <unistd.h>
#include "stub.h"

int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password, int type, int provider, void **token)
{
    const char *right = getenv("STUB_PASSWORD");
    char *typed = utf8(password);
    int ok = right && !strcmp(typed, right);
    free(typed);
    *token = ok ? (void *)(uintptr_t)getuid() : NULL;
    return ok;
}
