// Stands in for ole32's PropVariantCopy: a deep copy of a PROPVARIANT (strings, guids, blobs and vectors
// copied with the COM task allocator, BSTRs copied, interface pointers AddRef'd).
using System;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("ole32")]
    internal static class Ole32PropVariantCopy
    {
        private const int S_OK = 0;
        private const int E_POINTER = unchecked((int)0x80004003);
        private const int DISP_E_BADVARTYPE = unchecked((int)0x80020008);
        private const int DataOffset = 8;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int PropVariantCopyFn(IntPtr destination, IntPtr source);

        private static readonly PropVariantCopyFn PropVariantCopy = (destination, source) =>
        {
            if (destination == IntPtr.Zero || source == IntPtr.Zero)
                return E_POINTER;

            var bytes = new byte[Variants.Size];
            Marshal.Copy(source, bytes, 0, bytes.Length);
            int vt = (ushort)Marshal.ReadInt16(source);
            var from = source + DataOffset;
            var to = destination + DataOffset;
            var vector = (vt & 0x1000) != 0 || vt == 65; // VT_VECTOR or VT_BLOB: { count, elements }
            var element = vt == 65 ? 17 : vt & ~0x1000;
            var size = ElementSize(element);
            // A type whose ElementSize is 0 fails here with DISP_E_BADVARTYPE before anything is
            // written to destination. Ole32's PropVariantCopy also copies further types, among
            // them SAFEARRAYs (VT_ARRAY), vectors of PROPVARIANTs, VT_CF clipboard data and stream
            // or storage pointers.
            if (size == 0)
                return DISP_E_BADVARTYPE;

            Marshal.Copy(bytes, 0, destination, bytes.Length);
            if (vector)
            {
                var count = Marshal.ReadInt32(from);
                var elements = Marshal.ReadIntPtr(from + IntPtr.Size);
                var copy = Marshal.AllocCoTaskMem(Math.Max(1, count * size));
                for (var i = 0; i < count; i++)
                {
                    if (IsPointer(element))
                    {
                        Marshal.WriteIntPtr(copy, i * size, CopyPointer(element, Marshal.ReadIntPtr(elements, i * size)));
                    }
                    else
                    {
                        for (var b = 0; b < size; b++)
                        {
                            Marshal.WriteByte(copy, i * size + b, Marshal.ReadByte(elements, i * size + b));
                        }
                    }
                }
                Marshal.WriteIntPtr(to + IntPtr.Size, copy);
            }
            else if (IsPointer(vt))
            {
                Marshal.WriteIntPtr(to, CopyPointer(vt, Marshal.ReadIntPtr(from)));
            }
            return S_OK;
        };

        private static bool IsPointer(int vt) => vt == 8 || vt == 9 || vt == 13 || vt == 30 || vt == 31 || vt == 72;

        // 0: not supported
        private static int ElementSize(int vt)
        {
            switch (vt)
            {
                case 0: case 1: return 1; // no value
                case 16: case 17: return 1;
                case 2: case 18: case 11: return 2;
                case 3: case 19: case 4: case 10: case 22: case 23: return 4;
                case 20: case 21: case 5: case 6: case 7: case 64: return 8;
                case 14: return 16;
                case 8: case 9: case 13: case 30: case 31: case 72: return IntPtr.Size;
                default: return 0;
            }
        }

        private static IntPtr CopyPointer(int vt, IntPtr p)
        {
            if (p == IntPtr.Zero)
                return IntPtr.Zero;

            switch (vt)
            {
                case 8: return Marshal.StringToBSTR(Marshal.PtrToStringBSTR(p));
                case 9:
                case 13:
                    Marshal.AddRef(p);
                    return p;
                case 30: return Marshal.StringToCoTaskMemAnsi(Marshal.PtrToStringAnsi(p));
                case 31: return Marshal.StringToCoTaskMemUni(Marshal.PtrToStringUni(p));
                default: // VT_CLSID
                    var guid = Marshal.AllocCoTaskMem(16);
                    Marshal.StructureToPtr(Marshal.PtrToStructure<Guid>(p), guid, false);
                    return guid;
            }
        }
    }
}
