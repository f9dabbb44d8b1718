// Helpers of the stand-ins (not a stand-in): calling a native function pointer the library handed to a
// Windows DLL (callbacks, COM vtable slots) through stubs/native/interop.c, and finding the native
// forwarder of an export (what GetProcAddress gives), and loading a copy of a stand-in library whose exports
// have their own implementations.
using System;
using System.IO;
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

        // a copy of a stand-in library (one per proxy file loaded: its own exports, see Proxy.Export)
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate IntPtr ForwardFn(IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6,
            IntPtr a7, IntPtr a8, IntPtr a9, IntPtr a10, IntPtr a11, IntPtr a12);

        [StructLayout(LayoutKind.Sequential)]
        private struct DlInfo
        {
            public IntPtr FileName, FileBase, SymbolName, SymbolAddress;
        }

        [DllImport("libdl.so.2")]
        private static extern int dladdr(IntPtr address, out DlInfo info);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr library, string name);

        public static IntPtr Forward(IntPtr fn, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6,
            IntPtr a7, IntPtr a8, IntPtr a9, IntPtr a10, IntPtr a11, IntPtr a12) => Call12(fn, a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12);

        /// <summary>Loads a new copy of the library holding <paramref name="export"/>: its exports have their own implementations.</summary>
        public static IntPtr LoadCopy(IntPtr export)
        {
            dladdr(export, out var info);
            var copy = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".so");
            File.Copy(Marshal.PtrToStringAnsi(info.FileName), copy);
            try
            {
                return dlopen(copy, 2); // RTLD_NOW
            }
            finally
            {
                File.Delete(copy);
            }
        }

        public static IntPtr Symbol(IntPtr library, string name) => dlsym(library, name);

        /// <summary>Sets the implementation of export <paramref name="name"/> of a library copy (its StandInSet).</summary>
        public static void SetExport(IntPtr library, string name, ForwardFn implementation)
        {
            var text = Marshal.StringToHGlobalAnsi(name);
            try
            {
                Call(dlsym(library, "StandInSet"), text.ToInt64(), Marshal.GetFunctionPointerForDelegate(implementation).ToInt64());
            }
            finally
            {
                Marshal.FreeHGlobal(text);
            }
        }
    }
}
