/*
 * Finds native proxy DLLs in a search directory and wraps each one in a NativeProxy, exposing its
 * settings through a per-instance IpcServer. A DLL counts as a proxy only when its PE header names
 * a known machine type and a string resource with key 108 holds a non-empty GUID. Discovery runs
 * once, lazily, on the first read of All, AllForCurrentProcessArchitecture or Default.
 * DllSearchDirectoryPath and DllSearchPattern must be set before that first read, because later
 * changes do not rescan. AddProxy can add more DLLs later, under a lock, keeping both cached lists
 * sorted by architecture and then by id string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using IComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using IOUtilities = ValviVan.Core.Utilities.IOUtilities;
using Process = System.Diagnostics.Process;

namespace ValviVan.Core.Client
{
    /// <summary>
    /// Instances are created only by discovery or AddProxy, so each full DLL path maps to at most
    /// one instance. Each instance creates its IpcServer the first time a forwarding member is
    /// read.
    /// </summary>
    public sealed class NativeProxy : IComparable, IComparable<NativeProxy>
    {
        /// <summary>
        /// The root id list, root path and icons are each computed on first read and then reused
        /// for the life of the instance.
        /// </summary>
        private readonly Lazy<ShellItemIdList> _rootIdl;
        private readonly Lazy<string> _rootPath;
        private readonly Lazy<IReadOnlyList<Bitmap>> _icons;

        /// <summary>
        /// These are the wProcessorArchitecture values that GetSystemInfo and GetNativeSystemInfo
        /// report.
        /// </summary>
        private const int PROCESSOR_ARCHITECTURE_AMD64 = 9;
        private const int PROCESSOR_ARCHITECTURE_INTEL = 0;
        private const int PROCESSOR_ARCHITECTURE_ARM64 = 12;

        /// <summary>
        /// These are the PE COFF machine codes 0xAA64, 0x14C and 0x8664, written in decimal and
        /// compared with the machine field in ReadFileArchitecture.
        /// </summary>
        private const int IMAGE_FILE_MACHINE_ARM64 = 43620;
        private const int IMAGE_FILE_MACHINE_I386 = 332;
        private const int IMAGE_FILE_MACHINE_AMD64 = 34404;

        /// <summary>
        /// Sequential layout mirrors the Win32 SYSTEM_INFO structure field for field, so the native
        /// calls fill it in place. Only wProcessorArchitecture is read from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_INFO
        {
            public short wProcessorArchitecture;
            public short wReserved;
            public int dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public int dwNumberOfProcessors;
            public int dwProcessorType;
            public int dwAllocationGranularity;
            public short wProcessorLevel;
            public short wProcessorRevision;
        }

        /// <summary>
        /// GetSystemInfo reports the architecture the calling process runs as, so a 32-bit process
        /// on a 64-bit OS gets the Intel value. GetNativeSystemInfo reports the machine's own
        /// architecture.
        /// </summary>
        [DllImport("kernel32")]
        private static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        [DllImport("kernel32")]
        private static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Both settings are read only when discovery first runs. A null or blank pattern selects
        /// the built-in ValviVan.*.dll and then *.dll search.
        /// </summary>
        public static string DllSearchPattern { get; set; }
        public static string DllSearchDirectoryPath { get; set; }

        /// <summary>
        /// Reads return the cached lists, and AddProxy mutates them in place under _lock.
        /// </summary>
        public static IReadOnlyList<NativeProxy> All => _all.Value;
        public static IReadOnlyList<NativeProxy> AllForCurrentProcessArchitecture => _allForCurrentProcessArchitecture.Value;

        private static readonly object _lock = new object();

        public static NativeProxy Default => GetDefault();

        /// <summary>
        /// Because the current-architecture list is sorted by id string, Default is the proxy with
        /// the lowest id string for this process's architecture.
        /// </summary>
        private static NativeProxy GetDefault()
        {
            if (AllForCurrentProcessArchitecture.Count == 0)
                throw new ValviVanException("SHB0002: Cannot determine ValviVan native proxy dll path, as no valid proxy dll were found for the current process architecture (" + CurrentProcessArchitecture.ToString() + ").");

            return AllForCurrentProcessArchitecture[0];
        }

        /// <summary>
        /// Both lists are built on first use. The current-architecture list filters All, so
        /// creating it also triggers full discovery.
        /// </summary>
        private static readonly Lazy<List<NativeProxy>> _all = new Lazy<List<NativeProxy>>(GetNativeProxies);
        private static readonly Lazy<List<NativeProxy>> _allForCurrentProcessArchitecture = new Lazy<List<NativeProxy>>(GetNativeProxiesForCurrentProcessArchitecture);

        /// <summary>
        /// Both values are fixed at type initialization. A processor architecture outside the three
        /// known values makes the type initializer throw PlatformNotSupportedException.
        /// </summary>
        public static readonly NativeProxyArchitecture CurrentProcessArchitecture = GetCurrentProcessArchitecture();
        public static readonly NativeProxyArchitecture CurrentMachineArchitecture = GetCurrentMachineArchitecture();

        private static NativeProxyArchitecture ReadFileArchitecture(string filePath)
        {
            using (var fs = File.OpenRead(filePath))
                return ReadFileArchitecture(fs);
        }

        /// <summary>
        /// Reads only the PE headers, never the whole file. Any unrecognised layout or machine code
        /// yields Invalid rather than throwing.
        /// </summary>
        private static NativeProxyArchitecture ReadFileArchitecture(Stream stream)
        {
            // https://docs.microsoft.com/en-us/windows/desktop/debug/pe-format

            const int IMAGE_NT_SIGNATURE = 0x00004550;

            // The DOS header field at 0x3C ends at byte 64, so shorter files cannot hold the PE
            // header offset.
            var length = stream.Length;
            if (length < 64)
                return NativeProxyArchitecture.Invalid;

            // a BinaryReader reads little-endian values
            var reader = new BinaryReader(stream);

            // find offset of PE header, at 0x3C in DOS header
            stream.Position = 0x3C;
            uint peHeaderOffset = reader.ReadUInt32();
            // A zero offset falls back to 0x80. For example, a 1000-byte file whose 0x3C field is
            // 0 reads the signature at 128 and the machine at 132.
            if (peHeaderOffset == 0)
                peHeaderOffset = 0x80; // conventional

            // This requires at least 256 bytes after the PE header, which keeps the signature and
            // machine reads inside the file. A 1000-byte file accepts offsets up to 744.
            if (peHeaderOffset > length - 256)
                return NativeProxyArchitecture.Invalid;

            // seek to PE header, read signature
            stream.Position = peHeaderOffset;
            var sig = reader.ReadUInt32();

            if (sig != IMAGE_NT_SIGNATURE)
                return NativeProxyArchitecture.Invalid;

            // read machine
            var machine = reader.ReadUInt16();
            // The machine field directly follows the 4-byte signature, so it is read at
            // peHeaderOffset + 4.
            switch (machine)
            {
                case IMAGE_FILE_MACHINE_AMD64: // 64B
                    return NativeProxyArchitecture.x64;
                case IMAGE_FILE_MACHINE_I386:  // 32B
                    return NativeProxyArchitecture.x86;
                case IMAGE_FILE_MACHINE_ARM64:
                    return NativeProxyArchitecture.arm64;
                default:
                    return NativeProxyArchitecture.Invalid;
            }
        }

        // for AMD64: PROCESSOR_ARCHITECTURE_AMD64
        // for x86: architecture=PROCESSOR_ARCHITECTURE_INTEL
        // for ARM64: architecture=PROCESSOR_ARCHITECTURE_ARM64

        private static NativeProxyArchitecture GetArchitecture(ref SYSTEM_INFO si)
        {
            // Unknown architectures throw instead of returning Invalid, because this only maps the
            // OS answer for the current process or machine.
            switch (si.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_AMD64:
                    return NativeProxyArchitecture.x64;
                case PROCESSOR_ARCHITECTURE_ARM64:
                    return NativeProxyArchitecture.arm64;
                case PROCESSOR_ARCHITECTURE_INTEL:
                    return NativeProxyArchitecture.x86;
                default:
                    throw new PlatformNotSupportedException();
            }
        }

        private static NativeProxyArchitecture GetCurrentProcessArchitecture()
        {
            var si = new SYSTEM_INFO();
            GetSystemInfo(ref si);
            return GetArchitecture(ref si);
        }

        private static NativeProxyArchitecture GetCurrentMachineArchitecture()
        {
            var si = new SYSTEM_INFO();
            GetNativeSystemInfo(ref si);
            return GetArchitecture(ref si);
        }

        /// <summary>
        /// Returns null when the formatted path is empty. A non-empty path goes through
        /// AddProxy(string), which validates the file and may throw.
        /// </summary>
        internal static NativeProxy AddProxy(ShellFolderConfiguration configuration)
        {
            var buildConfiguration = configuration.BuildConfiguration.Nullify();
            if (buildConfiguration == null)
                buildConfiguration = AssemblyUtilities.GetConfiguration(System.Reflection.Assembly.GetExecutingAssembly());

            // In the configured path, {0} is replaced by the build configuration (the executing
            // assembly's configuration when none is set) and {1} by the installer's bitness
            // string. For example, "bin\{0}\proxy{1}.dll" with "Release" fills in the folder name.
            var nativeDllPath = string.Format(configuration.NativeDllPath, buildConfiguration, Installer.GetBitnessString(System.Reflection.ProcessorArchitecture.None)).Nullify();
            if (nativeDllPath == null)
                return null;

            return AddProxy(nativeDllPath);
        }

        /// <summary>
        /// Validates the file before taking the lock, so a bad file throws without touching either
        /// cached list.
        /// </summary>
        public static NativeProxy AddProxy(string dllPath)
        {
            if (dllPath == null)
                throw new ArgumentNullException("dllPath");

            // Normalising to a full path lets the duplicate check compare against DllPath, which
            // the constructor also stores as a full path.
            dllPath = Path.GetFullPath(dllPath);

            var architecture = ReadFileArchitecture(dllPath);
            if (architecture == NativeProxyArchitecture.Invalid)
                throw new ValviVanException("SHB0031: Cannot determine processor architecture from native proxy file '" + dllPath + "'.");

            var id = ReadId(dllPath);
            if (id == Guid.Empty)
                throw new ValviVanException("SHB0032: Cannot determine ValviVan project id from native proxy file '" + dllPath + "'.");

            // The first access to _all.Value here can run full discovery while the lock is held.
            lock (_lock)
            {
                // The case-insensitive path match returns the instance already registered for the
                // same file, so callers share one IpcServer per DLL.
                NativeProxy existing = _all.Value.FirstOrDefault(p => p.DllPath.EqualsIgnoreCase(dllPath, false));
                if (existing != null)
                    return existing;

                existing = new NativeProxy(dllPath, id, architecture);

                // A proxy for another architecture joins only All, and the current-architecture
                // list stays limited to proxies the process can load. Re-sorting after each insert
                // keeps Default pointing at the lowest id.
                if (existing.Architecture == CurrentProcessArchitecture)
                {
                    _allForCurrentProcessArchitecture.Value.Add(existing);
                    _allForCurrentProcessArchitecture.Value.Sort();
                }

                _all.Value.Add(existing);
                _all.Value.Sort();

                return existing;
            }
        }

        /// <summary>
        /// Forwards the age limit to IpcCookie.Scavenge and does nothing else here.
        /// </summary>
        public static void ClearCache(TimeSpan maximumDeltaTime)
        {
            IpcCookie.Scavenge(maximumDeltaTime: maximumDeltaTime);
        }

        /// <summary>
        /// Tries every architecture enum value except Invalid. Architectures whose development
        /// build output is absent are skipped by CopyDevAssembly.
        /// </summary>
        private static void CopyDevAssemblies(string configuration, bool includePdbs, bool forceOverwrite)
        {
            foreach (NativeProxyArchitecture architecture in Enum.GetValues(typeof(NativeProxyArchitecture)))
            {
                if (architecture == NativeProxyArchitecture.Invalid)
                    continue;

                CopyDevAssembly(configuration, includePdbs, forceOverwrite, architecture);
            }
        }

        /// <summary>
        /// Copies a development build of the native DLL into the search directory when the build
        /// output exists. It does nothing when the output is missing.
        /// </summary>
        private static void CopyDevAssembly(string configuration, bool includePdbs, bool forceOverwrite, NativeProxyArchitecture architecture)
        {
            var nativeAssemblyPath = GetDevNativeAssemblyPath(architecture, configuration);
            if (!IOUtilities.FileExists(nativeAssemblyPath))
                return;

            var dest = Path.Combine(GetDllSearchDirectoryPath(), Path.GetFileName(nativeAssemblyPath));
            // Skips the copy when the destination already matches, unless forceOverwrite is set.
            if (forceOverwrite || !Installer.IsSameFile(nativeAssemblyPath, dest))
            {
                try
                {
                    IOUtilities.FileOverwrite(sourcePath: nativeAssemblyPath, destPath: dest, ensureWritable: true, ensureParentPathExists: true);
                }
                catch
                {
                    // On a failed copy, prints the processes that hold the destination file
                    // through the Restart Manager, then rethrows the original exception.
                    var restartManager = new RestartManager();
                    var lockingProcesses = restartManager.GetLockingProcesses(dest, false);
                    foreach (var lPrc in lockingProcesses)
                    {
                        Console.WriteLine("Locking process: " + lPrc.ProcessName + " id:" + lPrc.Id + " path: " + lPrc.MainModule.FileName);
                    }
                    throw;
                }
            }

            // The PDB copy runs even when the DLL copy was skipped because the files were the
            // same.
            if (includePdbs)
            {
                Installer.CopyPdb(nativeAssemblyPath, dest, forceOverwrite);
            }
        }

        /// <summary>
        /// Builds the path of the development build output relative to the search directory.
        /// </summary>
        private static string GetDevNativeAssemblyPath(NativeProxyArchitecture architecture, string configuration)
        {
            var fileName = GetNativeAssemblyName(architecture, null, true, true);

            if (configuration == null)
                configuration = AssemblyUtilities.GetConfiguration(System.Reflection.Assembly.GetExecutingAssembly());

            // For example, x64 and Release give ..\..\..\x64\Release\<name>. On .NET Core one more
            // ..\ is prepended, which climbs one extra directory level.
            var relativePath = @"..\..\..\" + architecture.ToString() + @"\" + configuration + @"\" + fileName;
            if (Installer.IsNetCore)
                relativePath = @"..\" + relativePath;

            return Path.Combine(GetDllSearchDirectoryPath(), relativePath);
        }

        /// <summary>
        /// Returns the newest file name that matches ValviVan.*&lt;architecture&gt;.dll. When no
        /// file matches, it returns the development fallback name if inDev is set, otherwise it
        /// throws or returns null depending on throwIfNotFound.
        /// </summary>
        internal static string GetNativeAssemblyName(NativeProxyArchitecture architecture, string directoryPath, bool throwIfNotFound, bool inDev)
        {
            directoryPath = directoryPath ?? GetDllSearchDirectoryPath();

            var pattern = "ValviVan.*" + architecture.ToString() + ".dll";
            // Ordering by LastWriteTime descending makes files[0] the most recently written match.
            var files = Directory.GetFiles(directoryPath, pattern).Select(p => new FileInfo(p)).OrderByDescending(f => f.LastWriteTime).ToList();

            if (files.Count == 0)
            {
                // When inDev is set, the fixed name is returned before throwIfNotFound is checked,
                // so the development path never throws here.
                if (inDev)
                    return "ValviVan.479f41708d804bb18f3a374abb272c2e." + architecture.ToString() + ".dll";

                if (throwIfNotFound)
                    throw new ValviVanException("SHB0021: Cannot find the ValviVan proxy native assembly. It must have the form '" + pattern + "' and exist aside the entry .exe, which is located in directory '" + directoryPath + "'.");

                return null;
            }

            return files[0].Name;
        }

        /// <summary>
        /// A null or blank setting gives the main module's directory. A relative setting is
        /// resolved against that directory, and a rooted one is used as is.
        /// </summary>
        internal static string GetDllSearchDirectoryPath()
        {
            var searchPath = DllSearchDirectoryPath.Nullify();
            if (string.IsNullOrWhiteSpace(searchPath))
            {
                searchPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }
            else if (!Path.IsPathRooted(searchPath))
            {
                searchPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), searchPath);
            }

            return searchPath;
        }

        /// <summary>
        /// Builds the initial All list, so it runs only once through the lazy field.
        /// </summary>
        private static List<NativeProxy> GetNativeProxies()
        {
            var searchDirectory = GetDllSearchDirectoryPath();

            // Dev copies happen before the directory scan so freshly copied DLLs are picked up. A
            // copy failure propagates out of the first access to All.
            CopyDevAssemblies(null, true, false);

            var proxies = new List<NativeProxy>();

            void gatherProxies(string pattern)
            {
                foreach (var filePath in Directory.EnumerateFiles(searchDirectory, pattern))
                {
                    var architecture = ReadFileArchitecture(filePath);
                    if (architecture == NativeProxyArchitecture.Invalid)
                        continue;

                    var id = ReadId(filePath);
                    if (id == Guid.Empty)
                        continue;

                    var proxy = new NativeProxy(filePath, id, architecture);
                    proxies.Add(proxy);
                }
            }

            var searchPattern = DllSearchPattern.Nullify();
            if (searchPattern != null)
            {
                gatherProxies(searchPattern);
            }
            else
            {
                // Falls back to every DLL only when no ValviVan.*.dll file gave a valid proxy.
                // Each candidate must still have a known PE machine type and a non-empty id
                // resource, so unrelated DLLs drop out.
                gatherProxies("ValviVan.*.dll");
                if (proxies.Count == 0)
                    gatherProxies("*.dll");
            }

            // When nothing was found, the scan repeats with the same patterns in the directory of
            // the assembly that defines NativeProxy, unless that is the directory already
            // searched.
            if (proxies.Count == 0)
            {
                var newSearchDirectory = Path.GetDirectoryName(typeof(NativeProxy).Assembly.Location);
                if (!newSearchDirectory.EqualsIgnoreCase(searchDirectory, false))
                {
                    searchDirectory = newSearchDirectory;

                    if (searchPattern != null)
                    {
                        gatherProxies(searchPattern);
                    }
                    else
                    {
                        gatherProxies("ValviVan.*.dll");
                        if (proxies.Count == 0)
                            gatherProxies("*.dll");
                    }
                }
            }

            // Sorting fixes the order by architecture and then id, which Default and the
            // current-architecture list rely on.
            proxies.Sort();

            return proxies;
        }


        /// <summary>
        /// Already sorted because All is sorted. Sorting again keeps the order rule explicit.
        /// </summary>
        private static List<NativeProxy> GetNativeProxiesForCurrentProcessArchitecture()
        {
            var list = All.Where(p => p.Architecture == CurrentProcessArchitecture).ToList();
            list.Sort();
            return list;
        }

        /// <summary>
        /// Reading either property creates the IpcServer on first use.
        /// </summary>
        private IpcServer _ipcServer => _ipcServer2.Value;
        internal IpcServer IpcServer => _ipcServer;

        private readonly Lazy<IpcServer> _ipcServer2;

        /// <summary>
        /// Nothing is loaded or contacted here. The IPC server, root id list, root path and icons
        /// are all created lazily.
        /// </summary>
        private NativeProxy(string dllPath, Guid id, NativeProxyArchitecture architecture)
        {
            DllPath = Path.GetFullPath(dllPath);
            Id = id;
            Architecture = architecture;

            _ipcServer2 = new Lazy<IpcServer>(() => new IpcServer(this));
            _rootIdl = new Lazy<ShellItemIdList>(GetRootIdl);
            _rootPath = new Lazy<string>(GetRootPath);
            _icons = new Lazy<IReadOnlyList<Bitmap>>(GetIcons);

            // This 60-second default is stored only on this instance and is not read from the IPC
            // server.
            CachedPidlDuration = TimeSpan.FromSeconds(60);
        }

        public string DllPath { get; }

        public Guid Id { get; }

        public NativeProxyArchitecture Architecture { get; }

        public IReadOnlyList<Bitmap> Icons => _icons.Value;

        public Guid FolderId => _ipcServer.FolderId;

        public Guid ProxyId => _ipcServer.ProxyId;

        public SFGAO Attributes => _ipcServer.Attributes;

        public bool WantsFORPARSING => Installer.WantsFORPARSING(FolderId);

        /// <summary>
        /// This and the other runtime-value getters call IpcGetRuntimeValue on every read. Nothing
        /// is cached in this class.
        /// </summary>
        public int EnumerationBatchSize => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_EnumerationBatchSize);

        public int DefaultEnumerationBatchSize => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_DefaultEnumerationBatchSize);

        public int StreamBufferSize => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_StreamBufferSize);

        public int DefaultStreamBufferSize => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_DefaultStreamBufferSize);

        public int StreamToBufferThreshold => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_StreamToBufferThreshold);

        public int DefaultStreamToBufferThreshold => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_DefaultStreamToBufferThreshold);

        public int CachedPidlBaseSize => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_CachedPidlBaseSize);

        public int DefaultCachedPidlBaseSize => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_DefaultCachedPidlBaseSize);

        public int CachedPidlMinCount => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_CachedPidlMinCount);

        public int DefaultCachedPidlMinCount => _ipcServer.IpcGetRuntimeValue<int>(IpcServer.IPC_ID.IPCID_DefaultCachedPidlMinCount);

        /// <summary>
        /// Local setting that callers may change after construction.
        /// </summary>
        public TimeSpan CachedPidlDuration { get; set; }

        public ServerStart ServerStart => new ServerStart(this);


        public IReadOnlyDictionary<string, object> GetDiagnostics()
        {
            return _ipcServer.GetDiagnosticsDictionary();
        }

        public string IpcFormat => _ipcServer.IpcGetRuntimeValue<string>(IpcServer.IPC_ID.IPCID_IpcFormat);
        public string IpcStringBinding => _ipcServer.IpcGetRuntimeValue<string>(IpcServer.IPC_ID.IPCID_IpcStringBinding);

        public int Options => _ipcServer.Options;

        public string IpcErrorText => _ipcServer.IpcErrorText;

        public string BuildConfiguration => _ipcServer.BuildConfiguration;

        public string RefreshButtonText => _ipcServer.RefreshButtonText;

        public string ProgId => _ipcServer.ProgId;

        public string DisplayName => _ipcServer.DisplayName;

        public string Location => _ipcServer.Location;

        /// <summary>
        /// These license getters throw InvalidOperationException unless LicenseDataIsValid is true,
        /// so check it first.
        /// </summary>
        public DateTime LicenseExpirationDate
        {
            get
            {
                if (!LicenseDataIsValid) throw new InvalidOperationException();
                return _ipcServer.LicenseExpirationDate;
            }
        }
        public string LicenseRegisteredCompany
        {
            get
            {
                if (!LicenseDataIsValid) throw new InvalidOperationException();
                return _ipcServer.LicenseRegisteredCompany;
            }
        }

        public bool LicenseHasExpired
        {
            get
            {
                if (!LicenseDataIsValid) throw new InvalidOperationException();
                return _ipcServer.LicenseHasExpired;
            }
        }

        public bool LicenseDataIsValid => _ipcServer.LicenseDataIsValid;

        public Guid LibId => _ipcServer.LibId;

        public Guid TraceId => _ipcServer.TraceId;

        public bool IsImpersonatingClient => _ipcServer.ImpersonateClient;

        /// <summary>
        /// Returns null when the location known folder cannot be resolved.
        /// </summary>
        public string FolderParsingName
        {
            get
            {
                var locationFolderParsingName = LocationFolderParsingName;
                if (locationFolderParsingName == null) return null;
                // Appends "::" plus the folder id in braced, upper-case GUID form to the
                // location's parsing name.
                return IOUtilities.PathCombineNoCheck(locationFolderParsingName, "::" + FolderId.ToString("B").ToUpperInvariant());
            }
        }

        public string LocationFolderParsingName
        {
            get
            {
                var ppfd = KnownFolder.Get(LocationFolderId);
                if (ppfd == null) return null;
                return ppfd.ParsingName;
            }
        }

        public Guid LocationFolderId => _ipcServer.LocationFolderId;

        public Guid InterfaceId => _ipcServer.InterfaceId;

        public Guid ContextMenuId => _ipcServer.GenericHandlerId;

        public Guid GenericHandlerId => _ipcServer.GenericHandlerId;

        public string RootPath => _rootPath.Value;

        public ShellItemIdList RootIdList => _rootIdl.Value;

        public override string ToString()
        {
            return DllPath;
        }

        /// <summary>
        /// Returns early when the IPC server was never created, so stopping never starts a server.
        /// The 30000 value is passed straight to Stop.
        /// </summary>
        public void StopListening()
        {
            if (!_ipcServer2.IsValueCreated)
                return;

            _ipcServer.Stop(IpcServer.SERVER_STOP_FLAGS.SERVER_STOP_STOP_LISTENING, 30000);
        }

        public void Register(RegistrationMode mode)
        {
            Register(new ShellFolderRegistration(mode));
        }

        /// <summary>
        /// Mode None registers nothing. Machine mode calls RegisterServer with false and no "user"
        /// argument, and every other mode uses true and "user".
        /// </summary>
        public void Register(ShellFolderRegistration registration)
        {
            if (registration == null)
                throw new ArgumentNullException(nameof(registration));

            if (registration.Mode == RegistrationMode.None)
                return;

            // Unregister applies the same mode-to-argument mapping.
            if (registration.Mode == RegistrationMode.Machine)
            {
                _ipcServer.RegisterServer(false, null, registration);
            }
            else
            {
                _ipcServer.RegisterServer(true, "user", registration);
            }
        }

        public void Unregister(RegistrationMode mode)
        {
            if (mode == RegistrationMode.None)
                return;

            if (mode == RegistrationMode.Machine)
            {
                _ipcServer.UnregisterServer(false, null);
            }
            else
            {
                _ipcServer.UnregisterServer(true, "user");
            }
        }

        /// <summary>
        /// A null id list is passed through as null pidl bytes.
        /// </summary>
        public void RefreshShellViews(ShellItemIdList idl = null, RefreshViewsOptions options = RefreshViewsOptions.None)
        {
            _ipcServer.RefreshShellViews(idl?.Data, options);
        }

        public void RefreshShellViews(byte[] pidl = null, RefreshViewsOptions options = RefreshViewsOptions.None)
        {
            _ipcServer.RefreshShellViews(pidl, options);
        }

        /// <summary>
        /// Scans every string resource in the DLL and returns the first entry with key 108 that
        /// parses as a non-empty GUID. It returns Guid.Empty when none qualifies, which callers
        /// treat as "not a proxy".
        /// </summary>
        private static Guid ReadId(string dllPath)
        {
            using (var resourceFile = new ResourceFile(dllPath, false))
            {
                foreach (var resource in resourceFile.Resources.OfType<StringResource>())
                {
                    // FirstOrDefault on key/value pairs yields a default pair with a null Value
                    // when key 108 is absent, and the following null check handles that case.
                    var p = resource.Strings.FirstOrDefault(s => s.Key == 108);
                    if (p.Value != null && Guid.TryParse(p.Value, out var id) && id != Guid.Empty)
                        return id;
                }
            }

            return Guid.Empty;
        }

        private ShellItemIdList GetRootIdl()
        {
            var rootPath = RootPath;
            if (rootPath == null)
                return null;

            return ShellUtilities.GetIdList(rootPath);
        }

        /// <summary>
        /// Depends on LocationFolderId and FolderId, so the first read of RootPath or RootIdList
        /// creates the IPC server.
        /// </summary>
        private string GetRootPath()
        {
            var ppfd = KnownFolder.Get(LocationFolderId);
            if (ppfd == null) return null;
            // Unlike FolderParsingName, this path uses a single backslash join and leaves the
            // GUID's case as ToString("B") gives it.
            return ppfd.ParsingName + "\\::" + FolderId.ToString("B");
        }

        private IReadOnlyList<Bitmap> GetIcons()
        {
            return IconUtilities.LoadIcons(DllPath);
        }

        /// <summary>
        /// A null argument, or an object that is not a NativeProxy, becomes null here and throws
        /// ArgumentNullException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            return CompareTo(obj as NativeProxy);
        }

        /// <summary>
        /// Orders first by the architecture enum value, then by ordinal-culture string comparison
        /// of the ids. Two proxies with the same architecture and id compare equal even if their
        /// paths differ.
        /// </summary>
        public int CompareTo(NativeProxy other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            if (Architecture != other.Architecture)
                return Architecture.CompareTo(other.Architecture);

            return Id.ToString().CompareTo(other.Id.ToString());
        }
    }
}
