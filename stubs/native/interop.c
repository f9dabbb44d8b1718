/* Helpers for the managed stand-ins (stubs/StandIns), built by build.sh into libstandininterop.so:
 * StandInCall calls a native function pointer (a callback the library handed to a Windows DLL, or a
 * COM vtable slot) with up to 12 integer or pointer arguments. Mono turns a function pointer made
 * from a managed delegate back into that delegate, of the library's own (private) delegate type, so
 * the stand-ins call such pointers through here, as the Windows DLL would. */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef intptr_t (*standin_fn)(intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t,
                               intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);

EXPORT intptr_t StandInCall(standin_fn fn, intptr_t a1, intptr_t a2, intptr_t a3, intptr_t a4, intptr_t a5, intptr_t a6,
                            intptr_t a7, intptr_t a8, intptr_t a9, intptr_t a10, intptr_t a11, intptr_t a12)
{
    return fn(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12);
}

/* StandInTrackAllocations installs allocation functions in Mono through its own embedding hook
 * (mono_set_allocator_vtable) that record the size asked for each block the runtime allocates from
 * then on, Marshal.AllocHGlobal's among them (LocalAlloc's and GlobalAlloc's on Windows, whose heap
 * knows each block's size); StandInAllocationSize gives that size, or -1 for a block not recorded.
 * The blocks themselves are the C allocator's, so memory freed by either side stays valid. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>

typedef struct {
    int version;
    void *(*malloc)(size_t size);
    void *(*realloc)(void *mem, size_t size);
    void (*free)(void *mem);
    void *(*calloc)(size_t count, size_t size);
} allocator_vtable;

typedef struct block {
    void *pointer;
    size_t size;
    struct block *next;
} block;

#define BUCKETS 65536
static block *blocks[BUCKETS];
static pthread_mutex_t blocks_lock = PTHREAD_MUTEX_INITIALIZER;

static block **find(uintptr_t pointer)
{
    block **b = &blocks[(pointer >> 4) % BUCKETS];
    while (*b && (uintptr_t)(*b)->pointer != pointer)
        b = &(*b)->next;
    return b;
}

/* blocks are known by their address (an integer: a freed block's is only a key) */
static void forget(uintptr_t pointer)
{
    pthread_mutex_lock(&blocks_lock);
    block **b = find(pointer), *found = *b;
    if (found) {
        *b = found->next;
        free(found);
    }
    pthread_mutex_unlock(&blocks_lock);
}

static void record(void *pointer, size_t size)
{
    if (!pointer)
        return;
    pthread_mutex_lock(&blocks_lock);
    block **b = find((uintptr_t)pointer);
    if (!*b && (*b = calloc(1, sizeof(block))))
        (*b)->pointer = pointer;
    if (*b)
        (*b)->size = size;
    pthread_mutex_unlock(&blocks_lock);
}

static void *tracked_malloc(size_t size)
{
    void *pointer = malloc(size);
    record(pointer, size);
    return pointer;
}

static void *tracked_realloc(void *mem, size_t size)
{
    if (mem)
        forget((uintptr_t)mem); /* a block that fails to grow stays, unrecorded */
    void *pointer = realloc(mem, size);
    record(pointer, size);
    return pointer;
}

static void tracked_free(void *mem)
{
    if (mem)
        forget((uintptr_t)mem);
    free(mem);
}

static void *tracked_calloc(size_t count, size_t size)
{
    void *pointer = calloc(count, size);
    record(pointer, count * size);
    return pointer;
}

EXPORT int StandInTrackAllocations(void)
{
    static allocator_vtable vtable = { 1, tracked_malloc, tracked_realloc, tracked_free, tracked_calloc };
    int (*set)(allocator_vtable *) = (int (*)(allocator_vtable *))dlsym(RTLD_DEFAULT, "mono_set_allocator_vtable");
    return set ? set(&vtable) : 0;
}

EXPORT intptr_t StandInAllocationSize(void *pointer)
{
    pthread_mutex_lock(&blocks_lock);
    block *found = *find((uintptr_t)pointer);
    intptr_t size = found ? (intptr_t)found->size : -1;
    pthread_mutex_unlock(&blocks_lock);
    return size;
}
