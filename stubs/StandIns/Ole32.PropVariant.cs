// Stands in for ole32's PropVariantClear: frees what a PROPVARIANT owns (strings, guids, vectors and
// blobs from the COM task allocator, BSTRs, interface pointers) and leaves it VT_EMPTY.
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("ole32")]
    internal static class Ole32PropVariant
    {
        private const int S_OK = 0;
        private const int DISP_E_BADVARTYPE = unchecked((int)0x80020008);

        // VARENUM values
        private const int VT_BSTR = 8, VT_DISPATCH = 9, VT_UNKNOWN = 13, VT_LPSTR = 30, VT_LPWSTR = 31;
        private const int VT_BLOB = 65, VT_CLSID = 72, VT_VECTOR = 0x1000;

        // vt and three reserved words, then the value; a vector or blob is { ULONG count; T* elements }
        private const int DataOffset = 8;
        private static readonly int _size = DataOffset + 2 * IntPtr.Size;

        // the types that own nothing: empty, null, integers, floats, currency, date, error, bool,
        // decimal, filetime
        private static readonly int[] _plainTypes = { 0, 1, 2, 3, 4, 5, 6, 7, 10, 11, 14, 16, 17, 18, 19, 20, 21, 22, 23, 64 };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int PropVariantClearFn(IntPtr pvar);

        private static readonly PropVariantClearFn PropVariantClear = pvar =>
        {
            if (pvar == IntPtr.Zero)
                return S_OK;

            int vt = (ushort)Marshal.ReadInt16(pvar);
            var data = pvar + DataOffset;
            if ((vt & VT_VECTOR) != 0 || vt == VT_BLOB)
            {
                int element = vt == VT_BLOB ? 17 : vt & ~VT_VECTOR;
                if (!IsOwnedPointer(element) && Array.IndexOf(_plainTypes, element) < 0 && element != VT_CLSID)
                    return DISP_E_BADVARTYPE;

                var elements = Marshal.ReadIntPtr(data + IntPtr.Size);
                if (elements != IntPtr.Zero && IsOwnedPointer(element))
                {
                    int count = Marshal.ReadInt32(data);
                    for (int i = 0; i < count; i++)
                    {
                        Free(element, Marshal.ReadIntPtr(elements + i * IntPtr.Size));
                    }
                }
                Marshal.FreeCoTaskMem(elements);
            }
            else if (IsOwnedPointer(vt) || vt == VT_CLSID)
            {
                Free(vt, Marshal.ReadIntPtr(data));
            }
            else if (Array.IndexOf(_plainTypes, vt) < 0)
            {
                return DISP_E_BADVARTYPE;
            }

            for (int i = 0; i < _size; i++)
            {
                Marshal.WriteByte(pvar + i, 0);
            }
            return S_OK;
        };

        private static bool IsOwnedPointer(int vt) => vt == VT_BSTR || vt == VT_LPSTR || vt == VT_LPWSTR || vt == VT_UNKNOWN || vt == VT_DISPATCH;

        private static void Free(int vt, IntPtr p)
        {
            if (p == IntPtr.Zero)
                return;

            switch (vt)
            {
                case VT_BSTR:
                    Marshal.FreeBSTR(p);
                    break;

                case VT_UNKNOWN:
                case VT_DISPATCH:
                    Marshal.Release(p);
                    break;

                default:
                    Marshal.FreeCoTaskMem(p);
                    break;
            }
        }
    }
}
