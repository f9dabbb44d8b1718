// The managed side of the native proxy DLL. The proxy is loaded in-process from NativeProxy.DllPath
// and driven through the exports below. Every export returns an HRESULT; every argument is an
// integer or a pointer (structures, strings, GUIDs and VARIANTs go by pointer).
//
// Exports:
//   DllRegisterServer() / DllUnregisterServer()   register / unregister the proxy for the machine.
//   DllInstall(BOOL install, LPCWSTR cmdLine)      per-user (un)registration when cmdLine is "user".
//   IpcGetRuntimeValue(int id, VARIANT* value)     reads setting IPC_ID id; S_FALSE when unset.
//   IpcSetRuntimeValue(int id, const VARIANT* value) sets IPC_ID id (read by the next registration).
//   IpcStartServer(LPCWSTR ipcFormat, void** callbacks, int count) starts listening (a null format
//       means the configured one) and routes the requests to the callback table below. Fails with
//       HRESULT_FROM_WIN32(RPC_S_DUPLICATE_ENDPOINT) when another server owns the end point.
//   IpcStopServer(int flags, int timeoutMs)        SERVER_STOP_FLAGS: 1 waits up to timeoutMs for the
//       calls in progress, 2 keeps listening, 4 only stops listening; otherwise listening stops and
//       the callbacks are dropped.
//   IpcTrace(int level, LPCWSTR text)              writes to the proxy trace (TraceId); level is a TraceLevel.
//   IpcRefreshShellViews(ITEMIDLIST* pidl, int options) refreshes the Explorer views showing pidl (null: all).
//   IpcResetShellThumbnail(BOOL wait, ITEMIDLIST* pidl) drops the cached thumbnail of pidl (null: all).
//   IpcGetDiagnostics(IValviVanDictionary** dictionary) diagnostics values of the proxy.
//   IpcCreateDataObject(IUnknown** dataObject)     a new empty shell IDataObject.
//   IpcCreateFileSystemBindData(IUnknown** bindData) a new IFileSystemBindData2 object.
//   IpcGetOnDemandFileState(LPCWSTR path, int* state) the SB_PLACEHOLDER_STATE of a file.
//   DictionaryCreate(IValviVanDictionary** dictionary) a new empty key/value store.
//   DictionarySerializeValue(IStream* stream, const VARIANT* value) writes one value.
//   DictionaryDeserializeValue(IStream* stream, VARIANT* value) reads one value.
//   DictionaryDeserialize(IStream* stream, IValviVanDictionary** dictionary) reads a store written
//       by IValviVanDictionary::Serialize.
//
// Callback table given to IpcStartServer (index: signature). `call` points to IPC_CALL_INFO; pidls
// are absolute (null when the request has none); returned strings and pidls are CoTaskMem
// allocations owned by the proxy; the return value is the reply's HRESULT.
//    0 Licensing(BOOL hasExpired, IValviVanDictionary* data): S_FALSE when a handler cancelled.
//    1 Command(call, INT64 cookie, int IcpServerCommand, pidl, INT64* value /*in, out*/)
//    2 DictionaryCommand(call, int IcpServerDictionaryCommand, pidl, IValviVanDictionary* input, IValviVanDictionary** output)
//    3 FolderEnumInit(call, INT64 cookie, pidl, HWND hwnd, int SHCONTF)
//    4 FolderEnumNext(call, INT64 cookie, int requested, ITEMIDLIST** childIds, int* fetched)
//    5 FolderGetColumn(call, pidl, int column, PROPERTYKEY* key)
//    6 FolderGetDefaultColumnState(call, pidl, int column, int* SHCOLSTATE)
//    7 FolderGetPaneState(call, pidl, GUID* pane, int* EXPLORERPANESTATE)
//    8 FolderParseDisplayName(call, pidl, HWND hwnd, IBindCtx* bindContext, LPCWSTR name, int* eaten, ITEMIDLIST** relative, int* SFGAO /*mask in, attributes out*/)
//    9 ItemGetDisplayName(call, pidl, int SHGDNF, LPWSTR* name)
//   10 ItemGetAttributes(call, pidl, int* SFGAO /*mask in, attributes out*/)
//   11 ItemGetProperty(call, INT64 cookie, pidl, int index, PROPERTYKEY* key)
//   12 ItemGetPropertyValue(call, INT64 cookie, pidl, PROPERTYKEY* key, PROPVARIANT* value)
//   13 ItemSetPropertyValue(call, INT64 cookie, pidl, PROPERTYKEY* key, PROPVARIANT* value)
//   14 ItemIsPropertyWritable(call, INT64 cookie, pidl, PROPERTYKEY* key, BOOL* writable)
//   15 ItemCompare(call, pidl1, pidl2, int SHCIDS): 0, 1 or 0xFFFF in the low 16 bits.
//   16 ItemStreamInit(call, INT64 cookie, pidl)
//   17 ItemStreamStat(call, INT64 cookie, STATSTG* stat)
//   18 ItemStreamRead(call, INT64 cookie, BYTE* buffer, int count, int* read)
//   19 ItemStreamSeek(call, INT64 cookie, INT64 offset, int origin, INT64* position)
//   20 IconGetLocation(call, pidl, int GILIN, LPWSTR* path, int* index, int* GILOUT)
//   21 ImageGetLocation(call, pidl, int width, int height, int colorDepth, int* IEIFLAG /*in, out*/, LPWSTR* path, int* priority)
// Command replies: FolderInit = cache timeout in the low 16 bits, options from bit 16;
// GetDefaultColumn = (sort column << 32) | display column.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.Client;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// Drives the native proxy loaded in this process and turns each request it receives into an
    /// event.
    /// </summary>
    internal sealed class IpcServer
    {
        private const int RPC_E_DUPLICATE_ENDPOINT = unchecked((int)0x800706CC);

        private static IpcServer _started;
        private readonly object _lock = new object();
        private IntPtr _module;
        // Kept alive for as long as the proxy may call them.
        private Delegate[] _callbacks;

        internal DictionaryCreateProc _dictionaryCreate;
        internal Func<IStream, object, int> _dictionarySerializeValue;
        internal DictionaryDeserializeValueProc _dictionaryDeserializeValue;
        internal DictionaryDeserializeProc _dictionaryDeserialize;
        private HResultProc _dllRegisterServer;
        private HResultProc _dllUnregisterServer;
        private DllInstallProc _dllInstall;
        private GetRuntimeValueProc _getRuntimeValue;
        private SetRuntimeValueProc _setRuntimeValue;
        private StartServerProc _startServer;
        private StopServerProc _stopServer;
        private TraceProc _trace;
        private RefreshShellViewsProc _refreshShellViews;
        private ResetShellThumbnailProc _resetShellThumbnail;
        private DictionaryCreateProc _getDiagnostics;
        private CreateObjectProc _createDataObject;
        private CreateObjectProc _createFileSystemBindData;
        private GetOnDemandFileStateProc _getOnDemandFileState;

        internal IpcServer(NativeProxy proxy)
        {
            Proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
        }

        /// <summary>
        /// The started server, else the server of the default proxy.
        /// </summary>
        public static IpcServer Default => _started ?? NativeProxy.Default.IpcServer;

        public NativeProxy Proxy { get; }
        public ILogger Logger { get; set; }
        public bool ImpersonateClient { get; set; }

        public Guid FolderId => IpcGetRuntimeValue<Guid>(IPC_ID.IPCID_FolderId);
        public Guid ProxyId => IpcGetRuntimeValue<Guid>(IPC_ID.IPCID_ProxyId);
        public Guid LibId => IpcGetRuntimeValue<Guid>(IPC_ID.IPCID_LibId);
        public Guid TraceId => IpcGetRuntimeValue<Guid>(IPC_ID.IPCID_TraceId);
        public Guid InterfaceId => IpcGetRuntimeValue<Guid>(IPC_ID.IPCID_InterfaceId);
        public Guid GenericHandlerId => IpcGetRuntimeValue<Guid>(IPC_ID.IPCID_GenericHandlerId);
        public Guid LocationFolderId => IpcGetRuntimeValue<Guid>(IPC_ID.IPCID_LocationFolderId);
        public SFGAO Attributes => IpcGetRuntimeValue<SFGAO>(IPC_ID.IPCID_Attributes);
        public int Options => IpcGetRuntimeValue<int>(IPC_ID.IPCID_Options);
        public string DisplayName => IpcGetRuntimeValue<string>(IPC_ID.IPCID_DisplayName);
        public string ProgId => IpcGetRuntimeValue<string>(IPC_ID.IPCID_ProgId);
        public string Location => IpcGetRuntimeValue<string>(IPC_ID.IPCID_Location);
        public string RefreshButtonText => IpcGetRuntimeValue<string>(IPC_ID.IPCID_RefreshButtonText);
        public string IpcErrorText => IpcGetRuntimeValue<string>(IPC_ID.IPCID_IpcErrorText);
        public string BuildConfiguration => IpcGetRuntimeValue<string>(IPC_ID.IPCID_BuildConfiguration);

        // Licence data comes only from the proxy.
        public bool LicenseDataIsValid => IpcGetRuntimeValue<bool>(IPC_ID.IPCID_LicenseDataIsValid);
        public bool LicenseHasExpired => IpcGetRuntimeValue<bool>(IPC_ID.IPCID_LicenseHasExpired);
        public string LicenseRegisteredCompany => IpcGetRuntimeValue<string>(IPC_ID.IPCID_LicenseRegisteredCompany);
        public DateTime LicenseExpirationDate => IpcGetRuntimeValue<DateTime>(IPC_ID.IPCID_LicenseExpirationDate);

        public event EventHandler<LicensingEventArgs> Licensing;
        public event EventHandler<IpcServerCommandEventArgs> Command;
        public event EventHandler<IpcServerDictionaryCommandEventArgs> DictionaryCommand;
        public event EventHandler<IpcServerFolderEnumInitEventArgs> FolderEnumInit;
        public event EventHandler<IpcServerFolderEnumNextEventArgs> FolderEnumNext;
        public event EventHandler<IpcServerFolderGetColumnEventArgs> FolderGetColumn;
        public event EventHandler<IpcServerFolderGetDefaultColumnStateEventArgs> FolderGetDefaultColumnState;
        public event EventHandler<IpcServerFolderGetPaneStateEventArgs> FolderGetPaneState;
        public event EventHandler<IpcServerFolderParseDisplayNameEventArgs> FolderParseDisplayName;
        public event EventHandler<IpcServerItemGetDisplayNameEventArgs> ItemGetDisplayName;
        public event EventHandler<IpcServerItemGetAttributesEventArgs> ItemGetAttributes;
        public event EventHandler<IpcServerItemGetPropertyEventArgs> ItemGetProperty;
        public event EventHandler<IpcServerItemGetPropertyValueEventArgs> ItemGetPropertyValue;
        public event EventHandler<IpcServerItemSetPropertyValueEventArgs> ItemSetPropertyValue;
        public event EventHandler<IpcServerItemIsPropertyWritableEventArgs> ItemIsPropertyWritable;
        public event EventHandler<IpcServerItemCompareEventArgs> ItemCompare;
        public event EventHandler<IpcServerItemStreamInitEventArgs> ItemStreamInit;
        public event EventHandler<IpcServerItemStreamStatEventArgs> ItemStreamStat;
        public event EventHandler<IpcServerItemStreamReadEventArgs> ItemStreamRead;
        public event EventHandler<IpcServerItemStreamSeekEventArgs> ItemStreamSeek;
        public event EventHandler<IpcServerIconGetLocationEventArgs> IconGetLocation;
        public event EventHandler<IpcServerImageGetLocationEventArgs> ImageGetLocation;

        /// <summary>
        /// Loads the proxy and binds its exports; later calls do nothing.
        /// </summary>
        internal void HookNativeProcs()
        {
            lock (_lock)
            {
                if (_module != IntPtr.Zero) return;
                var module = LoadLibrary(Proxy.DllPath);
                if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot load native proxy '" + Proxy.DllPath + "'.");
                T proc<T>(string name) where T : Delegate
                {
                    var ptr = GetProcAddress(module, name);
                    if (ptr == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "Native proxy '" + Proxy.DllPath + "' has no export '" + name + "'.");
                    return Marshal.GetDelegateForFunctionPointer<T>(ptr);
                }

                _dictionaryCreate = proc<DictionaryCreateProc>("DictionaryCreate");
                var serializeValue = proc<DictionarySerializeValueProc>("DictionarySerializeValue");
                _dictionarySerializeValue = (stream, value) => serializeValue(stream, ref value);
                _dictionaryDeserializeValue = proc<DictionaryDeserializeValueProc>("DictionaryDeserializeValue");
                _dictionaryDeserialize = proc<DictionaryDeserializeProc>("DictionaryDeserialize");
                _dllRegisterServer = proc<HResultProc>("DllRegisterServer");
                _dllUnregisterServer = proc<HResultProc>("DllUnregisterServer");
                _dllInstall = proc<DllInstallProc>("DllInstall");
                _getRuntimeValue = proc<GetRuntimeValueProc>("IpcGetRuntimeValue");
                _setRuntimeValue = proc<SetRuntimeValueProc>("IpcSetRuntimeValue");
                _startServer = proc<StartServerProc>("IpcStartServer");
                _stopServer = proc<StopServerProc>("IpcStopServer");
                _trace = proc<TraceProc>("IpcTrace");
                _refreshShellViews = proc<RefreshShellViewsProc>("IpcRefreshShellViews");
                _resetShellThumbnail = proc<ResetShellThumbnailProc>("IpcResetShellThumbnail");
                _getDiagnostics = proc<DictionaryCreateProc>("IpcGetDiagnostics");
                _createDataObject = proc<CreateObjectProc>("IpcCreateDataObject");
                _createFileSystemBindData = proc<CreateObjectProc>("IpcCreateFileSystemBindData");
                _getOnDemandFileState = proc<GetOnDemandFileStateProc>("IpcGetOnDemandFileState");
                _module = module;
            }
        }

        public T IpcGetRuntimeValue<T>(IPC_ID id, T defaultValue = default)
        {
            HookNativeProcs();
            var hr = _getRuntimeValue(id, out var value);
            Check(hr);
            // S_FALSE: the proxy has no value for this id.
            if (hr != 0 || !Conversions.TryChangeType(value, out T result)) return defaultValue;
            return result;
        }

        private void IpcSetRuntimeValue(IPC_ID id, object value) => Check(_setRuntimeValue(id, ref value));

        public void Start(string ipcFormat, bool throwOnDuplicateEndPoint)
        {
            HookNativeProcs();
            var callbacks = new Delegate[]
            {
                new LicensingProc(OnLicensing),
                new CommandProc(OnCommand),
                new DictionaryCommandProc(OnDictionaryCommand),
                new FolderEnumInitProc(OnFolderEnumInit),
                new FolderEnumNextProc(OnFolderEnumNext),
                new FolderGetColumnProc(OnFolderGetColumn),
                new FolderGetColumnProc(OnFolderGetDefaultColumnState),
                new FolderGetPaneStateProc(OnFolderGetPaneState),
                new FolderParseDisplayNameProc(OnFolderParseDisplayName),
                new FolderGetColumnProc(OnItemGetDisplayName),
                new ItemGetAttributesProc(OnItemGetAttributes),
                new ItemGetPropertyProc(OnItemGetProperty),
                new ItemPropertyProc(OnItemGetPropertyValue),
                new ItemPropertyProc(OnItemSetPropertyValue),
                new ItemPropertyProc(OnItemIsPropertyWritable),
                new ItemCompareProc(OnItemCompare),
                new ItemStreamProc(OnItemStreamInit),
                new ItemStreamProc(OnItemStreamStat),
                new ItemStreamReadProc(OnItemStreamRead),
                new ItemStreamSeekProc(OnItemStreamSeek),
                new IconGetLocationProc(OnIconGetLocation),
                new ImageGetLocationProc(OnImageGetLocation),
            };
            var pointers = Array.ConvertAll(callbacks, d => Marshal.GetFunctionPointerForDelegate(d));
            var hr = _startServer(ipcFormat, pointers, pointers.Length);
            if (hr == RPC_E_DUPLICATE_ENDPOINT && !throwOnDuplicateEndPoint)
            {
                Logger?.Log(TraceLevel.Warning, "The IPC end point is already used by another server.");
            }
            else
            {
                Check(hr);
                _callbacks = callbacks; // the table in use stays referenced until the proxy accepts this one
            }
            _started = this;
        }

        public void Stop(SERVER_STOP_FLAGS flags, int timeout)
        {
            HookNativeProcs();
            Check(_stopServer(flags, timeout));
        }

        /// <summary>
        /// Registers the proxy with the settings of <paramref name="registration"/>: per user through
        /// DllInstall(<paramref name="commandLine"/>), else for the machine.
        /// </summary>
        public void RegisterServer(bool perUser, string commandLine, ShellFolderRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException(nameof(registration));
            HookNativeProcs();
            if (registration.IpcFormat != null) IpcSetRuntimeValue(IPC_ID.IPCID_IpcFormat, registration.IpcFormat);
            if (registration.EnumerationBatchSize > 0) IpcSetRuntimeValue(IPC_ID.IPCID_EnumerationBatchSize, registration.EnumerationBatchSize);
            var start = registration.ServerStart;
            if (start != null)
            {
                IpcSetRuntimeValue(IPC_ID.IPCID_ServerStartCommandLine, start.CommandLine);
                IpcSetRuntimeValue(IPC_ID.IPCID_ServerStartOperation, start.Operation);
                IpcSetRuntimeValue(IPC_ID.IPCID_ServerStartDirectory, start.Directory);
                IpcSetRuntimeValue(IPC_ID.IPCID_ServerStartParameters, start.Parameters);
                IpcSetRuntimeValue(IPC_ID.IPCID_ServerStartShowCommand, (int)start.Show);
                IpcSetRuntimeValue(IPC_ID.IPCID_ServerStartWait, start.Wait);
            }
            Check(perUser ? _dllInstall(true, commandLine) : _dllRegisterServer());
        }

        public void UnregisterServer(bool perUser, string commandLine)
        {
            HookNativeProcs();
            Check(perUser ? _dllInstall(false, commandLine) : _dllUnregisterServer());
        }

        public void RefreshShellViews(byte[] pidl, RefreshViewsOptions options)
        {
            HookNativeProcs();
            Check(_refreshShellViews(pidl, options));
        }

        public void ResetShellThumbnail(bool waitForCompletion, byte[] pidl)
        {
            HookNativeProcs();
            Check(_resetShellThumbnail(waitForCompletion, pidl));
        }

        public void Trace(TraceLevel level, string value)
        {
            HookNativeProcs();
            Check(_trace(level, value));
        }

        /// <summary>
        /// Returns the Terminal Services session of a process, or -1 if it cannot be read.
        /// </summary>
        public int ProcessIdToSessionId(int processId) => ProcessIdToSessionId(processId, out var sessionId) ? sessionId : -1;

        public IReadOnlyDictionary<string, object> GetDiagnosticsDictionary()
        {
            HookNativeProcs();
            Check(_getDiagnostics(out var dictionary));
            using (var diagnostics = new IpcDictionary(dictionary))
            {
                return diagnostics.ToReadOnlyManagedDictionary();
            }
        }

        public object CreateIDataObject()
        {
            HookNativeProcs();
            Check(_createDataObject(out var dataObject));
            return dataObject;
        }

        public ShellN.IFileSystemBindData2 CreateFileSystemBindData2()
        {
            HookNativeProcs();
            Check(_createFileSystemBindData(out var bindData));
            return (ShellN.IFileSystemBindData2)bindData;
        }

        public SB_PLACEHOLDER_STATE GetOnDemandFileState(string filePath)
        {
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));
            HookNativeProcs();
            Check(_getOnDemandFileState(filePath, out var state));
            return state;
        }

        private static void Check(int hr)
        {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Builds the event args of a call, fills them, raises the event, then writes the reply
        /// when the handler succeeded. Exceptions never reach the proxy; they become the HRESULT.
        /// </summary>
        private int Raise<T>(IntPtr call, EventHandler<T> handler, Action<T> fill, Action<T> reply) where T : IpcServerEventArgs
        {
            try
            {
                var info = Marshal.PtrToStructure<IPC_CALL_INFO>(call);
                var args = new object[] { info.ContextCookie, info.Handle, info.InterfaceId, info.ObjectId, info.ClientProcessId, Marshal.PtrToStringUni(info.ClientPrincipalName) };
                using (var e = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, args, null))
                {
                    fill(e);
                    handler?.Invoke(this, e);
                    if (e.HResult >= 0) reply?.Invoke(e);
                    return e.HResult;
                }
            }
            catch (Exception ex)
            {
                Logger?.Log(TraceLevel.Error, ex);
                return ex.HResult;
            }
        }

        private static IpcDictionary GetDictionary(IntPtr unknown) => new IpcDictionary((IpcDictionary.IValviVanDictionary)Marshal.GetObjectForIUnknown(unknown));
        private static ShellItemIdList GetIdList(IntPtr pidl) => ShellItemIdList.FromPointer(pidl);
        private static void WriteString(IntPtr ptr, string value) => Marshal.WriteIntPtr(ptr, value == null ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(value));

        private int OnLicensing(bool hasExpired, IntPtr data)
        {
            try
            {
                var values = new Dictionary<string, object>();
                if (data != IntPtr.Zero)
                {
                    using (var dictionary = GetDictionary(data))
                    {
                        values = (Dictionary<string, object>)dictionary.ToManagedDictionary();
                    }
                }
                var e = new LicensingEventArgs(hasExpired, values);
                Licensing?.Invoke(this, e);
                return e.Cancel ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger?.Log(TraceLevel.Error, ex);
                return ex.HResult;
            }
        }

        private int OnCommand(IntPtr call, long cookie, IcpServerCommand command, IntPtr pidl, IntPtr value) =>
            Raise<IpcServerCommandEventArgs>(call, Command, e =>
            {
                e.Cookie = cookie;
                e.Command = command;
                e.IdList = GetIdList(pidl);
                e.Value = Marshal.ReadInt64(value);
            }, e => Marshal.WriteInt64(value, e.Value));

        private int OnDictionaryCommand(IntPtr call, IcpServerDictionaryCommand command, IntPtr pidl, IntPtr input, IntPtr output)
        {
            IpcDictionary inputDictionary = null;
            try
            {
                return Raise<IpcServerDictionaryCommandEventArgs>(call, DictionaryCommand, e =>
                {
                    e.Command = command;
                    e.IdList = GetIdList(pidl);
                    e.Input = inputDictionary = input == IntPtr.Zero ? new IpcDictionary() : GetDictionary(input);
                }, e => Marshal.WriteIntPtr(output, Marshal.GetComInterfaceForObject(e.Output, typeof(IpcDictionary.IValviVanDictionary))));
            }
            finally
            {
                inputDictionary?.Dispose();
            }
        }

        private int OnFolderEnumInit(IntPtr call, long cookie, IntPtr pidl, IntPtr hwnd, SHCONTF options) =>
            Raise<IpcServerFolderEnumInitEventArgs>(call, FolderEnumInit, e =>
            {
                e.Cookie = cookie;
                e.IdList = GetIdList(pidl);
                e.Hwnd = hwnd;
                e.Options = options;
            }, null);

        private int OnFolderEnumNext(IntPtr call, long cookie, int requested, IntPtr childIds, IntPtr fetched) =>
            Raise<IpcServerFolderEnumNextEventArgs>(call, FolderEnumNext, e =>
            {
                e.Cookie = cookie;
                e.RequestedCount = requested;
            }, e =>
            {
                var count = Math.Min(e.FetchedCount, requested);
                for (var i = 0; i < count; i++)
                {
                    Marshal.WriteIntPtr(childIds, i * IntPtr.Size, new ShellItemIdList(e.ChildIds[i]).CopyToPointer());
                }
                Marshal.WriteInt32(fetched, count);
            });

        private int OnFolderGetColumn(IntPtr call, IntPtr pidl, int column, IntPtr key) =>
            Raise<IpcServerFolderGetColumnEventArgs>(call, FolderGetColumn, e =>
            {
                e.IdList = GetIdList(pidl);
                e.ColumnIndex = column;
            }, e => Marshal.StructureToPtr(e.Property, key, false));

        private int OnFolderGetDefaultColumnState(IntPtr call, IntPtr pidl, int column, IntPtr state) =>
            Raise<IpcServerFolderGetDefaultColumnStateEventArgs>(call, FolderGetDefaultColumnState, e =>
            {
                e.IdList = GetIdList(pidl);
                e.ColumnIndex = column;
            }, e => Marshal.WriteInt32(state, (int)e.State));

        private int OnFolderGetPaneState(IntPtr call, IntPtr pidl, IntPtr pane, IntPtr state) =>
            Raise<IpcServerFolderGetPaneStateEventArgs>(call, FolderGetPaneState, e =>
            {
                e.IdList = GetIdList(pidl);
                e.Pane = Marshal.PtrToStructure<Guid>(pane);
            }, e => Marshal.WriteInt32(state, (int)e.State));

        private int OnFolderParseDisplayName(IntPtr call, IntPtr pidl, IntPtr hwnd, IntPtr bindContext, IntPtr name, IntPtr eaten, IntPtr relative, IntPtr attributes) =>
            Raise<IpcServerFolderParseDisplayNameEventArgs>(call, FolderParseDisplayName, e =>
            {
                e.IdList = GetIdList(pidl);
                e.Hwnd = hwnd;
                e.BindContext = new ShellBindContext(bindContext == IntPtr.Zero ? null : (IBindCtx)Marshal.GetObjectForIUnknown(bindContext));
                e.DisplayName = Marshal.PtrToStringUni(name);
                e.AttributesMask = (SFGAO)Marshal.ReadInt32(attributes);
            }, e =>
            {
                Marshal.WriteInt32(eaten, e.Eaten);
                Marshal.WriteIntPtr(relative, e.RelativeIdList?.CopyToPointer() ?? IntPtr.Zero);
                Marshal.WriteInt32(attributes, (int)e.Attributes);
            });

        private int OnItemGetDisplayName(IntPtr call, IntPtr pidl, int flags, IntPtr name) =>
            Raise<IpcServerItemGetDisplayNameEventArgs>(call, ItemGetDisplayName, e =>
            {
                e.IdList = GetIdList(pidl);
                e.DesignName = (SHGDNF)flags;
            }, e => WriteString(name, e.Name));

        private int OnItemGetAttributes(IntPtr call, IntPtr pidl, IntPtr attributes) =>
            Raise<IpcServerItemGetAttributesEventArgs>(call, ItemGetAttributes, e =>
            {
                e.IdList = GetIdList(pidl);
                e.AttributesMask = (SFGAO)Marshal.ReadInt32(attributes);
            }, e => Marshal.WriteInt32(attributes, (int)e.Attributes));

        private int OnItemGetProperty(IntPtr call, long cookie, IntPtr pidl, int index, IntPtr key) =>
            Raise<IpcServerItemGetPropertyEventArgs>(call, ItemGetProperty, e =>
            {
                e.Cookie = cookie;
                e.IdList = GetIdList(pidl);
                e.Index = index;
            }, e => Marshal.StructureToPtr(e.Property, key, false));

        private int OnItemGetPropertyValue(IntPtr call, long cookie, IntPtr pidl, IntPtr key, IntPtr value) =>
            Raise<IpcServerItemGetPropertyValueEventArgs>(call, ItemGetPropertyValue, e =>
            {
                e.Cookie = cookie;
                e.IdList = GetIdList(pidl);
                e.Property = Marshal.PtrToStructure<PropertyKey>(key);
            }, e =>
            {
                if (e.Value != null) Check(PropVariantCopy(value, e.Value));
            });

        private int OnItemSetPropertyValue(IntPtr call, long cookie, IntPtr pidl, IntPtr key, IntPtr value) =>
            Raise<IpcServerItemSetPropertyValueEventArgs>(call, ItemSetPropertyValue, e =>
            {
                e.Cookie = cookie;
                e.IdList = GetIdList(pidl);
                e.Property = Marshal.PtrToStructure<PropertyKey>(key);
                e.Value = new PropVariant();
                Check(PropVariantCopy(e.Value, value));
            }, null);

        private int OnItemIsPropertyWritable(IntPtr call, long cookie, IntPtr pidl, IntPtr key, IntPtr writable) =>
            Raise<IpcServerItemIsPropertyWritableEventArgs>(call, ItemIsPropertyWritable, e =>
            {
                e.Cookie = cookie;
                e.IdList = GetIdList(pidl);
                e.Property = Marshal.PtrToStructure<PropertyKey>(key);
            }, e => Marshal.WriteInt32(writable, e.IsWritable ? 1 : 0));

        private int OnItemCompare(IntPtr call, IntPtr pidl1, IntPtr pidl2, SHCIDS options) =>
            Raise<IpcServerItemCompareEventArgs>(call, ItemCompare, e =>
            {
                e.IdList1 = GetIdList(pidl1);
                e.IdList2 = GetIdList(pidl2);
                e.Options = options;
            }, null);

        private int OnItemStreamInit(IntPtr call, long cookie, IntPtr pidl) =>
            Raise<IpcServerItemStreamInitEventArgs>(call, ItemStreamInit, e =>
            {
                e.Cookie = cookie;
                e.IdList = GetIdList(pidl);
            }, null);

        private int OnItemStreamStat(IntPtr call, long cookie, IntPtr stat) =>
            Raise<IpcServerItemStreamStatEventArgs>(call, ItemStreamStat, e => e.Cookie = cookie, e => Marshal.StructureToPtr(e.Stat, stat, false));

        private int OnItemStreamRead(IntPtr call, long cookie, IntPtr buffer, int count, IntPtr read) =>
            Raise<IpcServerItemStreamReadEventArgs>(call, ItemStreamRead, e =>
            {
                e.Cookie = cookie;
                e.RequestedCount = count;
            }, e =>
            {
                var length = e.Output == null ? 0 : Math.Min(Math.Min(e.ReadCount, e.Output.Length), count);
                if (length > 0) Marshal.Copy(e.Output, 0, buffer, length);
                Marshal.WriteInt32(read, length);
            });

        private int OnItemStreamSeek(IntPtr call, long cookie, long offset, SeekOrigin origin, IntPtr position) =>
            Raise<IpcServerItemStreamSeekEventArgs>(call, ItemStreamSeek, e =>
            {
                e.Cookie = cookie;
                e.Offset = offset;
                e.Origin = origin;
            }, e =>
            {
                if (e.NewPosition.HasValue) Marshal.WriteInt64(position, e.NewPosition.Value);
            });

        private int OnIconGetLocation(IntPtr call, IntPtr pidl, GILIN options, IntPtr path, IntPtr index, IntPtr outOptions) =>
            Raise<IpcServerIconGetLocationEventArgs>(call, IconGetLocation, e =>
            {
                e.IdList = GetIdList(pidl);
                e.InOptions = options;
            }, e =>
            {
                WriteString(path, e.IconFilePath);
                Marshal.WriteInt32(index, e.IconIndex);
                Marshal.WriteInt32(outOptions, (int)e.OutOptions);
            });

        private int OnImageGetLocation(IntPtr call, IntPtr pidl, int width, int height, int colorDepth, IntPtr options, IntPtr path, IntPtr priority) =>
            Raise<IpcServerImageGetLocationEventArgs>(call, ImageGetLocation, e =>
            {
                e.IdList = GetIdList(pidl);
                e.Width = width;
                e.Height = height;
                e.ColorDepth = colorDepth;
                e.Options = (IEIFLAG)Marshal.ReadInt32(options);
            }, e =>
            {
                Marshal.WriteInt32(options, (int)e.Options);
                WriteString(path, e.ImageFilePath);
                Marshal.WriteInt32(priority, e.Priority);
            });

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32")]
        private static extern bool ProcessIdToSessionId(int dwProcessId, out int pSessionId);

        [DllImport("ole32")]
        private static extern int PropVariantCopy(IntPtr pvarDest, [In] PropVariant pvarSrc);

        [DllImport("ole32")]
        private static extern int PropVariantCopy([Out] PropVariant pvarDest, IntPtr pvarSrc);

        internal delegate int DictionaryCreateProc([MarshalAs(UnmanagedType.Interface)] out IpcDictionary.IValviVanDictionary dictionary);
        internal delegate int DictionarySerializeValueProc(IStream stream, [MarshalAs(UnmanagedType.Struct)] ref object value);
        internal delegate int DictionaryDeserializeValueProc(IStream stream, [MarshalAs(UnmanagedType.Struct)] out object value);
        internal delegate int DictionaryDeserializeProc(IStream stream, [MarshalAs(UnmanagedType.Interface)] out IpcDictionary.IValviVanDictionary dictionary);
        private delegate int HResultProc();
        private delegate int DllInstallProc(bool install, [MarshalAs(UnmanagedType.LPWStr)] string commandLine);
        private delegate int GetRuntimeValueProc(IPC_ID id, [MarshalAs(UnmanagedType.Struct)] out object value);
        private delegate int SetRuntimeValueProc(IPC_ID id, [MarshalAs(UnmanagedType.Struct)] ref object value);
        private delegate int StartServerProc([MarshalAs(UnmanagedType.LPWStr)] string ipcFormat, IntPtr[] callbacks, int count);
        private delegate int StopServerProc(SERVER_STOP_FLAGS flags, int timeout);
        private delegate int TraceProc(TraceLevel level, [MarshalAs(UnmanagedType.LPWStr)] string text);
        private delegate int RefreshShellViewsProc(byte[] pidl, RefreshViewsOptions options);
        private delegate int ResetShellThumbnailProc(bool wait, byte[] pidl);
        private delegate int CreateObjectProc([MarshalAs(UnmanagedType.IUnknown)] out object value);
        private delegate int GetOnDemandFileStateProc([MarshalAs(UnmanagedType.LPWStr)] string path, out SB_PLACEHOLDER_STATE state);

        private delegate int LicensingProc(bool hasExpired, IntPtr data);
        private delegate int CommandProc(IntPtr call, long cookie, IcpServerCommand command, IntPtr pidl, IntPtr value);
        private delegate int DictionaryCommandProc(IntPtr call, IcpServerDictionaryCommand command, IntPtr pidl, IntPtr input, IntPtr output);
        private delegate int FolderEnumInitProc(IntPtr call, long cookie, IntPtr pidl, IntPtr hwnd, SHCONTF options);
        private delegate int FolderEnumNextProc(IntPtr call, long cookie, int requested, IntPtr childIds, IntPtr fetched);
        private delegate int FolderGetColumnProc(IntPtr call, IntPtr pidl, int value, IntPtr result);
        private delegate int FolderGetPaneStateProc(IntPtr call, IntPtr pidl, IntPtr pane, IntPtr state);
        private delegate int FolderParseDisplayNameProc(IntPtr call, IntPtr pidl, IntPtr hwnd, IntPtr bindContext, IntPtr name, IntPtr eaten, IntPtr relative, IntPtr attributes);
        private delegate int ItemGetAttributesProc(IntPtr call, IntPtr pidl, IntPtr attributes);
        private delegate int ItemGetPropertyProc(IntPtr call, long cookie, IntPtr pidl, int index, IntPtr key);
        private delegate int ItemPropertyProc(IntPtr call, long cookie, IntPtr pidl, IntPtr key, IntPtr value);
        private delegate int ItemCompareProc(IntPtr call, IntPtr pidl1, IntPtr pidl2, SHCIDS options);
        private delegate int ItemStreamProc(IntPtr call, long cookie, IntPtr value);
        private delegate int ItemStreamReadProc(IntPtr call, long cookie, IntPtr buffer, int count, IntPtr read);
        private delegate int ItemStreamSeekProc(IntPtr call, long cookie, long offset, SeekOrigin origin, IntPtr position);
        private delegate int IconGetLocationProc(IntPtr call, IntPtr pidl, GILIN options, IntPtr path, IntPtr index, IntPtr outOptions);
        private delegate int ImageGetLocationProc(IntPtr call, IntPtr pidl, int width, int height, int colorDepth, IntPtr options, IntPtr path, IntPtr priority);

        /// <summary>
        /// Who made a call: the client's shell context cookie, the RPC binding handle (for
        /// impersonation), the interface and object ids, the client process and principal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IPC_CALL_INFO
        {
            public long ContextCookie;
            public IntPtr Handle;
            public Guid InterfaceId;
            public Guid ObjectId;
            public int ClientProcessId;
            public IntPtr ClientPrincipalName;
        }

        /// <summary>
        /// Ids of the proxy's settings and runtime values.
        /// </summary>
        public enum IPC_ID
        {
            IPCID_FolderId = 1,
            IPCID_ProxyId = 2,
            IPCID_LibId = 3,
            IPCID_TraceId = 4,
            IPCID_InterfaceId = 5,
            IPCID_GenericHandlerId = 6,
            IPCID_LocationFolderId = 7,
            IPCID_Attributes = 8,
            IPCID_Options = 9,
            IPCID_DisplayName = 10,
            IPCID_ProgId = 11,
            IPCID_Location = 12,
            IPCID_RefreshButtonText = 13,
            IPCID_IpcErrorText = 14,
            IPCID_BuildConfiguration = 15,
            IPCID_LicenseDataIsValid = 16,
            IPCID_LicenseHasExpired = 17,
            IPCID_LicenseRegisteredCompany = 18,
            IPCID_LicenseExpirationDate = 19,
            IPCID_IpcFormat = 20,
            IPCID_IpcStringBinding = 21,
            IPCID_EnumerationBatchSize = 22,
            IPCID_DefaultEnumerationBatchSize = 23,
            IPCID_StreamBufferSize = 24,
            IPCID_DefaultStreamBufferSize = 25,
            IPCID_StreamToBufferThreshold = 26,
            IPCID_DefaultStreamToBufferThreshold = 27,
            IPCID_CachedPidlBaseSize = 28,
            IPCID_DefaultCachedPidlBaseSize = 29,
            IPCID_CachedPidlMinCount = 30,
            IPCID_DefaultCachedPidlMinCount = 31,
            IPCID_ServerStartCommandLine = 32,
            IPCID_ServerStartOperation = 33,
            IPCID_ServerStartDirectory = 34,
            IPCID_ServerStartParameters = 35,
            IPCID_ServerStartShowCommand = 36,
            IPCID_ServerStartWait = 37,
        }

        /// <summary>
        /// The first two bits are those of ServerStopOptions, which is cast to this type.
        /// </summary>
        [Flags]
        public enum SERVER_STOP_FLAGS
        {
            SERVER_STOP_NONE = 0,
            SERVER_STOP_WAIT_FOR_CALLS_TO_COMPLETE = 1,
            SERVER_STOP_DONT_STOP_LISTENING = 2,
            SERVER_STOP_STOP_LISTENING = 4,
        }

        /// <summary>
        /// The shell's DFM_* messages (shlobj.h) a context menu merge request carries.
        /// </summary>
        public enum DFM_MESSAGE
        {
            DFM_MERGECONTEXTMENU = 1,
            DFM_MERGECONTEXTMENU_TOP = 25,
            DFM_MERGECONTEXTMENU_BOTTOM = 26,
        }

        /// <summary>
        /// These event types are read from a store, where only defined values convert: each lists
        /// every value of the public enum it is cast to.
        /// </summary>
        public enum MANAGE_COLUMNS_EVENT_TYPE
        {
            MCET_Min = 0,
            MCET_ViewCreated = 1,
        }

        public enum GET_FOLDER_SETTINGS_EVENT_TYPE
        {
            GFSET_Min = 0,
            GFSET_ViewCreated = 1,
            GFSET_GetEmptyText = 2,
        }

        /// <summary>
        /// Same values as FileDialogEventType, which this is cast to.
        /// </summary>
        public enum FILE_DIALOG_EVENT_TYPE
        {
            FDET_Min = 0,
            FDET_OnFileOk = 1,
            FDET_OnFolderChanging = 2,
            FDET_OnFolderChange = 3,
            FDET_OnSelectionChange = 4,
            FDET_OnShareViolation = 5,
            FDET_OnTypeChange = 6,
            FDET_OnOverwrite = 7,
            FDET_OnButtonOk = 8,
            FDET_OnButtonCancel = 9,
            FDET_OnClosed = 10,
            FDET_OnOpened = 11,
        }

        /// <summary>
        /// Describes an on-demand (placeholder) file data request.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SB_CALLBACK_INFO
        {
            public long ConnectionKey;
            public long TransferKey;
            public long FileSize;
            private IntPtr _fullPath;
            private IntPtr _processInfo;

            public string FullPath => Marshal.PtrToStringUni(_fullPath);
            public SB_PROCESS_INFO? ProcessInfo => _processInfo == IntPtr.Zero ? (SB_PROCESS_INFO?)null : Marshal.PtrToStructure<SB_PROCESS_INFO>(_processInfo);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SB_PROCESS_INFO
        {
            public int ProcessId;
            public string ImagePath;
            public string PackageName;
            public string ApplicationId;
        }
    }
}
