/*
 * Stand-in for LabVIEW, the host program that loads NationalInstruments.LabVIEW.
 * It is not LabVIEW: it holds only the LabVIEW functions that the assembly calls (Module.cs),
 * built to libLabVIEW.so and found beside the assembly:
 *   - the memory manager: handles (a master pointer to a block) that grow zero-filled and move;
 *   - paths: a path is a block holding its text;
 *   - .NET refnum cookies: a table of (app domain, object ID);
 *   - EventCallbackVICall: prints one line for each callback, where LabVIEW would run the VI.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t MgErr;
enum { mgNoErr = 0, mgArgErr = 1, mFullErr = 2 };

/* ---- memory manager ---- */

/* A handle points to a master pointer; the block behind it starts after its size. */
typedef struct { size_t size; size_t pad; } BlockHeader;

static void *NewBlock(size_t size)
{
    BlockHeader *header = calloc(1, sizeof(BlockHeader) + size);
    if (header == NULL)
        return NULL;
    header->size = size;
    return header + 1;
}

static size_t BlockSize(void *block)
{
    return ((BlockHeader *)block - 1)->size;
}

static void FreeBlock(void *block)
{
    free((BlockHeader *)block - 1);
}

void **DSNewHandle(uint32_t size)
{
    void **handle = malloc(sizeof(void *));
    if (handle == NULL)
        return NULL;
    *handle = NewBlock(size);
    if (*handle == NULL) {
        free(handle);
        return NULL;
    }
    return handle;
}

void **DSNewHClr(uint32_t size)
{
    return DSNewHandle(size); /* blocks are always zero-filled here */
}

/* Resize: the block moves, keeps its contents, and what it gains is zero-filled. */
MgErr DSSetHSzClr(void **handle, uint32_t size)
{
    if (handle == NULL || *handle == NULL)
        return mgArgErr;
    void *block = NewBlock(size);
    if (block == NULL)
        return mFullErr;
    size_t old = BlockSize(*handle);
    memcpy(block, *handle, old < size ? old : size);
    FreeBlock(*handle);
    *handle = block;
    return mgNoErr;
}

MgErr DSDisposeHandle(void **handle)
{
    if (handle == NULL)
        return mgArgErr;
    if (*handle != NULL)
        FreeBlock(*handle);
    free(handle);
    return mgNoErr;
}

void MoveBlock(const void *source, void *destination, uint32_t size)
{
    memmove(destination, source, size);
}

/* ---- paths ---- */

typedef struct { int32_t length; char text[]; } PathRef;

MgErr FTextToPath(const uint8_t *text, int32_t length, PathRef **path)
{
    if (path == NULL || length < 0)
        return mgArgErr;
    PathRef *result = realloc(*path, sizeof(PathRef) + length + 1);
    if (result == NULL)
        return mFullErr;
    result->length = length;
    memcpy(result->text, text, length);
    result->text[length] = 0;
    *path = result;
    return mgNoErr;
}

/* A new handle holding the path's text, NUL-terminated. */
uint8_t **PathToCString(PathRef *path)
{
    uint8_t **handle = (uint8_t **)DSNewHandle(path->length + 1);
    if (handle != NULL)
        memcpy(*handle, path->text, path->length + 1);
    return handle;
}

int32_t FIsAPath(PathRef *path)
{
    return path != NULL;
}

void FDestroyPath(PathRef **path)
{
    if (path != NULL) {
        free(*path);
        *path = NULL;
    }
}

/* ---- .NET refnum cookies ---- */

typedef struct { int32_t appDomain; int32_t objectId; } CookieEntry;
static CookieEntry *cookies;
static uint32_t numCookies;

MgErr DNAllocCookieForObject(int32_t appDomain, int32_t objectId, int32_t flags, uint32_t *cookie)
{
    CookieEntry *grown = realloc(cookies, (numCookies + 1) * sizeof(CookieEntry));
    (void)flags;
    if (grown == NULL)
        return mFullErr;
    cookies = grown;
    cookies[numCookies].appDomain = appDomain;
    cookies[numCookies].objectId = objectId;
    *cookie = ++numCookies;
    return mgNoErr;
}

MgErr DNGetClassInstanceFromCookie(void *context, uint32_t cookie, int32_t *appDomain, int32_t *objectId)
{
    (void)context;
    if (cookie == 0 || cookie > numCookies)
        return mgArgErr;
    *appDomain = cookies[cookie - 1].appDomain;
    *objectId = cookies[cookie - 1].objectId;
    return mgNoErr;
}

/* ---- event callbacks ---- */

/* block: int32 viReference, type, cookie, userParameter, flags, numArgs, returnValue, args[numArgs] */
MgErr EventCallbackVICall(const int32_t *block)
{
    printf("EventCallbackVICall vi=%d type=%d cookie=%d user=%d args=%d\n",
           block[0], block[1], block[2], block[3], block[5]);
    fflush(stdout);
    return mgNoErr;
}
