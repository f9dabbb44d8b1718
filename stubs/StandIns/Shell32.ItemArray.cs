// Stands in for shell32's SHCreateShellItemArrayFromIDLists: a shell item array (IShellItemArray:
// GetCount, GetItemAt) of the shell namespace stand-in's items for absolute id lists; and reads the
// paths of any shell item array, as the file operation stand-in's batch calls take one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("shell32")]
    internal static class Shell32ItemArray
    {
        private static readonly Guid IID_IShellItemArray = new Guid("b63ea76d-1f85-456f-a19c-48159efa858b");

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int SHCreateShellItemArrayFromIDListsFn(int cidl, IntPtr rgpidl, IntPtr ppsiItemArray);

        private static readonly SHCreateShellItemArrayFromIDListsFn SHCreateShellItemArrayFromIDLists = (cidl, rgpidl, ppsiItemArray) =>
        {
            Marshal.WriteIntPtr(ppsiItemArray, IntPtr.Zero);
            var paths = Enumerable.Range(0, cidl).Select(i => Shell32Namespace.PathOf(Marshal.ReadIntPtr(rgpidl, i * IntPtr.Size))).ToList();
            if (cidl <= 0 || paths.Contains(null))
                return NativeComObject.E_INVALIDARG;

            return ExplorerWindows.ItemArray(paths).Give(IID_IShellItemArray.Ptr(), ppsiItemArray);
        };

        /// <summary>The file system paths of the items of a shell item array (an IUnknown of it), null if it is none.</summary>
        public static List<string> PathsOf(IntPtr punk)
        {
            var iid = IID_IShellItemArray;
            if (punk == IntPtr.Zero || Marshal.QueryInterface(punk, ref iid, out var array) != 0)
                return null;

            var value = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                if (NativeCall.Method(array, 7, value) != 0) // GetCount
                    return null;

                var paths = new List<string>();
                for (int i = 0, count = Marshal.ReadInt32(value); i < count; i++)
                {
                    if (NativeCall.Method(array, 8, (IntPtr)i, value) != 0) // GetItemAt
                        return null;

                    var item = Marshal.ReadIntPtr(value);
                    paths.Add(Shell32FileSystemItem.PathOf(item));
                    Marshal.Release(item);
                }
                return paths;
            }
            finally
            {
                Marshal.FreeHGlobal(value);
                Marshal.Release(array);
            }
        }
    }
}
