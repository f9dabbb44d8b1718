/* Stand-in for the exports of one Windows DLL (kernel32, shell32, ole32...) on Linux/Mono.
 * build.sh compiles this file once per DLL into lib<dll>.so, with EXPORTS naming a list of
 * X(Name) lines and DLL the DLL's name. Each export forwards its arguments to a function that the
 * managed stand-ins (stubs/StandIns) set at run time through StandInSet. Every argument of these
 * exports is an integer or a pointer (structures go by pointer), so one shape serves them all on
 * x86-64 and arm64, where the caller cleans the stack and extra arguments are ignored. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef intptr_t (*standin_fn)(intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t,
                               intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);

static void standin_unset(const char *name)
{
    fprintf(stderr, "stand-in %s!%s was called but no implementation is set\n", DLL, name);
    abort();
}

#define X(name) \
    static standin_fn p_##name; \
    EXPORT intptr_t name(intptr_t a1, intptr_t a2, intptr_t a3, intptr_t a4, intptr_t a5, intptr_t a6, \
                         intptr_t a7, intptr_t a8, intptr_t a9, intptr_t a10, intptr_t a11, intptr_t a12) \
    { \
        if (!p_##name) \
            standin_unset(#name); \
        return p_##name(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12); \
    }
#include EXPORTS
#undef X

static const struct { const char *name; standin_fn *fn; } exports[] = {
#define X(name) { #name, &p_##name },
#include EXPORTS
#undef X
};

/* Returns the address of the export `name` (what GetProcAddress would give), or NULL. */
EXPORT void *StandInGet(const char *name)
{
#define X(name_) if (!strcmp(#name_, name)) return (void *)&name_;
#include EXPORTS
#undef X
    return NULL;
}

/* Sets the implementation of the export `name`; returns 0 if this library has no such export. */
EXPORT int StandInSet(const char *name, void *fn)
{
    for (size_t i = 0; i < sizeof(exports) / sizeof(exports[0]); i++)
    {
        if (!strcmp(exports[i].name, name))
        {
            *exports[i].fn = (standin_fn)fn;
            return 1;
        }
    }
    return 0;
}

/* IUnknown's AddRef and Release for the stand-ins' native COM objects, which count nothing (see
 * StandIns/NativeComObject.cs): native, so that releasing them never calls back into managed code. */
static intptr_t standin_noref(intptr_t self)
{
    (void)self;
    return 1;
}

EXPORT void *StandInNoRef(void)
{
    return (void *)standin_noref;
}
