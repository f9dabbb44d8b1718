/*
 * Gets a COM interface pointer back from the COM global interface table by its cookie. Each call
 * creates a fresh table object, asks it for the interface whose IID is T's GUID, and casts the
 * result to T.
 */
using System;
using System.Runtime.InteropServices;

namespace ValviVan.Core.Utilities;

class Git
{
    private static Guid CLSID_StdGlobalInterfaceTable = new Guid("00000323-0000-0000-c000-000000000046");

    public static T? GetInterfaceFromGlobal<T>(int cookie, bool throwOnError = true) where T : class
    {
        IGlobalInterfaceTable? globalInterfaceTable = ShellUtilities.CreateInstance<IGlobalInterfaceTable>(CLSID_StdGlobalInterfaceTable, WindowsShell.CLSCTX.CLSCTX_ALL, throwOnError);
        if (globalInterfaceTable == null)
        {
            return null;
        }

        // typeof(T).GUID supplies the IID, so T should be a COM interface type declared with its
        // Guid attribute.
        ShellN.HRESULT hr = globalInterfaceTable.GetInterfaceFromGlobal(cookie, typeof(T).GUID, out object? objectUnk);
        hr.ThrowOnError(throwOnError);

        if (objectUnk == null)
        {
            return null;
        }

        // The hard cast throws InvalidCastException when the object does not implement T, while
        // the as cast returns null, keeping the non-throwing mode quiet.
        if (throwOnError)
        {
            return (T)objectUnk;
        }

        return objectUnk as T;
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000146-0000-0000-C000-000000000046")]
    private interface IGlobalInterfaceTable
    {
        /// <summary>
        /// PreserveSig keeps each HRESULT as the return value instead of turning failures into
        /// exceptions, so callers check it themselves.
        /// </summary>
        [PreserveSig]
        ShellN.HRESULT RegisterInterfaceInGlobal([MarshalAs(UnmanagedType.IUnknown)] object pUnk, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out int pdwCookie);
        
        [PreserveSig]
        ShellN.HRESULT RevokeInterfaceFromGlobal(int dwCookie);
        
        [PreserveSig]
        ShellN.HRESULT GetInterfaceFromGlobal(int dwCookie, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    }
}
