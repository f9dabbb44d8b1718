// Stands in for ole32's CoCreateInstance (also what Mono calls for `new` of a [ComImport] class):
// the classes that Windows itself provides and that have a stand-in here (the shell's file
// operation, the common file open dialog, and those other stand-ins Register) are made from their CLSID; any other class is looked up
// as COM looks it up in HKEY_CLASSES_ROOT, that is HKCU\Software\Classes over
// HKLM\Software\Classes, and a .NET in-process server (InprocServer32 = mscoree.dll with its
// Assembly, Class and CodeBase values, what the runtime's shim reads) is loaded and instantiated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace StandIns
{
    [StandInFor("ole32")]
    public static class Ole32CoCreateInstance
    {
        public const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        public const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);

        // CLSID -> the stand-in that makes an object and gives its interface riid at ppv
        private static readonly Dictionary<Guid, Func<IntPtr, IntPtr, int>> _classes = new Dictionary<Guid, Func<IntPtr, IntPtr, int>>
        {
            { new Guid("3AD05575-8857-4850-9277-11B85BDB8E09"), Shell32FileOperation.Create }, // CLSID_FileOperation
            { new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"), ComdlgFileOpenDialog.Create }, // CLSID_FileOpenDialog
        };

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

            var clsid = Marshal.PtrToStructure<Guid>(rclsid);
            Func<IntPtr, IntPtr, int> create;
            lock (_classes)
            {
                _classes.TryGetValue(clsid, out create);
            }
            if (create != null)
                return create(riid, ppv);

            var type = RegisteredNetClass(clsid);
            if (type == null)
                return REGDB_E_CLASSNOTREG;

            var unknown = Marshal.GetIUnknownForObject(Activator.CreateInstance(type));
            var iid = Marshal.PtrToStructure<Guid>(riid);
            int hr = Marshal.QueryInterface(unknown, ref iid, out var pv);
            Marshal.Release(unknown);
            Marshal.WriteIntPtr(ppv, pv);
            return hr;
        };

        // the .NET class registered in process for a CLSID, per user first, as HKEY_CLASSES_ROOT merges them
        private static Type RegisteredNetClass(Guid clsid)
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (var key = root.OpenSubKey(Path.Combine(@"Software\Classes\CLSID", clsid.ToString("B"), "InprocServer32")))
                {
                    if (key == null)
                        continue;

                    if (!"mscoree.dll".Equals(key.GetValue(null) as string, StringComparison.OrdinalIgnoreCase) || !(key.GetValue("Class") is string className))
                        return null;

                    Assembly assembly;
                    try
                    {
                        assembly = Assembly.Load((string)key.GetValue("Assembly"));
                    }
                    catch (IOException) when (key.GetValue("CodeBase") is string codeBase)
                    {
                        assembly = Assembly.LoadFrom(new Uri(codeBase).LocalPath);
                    }
                    return assembly.GetType(className, false);
                }
            }
            return null;
        }
    }
}
