// Stands in for propsys's PSPropertyKeyFromString: parses a property key's value string,
// "{fmtid} pid" (the braced format id, spaces or a comma, then the decimal id, possibly negative).
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("propsys")]
    internal static class PropsysPropertyKey
    {
        private const int S_OK = 0;
        private const int E_POINTER = unchecked((int)0x80004003);
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int PSPropertyKeyFromStringFn(string pszString, IntPtr pkey);

        private static readonly PSPropertyKeyFromStringFn PSPropertyKeyFromString = (text, pkey) =>
        {
            if (text == null || pkey == IntPtr.Zero)
                return E_POINTER;

            // PROPERTYKEY is { GUID fmtid; DWORD pid; }
            const int guidLength = 38;
            if (text.Length <= guidLength || !Guid.TryParseExact(text.Substring(0, guidLength), "B", out var formatId))
                return E_INVALIDARG;

            var rest = text.Substring(guidLength);
            var id = rest.TrimStart(' ', ',');
            if (id.Length == rest.Length || !int.TryParse(id, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var pid))
                return E_INVALIDARG;

            Marshal.Copy(formatId.ToByteArray(), 0, pkey, 16);
            Marshal.WriteInt32(pkey, 16, pid);
            return S_OK;
        };
    }
}
