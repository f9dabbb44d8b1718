using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    /// <summary>
    /// With PreserveSig, the HRESULT that a managed implementation of these methods returns is
    /// handed to the native caller as the method's own result.
    /// </summary>
    [ComImport, Guid("3bbe1335-5937-4ba2-b42e-93fc3d6227d9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFilePlaceholderCallback
    {
        [PreserveSig]
        HRESULT ShouldContinue();

        [PreserveSig]
        HRESULT OnProgress(ulong total, ulong progress);

        [PreserveSig]
        HRESULT OnComplete(HRESULT hr);

        /// <summary>
        /// The result is marshaled as a bare IUnknown, so the receiver must query it for the
        /// interface it expects.
        /// </summary>
        [PreserveSig]
        HRESULT OnCompleteWithResult(HRESULT hr, [MarshalAs(UnmanagedType.IUnknown)] object result);

        [PreserveSig]
        HRESULT OnCompleteForThumbnail(HRESULT hr, uint ui1, uint ui2);
    }
}
