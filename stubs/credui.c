/* Stand-in for Windows' credential prompt (credui.dll): a plain console
 * dialog, not a rebuilt one. The prompt writes its caption, its message and
 * the account to stderr and reads one line from stdin as the typed password;
 * end of input is the person closing the prompt. A packed buffer holds the
 * user and the password as two NUL-ended UTF-16 strings. */
#include <stdio.h>
#include <string.h>
#include "stub.h"

#define ERROR_CANCELLED 1223

struct ui_info { int size; void *parent; const uint16_t *message, *caption; void *banner; };

static const uint16_t none[1];   /* an empty UTF-16 string */

int CredPackAuthenticationBufferW(int flags, const uint16_t *user, const uint16_t *password, uint8_t *packed, int *size)
{
    size_t u = (units(user) + 1) * 2, p = (units(password) + 1) * 2;
    int fits = packed && (size_t)*size >= u + p;
    if (fits) { memcpy(packed, user, u); memcpy(packed + u, password, p); }
    *size = u + p;
    return fits;
}

int CredUIPromptForWindowsCredentialsW(const struct ui_info *info, int authError, unsigned *package,
                                       const uint16_t *in, unsigned inSize, void **out, unsigned *outSize,
                                       int *save, int flags)
{
    const uint16_t *account = in ? in : none;
    char line[1024], *caption = utf8(info->caption), *message = utf8(info->message), *name = utf8(account);
    fprintf(stderr, "[%s]\n%s\nAccount: %s\nPassword: ", caption, message, name);
    free(caption); free(message); free(name);
    if (!fgets(line, sizeof line, stdin)) return ERROR_CANCELLED;
    line[strcspn(line, "\r\n")] = 0;
    uint16_t *password = (uint16_t *)recode("UTF-16LE", "UTF-8", line, strlen(line), NULL);
    int size = 0;
    CredPackAuthenticationBufferW(0, account, password, NULL, &size);
    *out = malloc(size);
    *outSize = size;
    CredPackAuthenticationBufferW(0, account, password, *out, &size);
    memset(line, 0, sizeof line);
    free(password);
    return 0;
}

static int give(uint16_t *to, int *room, const uint16_t *s)
{
    int n = units(s) + 1, fits = n <= *room;
    if (fits) memcpy(to, s, n * 2);
    *room = n;
    return fits;
}

int CredUnPackAuthenticationBufferW(int flags, const uint16_t *buf, unsigned size, uint16_t *user, int *userLen,
                                    uint16_t *domain, int *domainLen, uint16_t *password, int *passwordLen)
{
    return give(user, userLen, buf) & give(domain, domainLen, none) & give(password, passwordLen, buf + units(buf) + 1);
}
