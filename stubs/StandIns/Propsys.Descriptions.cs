// Stands in for propsys's PSGetPropertyDescription with an empty property schema: every key is unknown
// (TYPE_E_ELEMENTNOTFOUND, no description), so a folder's columns keep their own states. A stand-in with
// a schema of the system's properties (the property system's area) replaces this one.
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("propsys.dll")]
    internal static class PropsysDescriptions
    {
        private const int TYPE_E_ELEMENTNOTFOUND = unchecked((int)0x8002802B);
        private const int E_POINTER = unchecked((int)0x80004003);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int PSGetPropertyDescriptionFn(IntPtr key, IntPtr riid, IntPtr description);

        private static readonly PSGetPropertyDescriptionFn PSGetPropertyDescription = (key, riid, description) =>
        {
            if (key == IntPtr.Zero || description == IntPtr.Zero)
                return E_POINTER;

            Marshal.WriteIntPtr(description, IntPtr.Zero);
            return TYPE_E_ELEMENTNOTFOUND;
        };
    }
}
