// Stands in for the product's native proxy DLL, loaded in the server process (its file: stubs/Proxy; the
// kernel32 stand-ins map that file to these exports). The exports are exactly those IpcServer.cs lists:
// registration into the registry (Mono's emulated one) as the proxy records itself, the runtime values
// (from the file's string table, the values set through IpcSetRuntimeValue, and the defaults below), the
// server start and stop (ProxyTransport.cs carries the Explorer stand-in's requests to the callback
// table), the key/value store (ProxyDictionary.cs), and the utilities. Licence data is never valid.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace StandIns
{
    [StandInFor("valvivanproxy")]
    internal static class Proxy
    {
        internal const int S_OK = 0;
        internal const int S_FALSE = 1;
        internal const int E_NOTIMPL = unchecked((int)0x80004001);
        internal const int E_POINTER = unchecked((int)0x80004003);
        internal const int E_FAIL = unchecked((int)0x80004005);
        internal const int E_INVALIDARG = unchecked((int)0x80070057);
        internal const int E_ACCESSDENIED = unchecked((int)0x80070005);

        // IpcServer.IPC_ID
        private const int FolderId = 1, ProxyId = 2, LibId = 3, TraceId = 4, InterfaceId = 5, GenericHandlerId = 6, LocationFolderId = 7;
        private const int Attributes = 8, Options = 9, DisplayName = 10, ProgId = 11, Location = 12, RefreshButtonText = 13, IpcErrorText = 14;
        private const int BuildConfiguration = 15, LicenseDataIsValid = 16, IpcFormat = 20, IpcStringBinding = 21;
        private const int EnumerationBatchSize = 22, DefaultEnumerationBatchSize = 23, StreamBufferSize = 24, DefaultStreamBufferSize = 25;
        private const int StreamToBufferThreshold = 26, DefaultStreamToBufferThreshold = 27, CachedPidlBaseSize = 28, DefaultCachedPidlBaseSize = 29;
        private const int CachedPidlMinCount = 30, DefaultCachedPidlMinCount = 31, ServerStartCommandLine = 32, ServerStartWait = 37;

        private static readonly object _lock = new object();
        // Each proxy file loaded has its own settings, as each proxy DLL has its own state on Windows: its
        // exports (its own copy of libvalvivanproxy.so, see Export) run the ones below with its state Current.
        private static readonly Dictionary<Kernel32Modules.Module, State> _states = new Dictionary<Kernel32Modules.Module, State>();
        [ThreadStatic] private static State _current;

        internal sealed class State
        {
            public readonly Dictionary<int, object> Set = new Dictionary<int, object>();
            public Dictionary<int, object> Values = new Dictionary<int, object>();
            public string DllPath;
            public IntPtr Library;
            public readonly Dictionary<string, Interop.ForwardFn> Exports = new Dictionary<string, Interop.ForwardFn>();
        }

        /// <summary>The state of the proxy file whose export runs on this thread (on the transport's threads, the one that started it).</summary>
        internal static State Current { get => _current; set => _current = value; }

        /// <summary>
        /// GetProcAddress of a proxy file loaded as the proxy: the export of the file's own copy of
        /// libvalvivanproxy.so, which runs this class's export with the file's state; zero for another file.
        /// </summary>
        internal static IntPtr Export(Kernel32Modules.Module module, string name)
        {
            lock (_lock)
            {
                var original = Interop.GetProxyExport(name);
                if (!_states.TryGetValue(module, out var state) || original == IntPtr.Zero)
                    return IntPtr.Zero;

                if (state.Library == IntPtr.Zero)
                    state.Library = Interop.LoadCopy(original);
                if (!state.Exports.ContainsKey(name))
                {
                    Interop.ForwardFn forward = (a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12) =>
                    {
                        var caller = _current;
                        _current = state;
                        try
                        {
                            return Interop.Forward(original, a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12);
                        }
                        finally
                        {
                            _current = caller;
                        }
                    };
                    state.Exports.Add(name, forward);
                    Interop.SetExport(state.Library, name, forward);
                }
                return Interop.Symbol(state.Library, name);
            }
        }

        /// <summary>Called by the LoadLibrary stand-in when it loads a proxy file: its string table gives the proxy's settings.</summary>
        internal static void Loaded(Kernel32Modules.Module module)
        {
            var strings = module.ReadStrings();
            string text(int id, string defaultValue = null) => strings.TryGetValue(id, out var s) ? s : defaultValue;
            var proxyId = Guid.Parse(text(108));
            // the ids of the file (RCDATA 1, see stubs/Proxy/make-res.sh): proxy, interface, type library, folder, context menu, trace...
            var ids = module.ReadData(10, 1);
            Guid idAt(int index) => new Guid(ids.Skip(16 * index).Take(16).ToArray());
            var location = text(104, "Desktop");
            var values = new Dictionary<int, object>
            {
                [FolderId] = idAt(3).ToString("B"),
                [ProxyId] = proxyId.ToString("B"),
                [LibId] = idAt(2).ToString("B"),
                [TraceId] = idAt(5).ToString("B"),
                [InterfaceId] = idAt(1).ToString("B"),
                [GenericHandlerId] = idAt(4).ToString("B"),
                [LocationFolderId] = (location.Equals("MyComputer", StringComparison.OrdinalIgnoreCase)
                    ? new Guid("0AC0837C-BBF8-452A-850D-79D08E667CA7") // FOLDERID_ComputerFolder
                    : new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641")).ToString("B"), // FOLDERID_Desktop
                [Attributes] = ParseInt(text(105), unchecked((int)0xA0C00108)),
                [Options] = ParseInt(text(106), 0),
                [DisplayName] = text(102, text(101)),
                [ProgId] = text(103),
                [Location] = location,
                [RefreshButtonText] = text(109),
                [IpcErrorText] = text(110),
                [BuildConfiguration] = "Release",
                [LicenseDataIsValid] = false,
                [IpcFormat] = ProxyTransport.DefaultFormat,
                [DefaultEnumerationBatchSize] = 64,
                [DefaultStreamBufferSize] = 65536,
                [DefaultStreamToBufferThreshold] = 1048576,
                [DefaultCachedPidlBaseSize] = 128,
                [DefaultCachedPidlMinCount] = 16,
            };
            lock (_lock)
            {
                if (!_states.TryGetValue(module, out var state))
                    _states.Add(module, state = new State());
                state.Values = values;
                state.DllPath = module.Path;
            }
        }

        private static int ParseInt(string text, int defaultValue)
        {
            if (text == null)
                return defaultValue;

            if (text.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
                return int.TryParse(text.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out var hex) ? hex : defaultValue;

            return int.TryParse(text, out var value) ? value : defaultValue;
        }

        /// <summary>The value of setting <paramref name="id"/> (IPC_ID), or null when unset.</summary>
        internal static object Get(int id)
        {
            lock (_lock)
            {
                if (id == IpcStringBinding)
                    return ProxyTransport.StringBinding;

                if (Current.Set.TryGetValue(id, out var value))
                    return value;

                switch (id)
                {
                    case EnumerationBatchSize:
                    case StreamBufferSize:
                    case StreamToBufferThreshold:
                    case CachedPidlBaseSize:
                    case CachedPidlMinCount:
                        return Get(id + 1);
                }
                return Current.Values.TryGetValue(id, out value) ? value : null;
            }
        }

        internal static Guid GetGuid(int id) => Guid.TryParse(Get(id) as string, out var guid) ? guid : Guid.Empty;

        internal static Guid Folder => GetGuid(FolderId);
        internal static Guid Interface => GetGuid(InterfaceId);
        internal static int BatchSize => Get(EnumerationBatchSize) is int size ? size : 64;

        /// <summary>The runtime values, by IPC_ID name, for the Explorer stand-in's "info" request.</summary>
        internal static IEnumerable<KeyValuePair<string, object>> All()
        {
            for (var id = FolderId; id <= ServerStartWait; id++)
            {
                var value = Get(id);
                if (value != null)
                    yield return new KeyValuePair<string, object>(Name(id), value);
            }
        }

        private static string Name(int id)
        {
            var names = new[] { null, "FolderId", "ProxyId", "LibId", "TraceId", "InterfaceId", "GenericHandlerId", "LocationFolderId", "Attributes",
                "Options", "DisplayName", "ProgId", "Location", "RefreshButtonText", "IpcErrorText", "BuildConfiguration", "LicenseDataIsValid",
                "LicenseHasExpired", "LicenseRegisteredCompany", "LicenseExpirationDate", "IpcFormat", "IpcStringBinding", "EnumerationBatchSize",
                "DefaultEnumerationBatchSize", "StreamBufferSize", "DefaultStreamBufferSize", "StreamToBufferThreshold", "DefaultStreamToBufferThreshold",
                "CachedPidlBaseSize", "DefaultCachedPidlBaseSize", "CachedPidlMinCount", "DefaultCachedPidlMinCount", "ServerStartCommandLine",
                "ServerStartOperation", "ServerStartDirectory", "ServerStartParameters", "ServerStartShowCommand", "ServerStartWait" };
            return id < names.Length ? names[id] : id.ToString();
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int HResultFn();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int IntPtrFn(IntPtr a);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int IntIntPtrFn(int a, IntPtr b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int IntPtrIntFn(IntPtr a, int b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int IntPtrIntPtrFn(IntPtr a, IntPtr b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int IntIntFn(int a, int b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int StartServerFn(IntPtr format, IntPtr callbacks, int count);

        private static readonly HResultFn DllRegisterServer = () => Register(Registry.LocalMachine, true);
        private static readonly HResultFn DllUnregisterServer = () => Register(Registry.LocalMachine, false);

        // per-user (un)registration when the command line is "user"
        private static readonly IntIntPtrFn DllInstall = (install, commandLine) =>
            string.Equals(Marshal.PtrToStringUni(commandLine), "user", StringComparison.OrdinalIgnoreCase)
                ? Register(Registry.CurrentUser, install != 0)
                : E_INVALIDARG;

        // Records the proxy as a shell folder: its class (display name, in-process server, shell folder
        // attributes, the settings of IpcSetRuntimeValue under "ValviVan") and its place in Explorer's
        // namespace of its location.
        private static int Register(RegistryKey root, bool register)
        {
            try
            {
                var clsid = Folder.ToString("B").ToUpperInvariant();
                // the machine's classes as HKEY_CLASSES_ROOT shows them (on Windows a view of HKLM\Software\Classes)
                var classes = root == Registry.LocalMachine ? Registry.ClassesRoot : root;
                var classKey = (root == Registry.LocalMachine ? null : @"Software\Classes\") + @"CLSID\" + clsid;
                var nameSpaceKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\" + Get(Location) + @"\NameSpace\" + clsid;
                if (!register)
                {
                    classes.DeleteSubKeyTree(classKey, false);
                    root.DeleteSubKeyTree(nameSpaceKey, false);
                    return S_OK;
                }

                using (var key = classes.CreateSubKey(classKey))
                {
                    key.SetValue(null, Get(DisplayName) ?? string.Empty);
                    key.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                    using (var server = key.CreateSubKey("InprocServer32"))
                    {
                        server.SetValue(null, Current.DllPath);
                        server.SetValue("ThreadingModel", "Apartment");
                    }
                    using (var folder = key.CreateSubKey("ShellFolder"))
                    {
                        folder.SetValue("Attributes", (int)Get(Attributes), RegistryValueKind.DWord);
                    }
                    using (var settings = key.CreateSubKey("ValviVan"))
                    {
                        settings.SetValue("ProxyId", Get(ProxyId));
                        lock (_lock)
                        {
                            foreach (var set in Current.Set)
                            {
                                if (set.Value != null)
                                    settings.SetValue(Name(set.Key), set.Value is bool b ? (b ? 1 : 0) : set.Value);
                            }
                        }
                    }
                }
                using (var key = root.CreateSubKey(nameSpaceKey))
                {
                    key.SetValue(null, Get(DisplayName) ?? string.Empty);
                }
                return S_OK;
            }
            catch (UnauthorizedAccessException)
            {
                return E_ACCESSDENIED;
            }
            catch (Exception ex)
            {
                return ex.HResult < 0 ? ex.HResult : E_FAIL;
            }
        }

        // S_FALSE (and VT_EMPTY) when the value is unset
        private static readonly IntIntPtrFn IpcGetRuntimeValue = (id, variant) =>
        {
            if (variant == IntPtr.Zero)
                return E_POINTER;

            var value = Get(id);
            if (value == null)
            {
                Variants.Clear(variant);
                return S_FALSE;
            }
            Marshal.GetNativeVariantForObject(value, variant);
            return S_OK;
        };

        private static readonly IntIntPtrFn IpcSetRuntimeValue = (id, variant) =>
        {
            if (variant == IntPtr.Zero)
                return E_POINTER;

            if (id == LicenseDataIsValid || id == IpcStringBinding || id < FolderId || id > ServerStartWait)
                return E_INVALIDARG;

            var value = Marshal.GetObjectForNativeVariant(variant);
            lock (_lock)
            {
                if (value == null)
                {
                    Current.Set.Remove(id);
                }
                else
                {
                    Current.Set[id] = value;
                }
            }
            return S_OK;
        };

        private static readonly StartServerFn IpcStartServer = (format, callbacks, count) =>
            ProxyTransport.Start(format == IntPtr.Zero ? Get(IpcFormat) as string : Marshal.PtrToStringUni(format), callbacks, count);

        private static readonly IntIntFn IpcStopServer = (flags, timeout) => ProxyTransport.Stop(flags, timeout);

        private static readonly IntIntPtrFn IpcTrace = (level, text) =>
        {
            Trace.WriteLine("[" + (TraceLevel)level + "] " + Marshal.PtrToStringUni(text), "ValviVan proxy " + GetGuid(TraceId).ToString("B"));
            return S_OK;
        };

        // the Explorer stand-ins connected are told to refresh their views of the pidl
        private static readonly IntPtrIntFn IpcRefreshShellViews = (pidl, options) =>
        {
            ProxyTransport.Notify("refresh " + Codec.Pidl(pidl) + " " + options);
            return S_OK;
        };

        private static readonly IntIntPtrFn IpcResetShellThumbnail = (wait, pidl) =>
        {
            ProxyTransport.Notify("thumbnail " + Codec.Pidl(pidl));
            return S_OK;
        };

        private static readonly IntPtrFn IpcGetDiagnostics = dictionary =>
        {
            if (dictionary == IntPtr.Zero)
                return E_POINTER;

            var diagnostics = new ProxyDictionary();
            diagnostics.Set("DllPath", Current.DllPath);
            diagnostics.Set("ProcessId", Process.GetCurrentProcess().Id);
            diagnostics.Set("IpcStringBinding", ProxyTransport.StringBinding);
            diagnostics.Set("IsListening", ProxyTransport.IsListening);
            diagnostics.Set("Connections", ProxyTransport.ConnectionCount);
            diagnostics.Set("Calls", ProxyTransport.CallCount);
            diagnostics.Set("LicenseDataIsValid", false);
            Marshal.WriteIntPtr(dictionary, diagnostics.CreateInterface());
            return S_OK;
        };

        // the shell's data object and file system bind data (Proxy.ShellObjects.cs)
        private static readonly IntPtrFn IpcCreateDataObject = ProxyShellObjects.CreateDataObject;
        private static readonly IntPtrFn IpcCreateFileSystemBindData = ProxyShellObjects.CreateFileSystemBindData;

        // files here are never placeholders: no states, or invalid when the file is missing
        private static readonly IntPtrIntPtrFn IpcGetOnDemandFileState = (path, state) =>
        {
            if (path == IntPtr.Zero || state == IntPtr.Zero)
                return E_POINTER;

            var linux = Paths.ToLinux(Marshal.PtrToStringUni(path));
            Marshal.WriteInt32(state, File.Exists(linux) || Directory.Exists(linux) ? 0 : -1);
            return S_OK;
        };

        private static readonly IntPtrFn DictionaryCreate = dictionary =>
        {
            if (dictionary == IntPtr.Zero)
                return E_POINTER;

            Marshal.WriteIntPtr(dictionary, new ProxyDictionary().CreateInterface());
            return S_OK;
        };

        private static readonly IntPtrIntPtrFn DictionarySerializeValue = (stream, variant) =>
            ProxyDictionary.Guard(() => ProxyDictionary.WriteValue(ProxyDictionary.Stream(stream), Marshal.GetObjectForNativeVariant(variant)));

        private static readonly IntPtrIntPtrFn DictionaryDeserializeValue = (stream, variant) =>
            ProxyDictionary.Guard(() => ProxyDictionary.WriteVariant(variant, ProxyDictionary.ReadValue(ProxyDictionary.Stream(stream))));

        private static readonly IntPtrIntPtrFn DictionaryDeserialize = (stream, dictionary) =>
            ProxyDictionary.Guard(() =>
            {
                var value = ProxyDictionary.ReadValue(ProxyDictionary.Stream(stream)) as ProxyDictionary.Reference;
                if (value == null)
                    throw new InvalidDataException();

                Marshal.WriteIntPtr(dictionary, value.Pointer);
            });
    }
}
