// Stands in for shell32's SHCreateDataObject: the shell's data object (Proxy.ShellObjects.cs's: formats
// set on it kept and given back) holding, for the items given (id lists relative to a folder), the
// Shell IDList Array (a CIDA of the folder's and the items' id lists, as given) and CF_HDROP (their
// paths); the formats it does not hold are asked of the inner data object given, if any.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace StandIns
{
    [StandInFor("shell32")]
    internal static class Shell32DataObject
    {
        private const short CF_HDROP = 15;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int SHCreateDataObjectFn(IntPtr pidlFolder, int cidl, IntPtr apidl, IntPtr pdtInner, IntPtr riid, IntPtr ppv);

        private static readonly SHCreateDataObjectFn SHCreateDataObject = (pidlFolder, cidl, apidl, pdtInner, riid, ppv) =>
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            var pidls = Enumerable.Range(0, cidl).Select(i => Marshal.ReadIntPtr(apidl, i * IntPtr.Size)).ToList();
            var folder = pidlFolder == IntPtr.Zero ? "/" : Shell32Namespace.PathOf(pidlFolder);
            var paths = pidls.Select(p => folder == null ? null : Shell32Namespace.ChildPath(folder, p)).ToList();
            if (paths.Contains(null))
                return NativeComObject.E_INVALIDARG;

            var result = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                if (pdtInner != IntPtr.Zero)
                    Marshal.AddRef(pdtInner);
                ProxyShellObjects.CreateDataObject(pdtInner, result);
                var dataObject = Marshal.ReadIntPtr(result);
                if (cidl > 0)
                {
                    // CIDA { UINT cidl; UINT aoffset[cidl + 1]; } then the folder's id list and the items'
                    var lists = new[] { IdListBytes(pidlFolder) }.Concat(pidls.Select(IdListBytes)).ToList();
                    var cida = new List<byte>(BitConverter.GetBytes(cidl));
                    var offset = 4 * (cidl + 2);
                    foreach (var list in lists)
                    {
                        cida.AddRange(BitConverter.GetBytes(offset));
                        offset += list.Length;
                    }
                    Set(dataObject, (short)ClipboardFormats.Register("Shell IDList Array"), cida.Concat(lists.SelectMany(l => l)).ToArray());

                    // DROPFILES { pFiles = 20, pt, fNC, fWide = 1 } then the paths, each ending in a null, and a null
                    var names = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
                    Set(dataObject, CF_HDROP, new byte[] { 20, 0, 0, 0 }.Concat(new byte[12]).Concat(new byte[] { 1, 0, 0, 0 }).Concat(names).ToArray());
                }
                var iid = Marshal.PtrToStructure<Guid>(riid);
                var hr = Marshal.QueryInterface(dataObject, ref iid, out var pv);
                Marshal.WriteIntPtr(ppv, pv);
                return hr;
            }
            finally
            {
                Marshal.FreeHGlobal(result);
            }
        };

        // an id list's bytes up to its terminator, included (the Desktop's, for none)
        private static byte[] IdListBytes(IntPtr pidl)
        {
            var length = 0;
            while (pidl != IntPtr.Zero && Marshal.ReadInt16(pidl, length) != 0)
            {
                length += (ushort)Marshal.ReadInt16(pidl, length);
            }
            var bytes = new byte[length + 2];
            if (length > 0)
            {
                Marshal.Copy(pidl, bytes, 0, length);
            }
            return bytes;
        }

        // IDataObject::SetData of an HGLOBAL holding the bytes, which the data object then owns
        private static void Set(IntPtr dataObject, short format, byte[] bytes)
        {
            var etc = Marshal.AllocHGlobal(Marshal.SizeOf<FORMATETC>());
            var medium = Marshal.AllocHGlobal(Marshal.SizeOf<STGMEDIUM>());
            try
            {
                Marshal.StructureToPtr(new FORMATETC { cfFormat = format, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL }, etc, false);
                Marshal.Copy(new byte[Marshal.SizeOf<STGMEDIUM>()], 0, medium, Marshal.SizeOf<STGMEDIUM>());
                Marshal.WriteInt32(medium, Ole32StgMedium.Tymed, (int)TYMED.TYMED_HGLOBAL);
                Marshal.WriteIntPtr(medium, Ole32StgMedium.Handle, Kernel32Global.Alloc(bytes));
                NativeCall.Method(dataObject, 7, etc, medium, (IntPtr)1);
            }
            finally
            {
                Marshal.FreeHGlobal(medium);
                Marshal.FreeHGlobal(etc);
            }
        }
    }
}
