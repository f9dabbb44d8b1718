using System;
using System.Runtime.InteropServices;

namespace ShellN
{
    /// <summary>
    /// Without PreserveSig, any failure HRESULT returned by a managed implementation of these
    /// methods reaches the caller as an exception.
    /// </summary>
    [ComImport, Guid("3bbe1335-5937-4ba2-b42e-93fc3d6227d9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFilePlaceholderCallback
    {
        HRESULT ShouldContinue();

        HRESULT OnProgress(ulong total, ulong progress);

        HRESULT OnComplete(HRESULT hr);

        /// <summary>
        /// The result is marshaled as a bare IUnknown, so the receiver must query it for the
        /// interface it expects.
        /// </summary>
        HRESULT OnCompleteWithResult(HRESULT hr, [MarshalAs(UnmanagedType.IUnknown)] object result);

        HRESULT OnCompleteForThumbnail(HRESULT hr, uint ui1, uint ui2);
    }
}
