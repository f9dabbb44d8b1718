/*
 * Declares a COM interface for a file placeholder, with calls that read or set its placeholder
 * states, open its primary stream, fetch an extrinsic property store, save it under a name, clear
 * the stream and populate a folder. Every method keeps PreserveSig, so a failure comes back as an
 * HRESULT the caller must check instead of an exception. The methods must stay in this order
 * because each position is a vtable slot.
 */
using System;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    [ComImport, Guid("4d947a6d-e807-424c-94b0-a5d005fa4dcc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFilePlaceholder
    {
        [PreserveSig]
        HRESULT GetPlaceholderStates(out PLACEHOLDER_STATES states);

        [PreserveSig]
        HRESULT SetPlaceholderStatesAsync(PLACEHOLDER_STATES state1, PLACEHOLDER_STATES state2, IFilePlaceholderCallback callback);

        /// <summary>
        /// Takes the same arguments as SetPlaceholderStatesAsync with an IQosRecorder added last,
        /// in a separate vtable slot.
        /// </summary>
        [PreserveSig]
        HRESULT SetPlaceholderStatesAsyncWithQos(PLACEHOLDER_STATES state1, PLACEHOLDER_STATES state2, IFilePlaceholderCallback callback, IQosRecorder recorder);

        [PreserveSig]
        HRESULT OpenPrimaryStreamAsync(FILE_PLACEHOLDER_STREAM_HANDLER hander, FILE_PLACEHOLDER_OPEN_OPTION options, uint i, IFilePlaceholderCallback callback);

        [PreserveSig]
        HRESULT OpenPrimaryStreamAsyncWithQos(FILE_PLACEHOLDER_STREAM_HANDLER handler, FILE_PLACEHOLDER_OPEN_OPTION options, uint i, IFilePlaceholderCallback callback, IQosRecorder recorder);

        [PreserveSig]
        HRESULT GetExtrinsicPropertyStore(out IPropertyStore store);

        [PreserveSig]
        HRESULT Save([In, MarshalAs(UnmanagedType.LPWStr)] string name, PLACEHOLDER_SAVE_OPTION option);

        [PreserveSig]
        HRESULT ClearPrimaryStream();

        [PreserveSig]
        HRESULT PopulateFolder();
    }
}
