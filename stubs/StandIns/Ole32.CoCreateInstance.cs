// Stands in for ole32's CoCreateInstance: the classes that the stand-ins of this folder serve
// (Register), each creating its object and handing out the interface asked for. Mono's own
// creation of [ComImport] classes (new ShellUtilities.NewMenu()) comes here too. Other classes are
// not registered: REGDB_E_CLASSNOTREG.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("ole32")]
    public static class Ole32CoCreateInstance
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
        private static readonly Dictionary<Guid, Func<IntPtr, IntPtr, int>> _classes = new Dictionary<Guid, Func<IntPtr, IntPtr, int>>();

        /// <summary>Serves a class: <paramref name="create"/> takes the REFIID and the out pointer and returns an HRESULT.</summary>
        public static void Register(Guid clsid, Func<IntPtr, IntPtr, int> create)
        {
            lock (_classes)
            {
                _classes[clsid] = create;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int CoCreateInstanceFn(IntPtr rclsid, IntPtr pUnkOuter, int dwClsContext, IntPtr riid, IntPtr ppv);

        private static readonly CoCreateInstanceFn CoCreateInstance = (rclsid, pUnkOuter, dwClsContext, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            if (pUnkOuter != IntPtr.Zero)
                return CLASS_E_NOAGGREGATION;

            Func<IntPtr, IntPtr, int> create;
            lock (_classes)
            {
                if (!_classes.TryGetValue(Marshal.PtrToStructure<Guid>(rclsid), out create))
                    return REGDB_E_CLASSNOTREG;
            }
            return create(riid, ppv);
        };
    }
}
