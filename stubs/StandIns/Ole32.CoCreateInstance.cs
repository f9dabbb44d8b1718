// Stands in for ole32's CoCreateInstance with an empty class registry: no COM server is installed on this
// machine, so every class is REGDB_E_CLASSNOTREG. Stand-ins of Windows's COM classes (known folder
// manager, shell objects...) add their classes here.
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("ole32")]
    internal static class Ole32CoCreateInstance
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        private const int E_POINTER = unchecked((int)0x80004003);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int CoCreateInstanceFn(IntPtr clsid, IntPtr outer, int context, IntPtr iid, IntPtr result);

        private static readonly CoCreateInstanceFn CoCreateInstance = (clsid, outer, context, iid, result) =>
        {
            if (result == IntPtr.Zero)
                return E_POINTER;

            Marshal.WriteIntPtr(result, IntPtr.Zero);
            return REGDB_E_CLASSNOTREG;
        };
    }
}
