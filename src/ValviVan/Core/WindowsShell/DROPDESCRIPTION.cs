/*
 * Mirrors the native drop description structure: a Unicode sequential layout with two inline
 * 260-character string buffers, plus a ToString that prints the type and both strings quoted.
 */
using System;
using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsShell
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DROPDESCRIPTION
    {
        public DROPIMAGETYPE type;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public String szMessage;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public String szInsert;

        public override String ToString()
        {
            return type + " '" + szMessage + "' '" + szInsert + "'";
        }
    }
}
