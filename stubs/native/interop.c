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
