/*
 * Stand-in for Windows' fusion.dll, which is not on Mono: only CreateAssemblyEnum, built to
 * libfusion.so and mapped from "fusion.dll" by NationalInstruments.LabVIEW.dll.config.
 * It enumerates Mono's GAC folder (/usr/lib/mono/gac, or the folder FUSION_GAC_DIR names):
 * one IAssemblyName for each <Name>/<Version>_<Culture>_<Token>/ folder. Its COM objects answer
 * QueryInterface, AddRef and Release; GetNextAssembly and GetDisplayName work; the methods that
 * no caller uses answer E_NOTIMPL.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_NOT_SUFFICIENT_BUFFER ((HRESULT)0x8007007A)

enum { DISPLAY_VERSION = 1, DISPLAY_CULTURE = 2, DISPLAY_PUBLIC_KEY_TOKEN = 4 };

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAssemblyEnum = {0x21b8916c, 0xf28e, 0x11d2, {0xa4, 0x73, 0x00, 0xc0, 0x4f, 0x8e, 0xf4, 0x48}};
static const GUID IID_IAssemblyName = {0xCD193BC0, 0xB4BC, 0x11d2, {0x98, 0x33, 0x00, 0xC0, 0x4F, 0xC3, 0x1D, 0x2E}};

/* Every object starts with its vtable, its interface and its reference count. */
typedef struct Object {
    void **vtable;
    const GUID *iid;
    int32_t refs;
    void (*destroy)(struct Object *);
} Object;

static HRESULT QueryInterface(Object *self, const GUID *iid, void **ppv)
{
    if (ppv == NULL)
        return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0) {
        *ppv = NULL;
        return E_NOINTERFACE;
    }
    self->refs++;
    *ppv = self;
    return S_OK;
}

static uint32_t AddRef(Object *self)
{
    return ++self->refs;
}

static uint32_t Release(Object *self)
{
    int32_t refs = --self->refs;
    if (refs == 0)
        self->destroy(self);
    return refs;
}

static void InitObject(Object *self, void **vtable, const GUID *iid, void (*destroy)(Object *))
{
    self->vtable = vtable;
    self->iid = iid;
    self->refs = 1;
    self->destroy = destroy;
}

static HRESULT NotImplemented(void)
{
    return E_NOTIMPL;
}

/* ---- IAssemblyName ---- */

typedef struct {
    Object base;
    char *name, *version, *culture, *token;
} AssemblyName;

static void DestroyName(Object *self)
{
    AssemblyName *name = (AssemblyName *)self;
    free(name->name);
    free(name->version);
    free(name->culture);
    free(name->token);
    free(name);
}

static HRESULT GetDisplayName(AssemblyName *self, uint16_t *buffer, uint32_t *pcc, uint32_t flags)
{
    char text[1024];
    int length = snprintf(text, sizeof(text), "%s", self->name);
    if (flags & DISPLAY_VERSION)
        length += snprintf(text + length, sizeof(text) - length, ", Version=%s", self->version);
    if (flags & DISPLAY_CULTURE)
        length += snprintf(text + length, sizeof(text) - length, ", Culture=%s",
                           *self->culture ? self->culture : "neutral");
    if (flags & DISPLAY_PUBLIC_KEY_TOKEN)
        length += snprintf(text + length, sizeof(text) - length, ", PublicKeyToken=%s",
                           *self->token ? self->token : "null");
    if (pcc == NULL)
        return E_POINTER;
    if (buffer == NULL || *pcc < (uint32_t)length + 1) {
        *pcc = length + 1;
        return E_NOT_SUFFICIENT_BUFFER;
    }
    for (int i = 0; i <= length; i++)
        buffer[i] = (unsigned char)text[i];
    *pcc = length + 1;
    return S_OK;
}

static void *nameVtable[] = {
    QueryInterface, AddRef, Release,
    NotImplemented, /* SetProperty */
    NotImplemented, /* GetProperty */
    NotImplemented, /* Finalize */
    GetDisplayName,
    NotImplemented, /* Reserved */
    NotImplemented, /* GetName */
    NotImplemented, /* GetVersion */
    NotImplemented, /* IsEqual */
    NotImplemented, /* Clone */
};

/* ---- IAssemblyEnum ---- */

typedef struct {
    Object base;
    char **entries; /* "<Name>/<Version>_<Culture>_<Token>" */
    size_t count, next;
} AssemblyEnum;

static void DestroyEnum(Object *self)
{
    AssemblyEnum *assemblyEnum = (AssemblyEnum *)self;
    for (size_t i = 0; i < assemblyEnum->count; i++)
        free(assemblyEnum->entries[i]);
    free(assemblyEnum->entries);
    free(assemblyEnum);
}

static HRESULT GetNextAssembly(AssemblyEnum *self, void *reserved, Object **ppName, uint32_t flags)
{
    (void)reserved;
    (void)flags;
    if (ppName == NULL)
        return E_POINTER;
    *ppName = NULL;
    if (self->next >= self->count)
        return S_FALSE;

    const char *entry = self->entries[self->next++];
    const char *slash = strchr(entry, '/');
    const char *first = strchr(slash, '_');
    const char *last = strrchr(slash, '_');
    AssemblyName *name = calloc(1, sizeof(AssemblyName));
    if (name == NULL)
        return E_OUTOFMEMORY;
    InitObject(&name->base, nameVtable, &IID_IAssemblyName, DestroyName);
    name->name = strndup(entry, slash - entry);
    name->version = strndup(slash + 1, first - slash - 1);
    name->culture = strndup(first + 1, last - first - 1);
    name->token = strdup(last + 1);
    *ppName = &name->base;
    return S_OK;
}

static void *enumVtable[] = {
    QueryInterface, AddRef, Release,
    GetNextAssembly,
    NotImplemented, /* Reset */
    NotImplemented, /* Clone */
};

static int CompareEntries(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static int AddEntry(AssemblyEnum *assemblyEnum, const char *name, const char *version)
{
    char **grown = realloc(assemblyEnum->entries, (assemblyEnum->count + 1) * sizeof(char *));
    if (grown == NULL)
        return 0;
    assemblyEnum->entries = grown;
    grown[assemblyEnum->count] = malloc(strlen(name) + strlen(version) + 2);
    if (grown[assemblyEnum->count] == NULL)
        return 0;
    sprintf(grown[assemblyEnum->count++], "%s/%s", name, version);
    return 1;
}

HRESULT CreateAssemblyEnum(Object **ppEnum, void *pUnkReserved, Object *pName, uint32_t flags, void *pvReserved)
{
    (void)pUnkReserved;
    (void)pName;
    (void)flags;
    (void)pvReserved;
    if (ppEnum == NULL)
        return E_POINTER;
    AssemblyEnum *assemblyEnum = calloc(1, sizeof(AssemblyEnum));
    if (assemblyEnum == NULL)
        return E_OUTOFMEMORY;
    InitObject(&assemblyEnum->base, enumVtable, &IID_IAssemblyEnum, DestroyEnum);

    const char *gac = getenv("FUSION_GAC_DIR");
    if (gac == NULL || *gac == 0)
        gac = "/usr/lib/mono/gac";
    DIR *names = opendir(gac);
    struct dirent *nameEntry;
    while (names != NULL && (nameEntry = readdir(names)) != NULL) {
        if (nameEntry->d_name[0] == '.')
            continue;
        char path[4096];
        snprintf(path, sizeof(path), "%s/%s", gac, nameEntry->d_name);
        DIR *versions = opendir(path);
        struct dirent *versionEntry;
        while (versions != NULL && (versionEntry = readdir(versions)) != NULL) {
            const char *first = strchr(versionEntry->d_name, '_');
            if (versionEntry->d_name[0] == '.' || first == NULL || strrchr(versionEntry->d_name, '_') == first)
                continue;
            if (!AddEntry(assemblyEnum, nameEntry->d_name, versionEntry->d_name))
                break;
        }
        if (versions != NULL)
            closedir(versions);
    }
    if (names != NULL)
        closedir(names);
    qsort(assemblyEnum->entries, assemblyEnum->count, sizeof(char *), CompareEntries);

    *ppEnum = &assemblyEnum->base;
    return S_OK;
}
