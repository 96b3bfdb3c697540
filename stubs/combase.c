/* Stand-in for Windows Hello (combase.dll's WinRT activation of
 * Windows.Security.Credentials.UI.UserConsentVerifier): a plain stand-in
 * device, not a rebuilt one. Its state comes from two settings:
 * STUB_HELLO_AVAILABILITY, the availability (0 available, 1 device not
 * present, 2 not configured, 3 disabled by policy, 4 busy; unset: 1), and
 * STUB_HELLO_RESULT, the answer the person gives when asked to verify
 * (0 verified, 1-4 as above, 5 retries exhausted, 6 canceled; unset: 6).
 * It shows the prompt's message, and the owner window when given, on stderr.
 * Every operation it hands out has already completed. */
#include <stdio.h>
#include <string.h>
#include "stub.h"

#define E_NOINTERFACE ((int)0x80004002)
#define CLASS_E_CLASSNOTAVAILABLE ((int)0x80040111)

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guid;

static const guid IID_Statics   = { 0xAF4F3F91, 0x564C, 0x4DDC, { 0xB8, 0xB5, 0x97, 0x34, 0x47, 0x62, 0x7C, 0x65 } };
static const guid IID_Interop   = { 0x39E050C3, 0x4E74, 0x441A, { 0x8D, 0xC0, 0xB8, 0x11, 0x04, 0xDF, 0x94, 0x9C } };
static const guid IID_OpResult  = { 0xFD596FFD, 0x2318, 0x558F, { 0x9D, 0xBE, 0xD2, 0x1D, 0xF4, 0x37, 0x64, 0xA5 } };
static const guid IID_AsyncInfo = { 0x00000036, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };

struct object { void **vtbl; int value; };

static void *statics_vtbl[8], *interop_vtbl[7], *op_vtbl[9], *info_vtbl[10];

static struct object *make(void **vtbl, int value)
{
    struct object *o = malloc(sizeof *o);
    o->vtbl = vtbl;
    o->value = value;
    return o;
}

static int setting(const char *name, int unset)
{
    const char *v = getenv(name);
    return v && *v ? atoi(v) : unset;
}

static int QueryInterface(struct object *self, const guid *iid, void **out)
{
    *out = NULL;
    if (self->vtbl != op_vtbl || memcmp(iid, &IID_AsyncInfo, sizeof *iid)) return E_NOINTERFACE;
    *out = make(info_vtbl, self->value);
    return 0;
}

static unsigned Release(struct object *self) { free(self); return 0; }

static int CheckAvailabilityAsync(struct object *self, void **op)
{
    *op = make(op_vtbl, setting("STUB_HELLO_AVAILABILITY", 1));
    return 0;
}

static int RequestVerificationAsync(struct object *self, const uint16_t *message, void **op)
{
    char *text = utf8(message);
    fprintf(stderr, "[Windows Hello] %s\n", text);
    free(text);
    *op = make(op_vtbl, setting("STUB_HELLO_RESULT", 6));
    return 0;
}

static int RequestVerificationForWindowAsync(struct object *self, void *hwnd, const uint16_t *message,
                                             const guid *riid, void **op)
{
    *op = NULL;
    if (memcmp(riid, &IID_OpResult, sizeof *riid)) return E_NOINTERFACE;
    fprintf(stderr, "[Windows Hello] owner window %ld\n", (long)hwnd);
    return RequestVerificationAsync(self, message, op);
}

static int get_Status(struct object *self, int *status) { *status = 1; return 0; }
static int Cancel(struct object *self) { return 0; }
static int GetResults(struct object *self, int *value) { *value = self->value; return 0; }

static void *statics_vtbl[8] = { QueryInterface, NULL, Release, NULL, NULL, NULL, CheckAvailabilityAsync, RequestVerificationAsync };
static void *interop_vtbl[7] = { QueryInterface, NULL, Release, NULL, NULL, NULL, RequestVerificationForWindowAsync };
static void *op_vtbl[9] = { QueryInterface, NULL, Release, NULL, NULL, NULL, NULL, NULL, GetResults };
static void *info_vtbl[10] = { QueryInterface, NULL, Release, NULL, NULL, NULL, NULL, get_Status, NULL, Cancel };

int RoInitialize(int type) { return 0; }

int WindowsCreateString(const uint16_t *s, int length, uint16_t **hstring)
{
    *hstring = calloc(length + 1, 2);
    memcpy(*hstring, s, length * 2);
    return 0;
}

int WindowsDeleteString(uint16_t *hstring) { free(hstring); return 0; }

int RoGetActivationFactory(const uint16_t *classId, const guid *iid, void **factory)
{
    char *name = utf8(classId);
    int known = !strcmp(name, "Windows.Security.Credentials.UI.UserConsentVerifier");
    free(name);
    *factory = NULL;
    if (!known) return CLASS_E_CLASSNOTAVAILABLE;
    if (!memcmp(iid, &IID_Statics, sizeof *iid)) *factory = make(statics_vtbl, 0);
    else if (!memcmp(iid, &IID_Interop, sizeof *iid)) *factory = make(interop_vtbl, 0);
    else return E_NOINTERFACE;
    return 0;
}
