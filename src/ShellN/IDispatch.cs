/*
 * Declares IDispatch as an IUnknown-based interface with PreserveSig methods, so late-bound calls
 * give back HRESULTs instead of raising exceptions; the aliased ComTypes types supply its
 * parameter and type-information structures.
 */
using System;
using System.Runtime.InteropServices;
using DISPPARAMS = System.Runtime.InteropServices.ComTypes.DISPPARAMS;
using INVOKEKIND = System.Runtime.InteropServices.ComTypes.INVOKEKIND;
using ITypeInfo = System.Runtime.InteropServices.ComTypes.ITypeInfo;

namespace ShellN
{
    [ComImport, Guid("00020400-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDispatch
    {
        [PreserveSig]
        HRESULT GetTypeInfoCount(out int pctinfo);

        [PreserveSig]
        HRESULT GetTypeInfo(int iTInfo, int lcid, out ITypeInfo ppTInfo);

        /// <summary>
        /// riid is marshaled as a pointer to the Guid; names and rgDispId both take their length
        /// from cNames (SizeParamIndex 2), so rgDispId needs one slot per name, and two names need
        /// two slots.
        /// </summary>
        [PreserveSig]
        HRESULT GetIDsOfNames([MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 2)] string[] names,
            int cNames, int lcid,
            [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 2)] int[] rgDispId);

        /// <summary>
        /// The result, exception info and argument error slots are raw pointers, any of which may be zero.
        /// </summary>
        [PreserveSig]
        HRESULT Invoke(int dispIdMember, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, int lcid, INVOKEKIND wFlags,
            ref DISPPARAMS pDispParams, IntPtr pvarResult, IntPtr pExcepInfo, IntPtr puArgErr);
    }
}
