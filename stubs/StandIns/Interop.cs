// Helpers of the stand-ins (not a stand-in): calling a native function pointer the library handed to a
// Windows DLL (callbacks, COM vtable slots) through stubs/native/interop.c, and finding the native
// forwarder of an export (what GetProcAddress gives).
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    internal static class Interop
    {
        [DllImport("standininterop", EntryPoint = "StandInCall")]
        private static extern IntPtr Call12(IntPtr fn, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6,
            IntPtr a7, IntPtr a8, IntPtr a9, IntPtr a10, IntPtr a11, IntPtr a12);

        [DllImport("valvivanproxy", EntryPoint = "StandInGet", CharSet = CharSet.Ansi)]
        private static extern IntPtr ProxyExport(string name);

        /// <summary>Calls the native function <paramref name="fn"/>; every argument is an integer or a pointer.</summary>
        public static long Call(IntPtr fn, params long[] args)
        {
            if (args.Length > 12)
                throw new ArgumentOutOfRangeException(nameof(args));

            var a = new IntPtr[12];
            for (var i = 0; i < args.Length; i++)
            {
                a[i] = new IntPtr(args[i]);
            }
            return Call12(fn, a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11]).ToInt64();
        }

        /// <summary>Calls a function returning an HRESULT or a BOOL (32 bits).</summary>
        public static int CallInt(IntPtr fn, params long[] args) => unchecked((int)Call(fn, args));

        /// <summary>Calls slot <paramref name="slot"/> of the COM interface <paramref name="self"/>.</summary>
        public static int CallSlot(IntPtr self, int slot, params long[] args)
        {
            var all = new long[args.Length + 1];
            all[0] = self.ToInt64();
            args.CopyTo(all, 1);
            return CallInt(Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), slot * IntPtr.Size), all);
        }

        /// <summary>The address of the native forwarder of the proxy stand-in's export, or zero.</summary>
        public static IntPtr GetProxyExport(string name) => ProxyExport(name);
    }
}
