/* Helpers for the managed stand-ins (stubs/StandIns), built by build.sh into libstandininterop.so:
 * StandInCall calls a native function pointer (a callback the library handed to a Windows DLL, or a
 * COM vtable slot) with up to 12 integer or pointer arguments. Mono turns a function pointer made
 * from a managed delegate back into that delegate, of the library's own (private) delegate type, so
 * the stand-ins call such pointers through here, as the Windows DLL would. */
#define _GNU_SOURCE /* dl_iterate_phdr */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef intptr_t (*standin_fn)(intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t,
                               intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);

EXPORT intptr_t StandInCall(standin_fn fn, intptr_t a1, intptr_t a2, intptr_t a3, intptr_t a4, intptr_t a5, intptr_t a6,
                            intptr_t a7, intptr_t a8, intptr_t a9, intptr_t a10, intptr_t a11, intptr_t a12)
{
    return fn(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12);
}

/* StandInTrackAllocations makes the runtime's calls of malloc, realloc, calloc and free (those of the
 * program, Mono, through its relocated slots: this Mono build's own allocator hook is compiled out)
 * go through functions that record the size asked for each block allocated from then on,
 * Marshal.AllocHGlobal's among them (LocalAlloc's and GlobalAlloc's on Windows, whose heap knows each
 * block's size); StandInAllocationSize gives that size, or -1 for a block not recorded. The blocks
 * themselves are the C allocator's, so memory freed by either side stays valid. */
#include <dlfcn.h>
#include <link.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct block {
    uintptr_t pointer;
    size_t size;
    struct block *next;
} block;

#define BUCKETS 65536
static block *blocks[BUCKETS];
static pthread_mutex_t blocks_lock = PTHREAD_MUTEX_INITIALIZER;

/* blocks are known by their address (an integer: a freed block's is only a key) */
static block **find(uintptr_t pointer)
{
    block **b = &blocks[(pointer >> 4) % BUCKETS];
    while (*b && (*b)->pointer != pointer)
        b = &(*b)->next;
    return b;
}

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
        (*b)->pointer = (uintptr_t)pointer;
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

/* points the program's relocated slots of the four functions at their tracked ones */
static void patch(const ElfW(Rela) *relocations, size_t size, const ElfW(Sym) *symbols, const char *names, ElfW(Addr) base)
{
    static const struct { const char *name; void *real, *tracked; } functions[] = {
        { "malloc", (void *)malloc, (void *)tracked_malloc }, { "realloc", (void *)realloc, (void *)tracked_realloc },
        { "calloc", (void *)calloc, (void *)tracked_calloc }, { "free", (void *)free, (void *)tracked_free } };
    long page = sysconf(_SC_PAGESIZE);
    for (size_t i = 0; relocations && i < size / sizeof(ElfW(Rela)); i++) {
        const char *name = names + symbols[ELF64_R_SYM(relocations[i].r_info)].st_name;
        void **slot = (void **)(base + relocations[i].r_offset);
        for (size_t f = 0; f < sizeof(functions) / sizeof(functions[0]); f++) {
            if (ELF64_R_SYM(relocations[i].r_info) && !strcmp(name, functions[f].name) && *slot == functions[f].real) {
                void *start = (void *)((uintptr_t)slot & ~(uintptr_t)(page - 1));
                mprotect(start, page, PROT_READ | PROT_WRITE);
                *slot = functions[f].tracked;
            }
        }
    }
}

static int patch_program(struct dl_phdr_info *info, size_t size, void *patched)
{
    (void)size;
    ElfW(Addr) base = info->dlpi_addr, symbols = 0, names = 0, rela = 0, jmprel = 0;
    size_t relasz = 0, pltrelsz = 0;
    for (int i = 0; i < info->dlpi_phnum; i++) {
        if (info->dlpi_phdr[i].p_type != PT_DYNAMIC)
            continue;
        for (const ElfW(Dyn) *d = (const ElfW(Dyn) *)(base + info->dlpi_phdr[i].p_vaddr); d->d_tag != DT_NULL; d++) {
            /* the loader has made most addresses absolute in place; one still relative gets the base */
            ElfW(Addr) address = d->d_un.d_ptr < base ? base + d->d_un.d_ptr : d->d_un.d_ptr;
            switch (d->d_tag) {
            case DT_SYMTAB: symbols = address; break;
            case DT_STRTAB: names = address; break;
            case DT_RELA: rela = address; break;
            case DT_JMPREL: jmprel = address; break;
            case DT_RELASZ: relasz = d->d_un.d_val; break;
            case DT_PLTRELSZ: pltrelsz = d->d_un.d_val; break;
            }
        }
    }
    if (symbols && names) {
        patch((const ElfW(Rela) *)rela, relasz, (const ElfW(Sym) *)symbols, (const char *)names, base);
        patch((const ElfW(Rela) *)jmprel, pltrelsz, (const ElfW(Sym) *)symbols, (const char *)names, base);
        *(int *)patched = 1;
    }
    return 1; /* the first object is the program */
}

EXPORT int StandInTrackAllocations(void)
{
    static int patched;
    Dl_info self;
    /* kept loaded while the runtime shuts down (it unloads the libraries it loaded, then frees) */
    if (!patched && dladdr((void *)tracked_free, &self) && dlopen(self.dli_fname, RTLD_NOW | RTLD_NODELETE))
        dl_iterate_phdr(patch_program, &patched);
    return patched;
}

EXPORT intptr_t StandInAllocationSize(void *pointer)
{
    pthread_mutex_lock(&blocks_lock);
    block *found = *find((uintptr_t)pointer);
    intptr_t size = found ? (intptr_t)found->size : -1;
    pthread_mutex_unlock(&blocks_lock);
    return size;
}
