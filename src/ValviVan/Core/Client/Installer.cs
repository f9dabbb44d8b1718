/*
 * Locates the architecture-specific native proxy DLLs, copies their debug symbols and answers
 * install-time questions such as shell-folder registry flags and runtime type. Architecture values
 * pass through ToNativeProxyArchitecture before any NativeProxy lookup, so the same mapping covers
 * both name and path queries. Log calls go to the optional Logger and are dropped when it is
 * unset.
 */
using Microsoft.Win32;
using ValviVan.Core.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using IO = System.IO;
using System.Diagnostics;

namespace ValviVan.Core.Client
{
    public class Installer
    {
        public ILogger Logger { get; set; }

        public ShellFolderConfiguration Configuration { get; set; }

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        public void LogInfo(object value, [CallerMemberName] string methodName = null)
        {
            // The caller's name, already captured by CallerMemberName, is passed on explicitly so
            // Log records the original caller instead of LogInfo.
            Log(TraceLevel.Info, value, methodName);
        }

        public virtual void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null)
        {
            // With no Logger assigned, messages are silently discarded.
            Logger?.Log(level, value, methodName);
        }

        internal static void CopyPdb(string source, string destination, bool forceOverwrite)
        {
            // Both paths are rewritten to their .pdb siblings, so callers pass the DLL paths
            // themselves.
            source = System.IO.Path.ChangeExtension(source, ".pdb");
            if (IOUtilities.FileExists(source))
            {
                destination = IO.Path.ChangeExtension(destination, ".pdb");
                // Unless forced, the copy is skipped when IsSameFile reports a match by timestamp
                // and size.
                if (forceOverwrite || !IsSameFile(source, destination))
                {
                    IOUtilities.FileOverwrite(source, destination, true, true);
                }
            }
        }

        internal static bool IsSameFile(string source, string target)
        {
            if (!IOUtilities.FileExists(target))
            {
                return false;
            }

            // Files are treated as identical from last-write time and length alone; their contents
            // are never compared.
            if (System.IO.File.GetLastWriteTime(source) != System.IO.File.GetLastWriteTime(target))
            {
                return false;
            }

            if (new System.IO.FileInfo(source).Length != new System.IO.FileInfo(target).Length)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Indicates whether the specified class identifier contains the WantsFORPARSING registry key.
        /// </summary>
        public static bool WantsFORPARSING(Guid folderClassId)
        {
            // The "B" format yields the braced GUID form, giving the key CLSID\{guid}\ShellFolder
            // under HKEY_CLASSES_ROOT.
            using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(IO.Path.Combine("CLSID", folderClassId.ToString("B"), "ShellFolder")))
            {
                if (key == null)
                {
                    return false;
                }

                // Only the value's presence matters; its data and type are ignored.
                return key.GetValue("WantsFORPARSING") != null;
            }
        }

        public static string GetBitnessString(ProcessorArchitecture architecture)
        {
            if (architecture == ProcessorArchitecture.None)
            {
                // None means the current process: a 4-byte pointer selects X86, any other size
                // Amd64.
                architecture = (IntPtr.Size == 4 ? ProcessorArchitecture.X86 : ProcessorArchitecture.Amd64);
            }

            switch (architecture)
            {
                case ProcessorArchitecture.X86:
                    return "x86";
                case ProcessorArchitecture.Amd64:
                    return "x64";
                case ProcessorArchitecture.Arm:
                    return "ARM64";
                default:
                    // Any architecture other than X86, Amd64, Arm or None is rejected here.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the file name of the native COM assemblies.
        /// </summary>
        /// <param name="directoryPath">The directory to search the native assemblies.</param>
        /// <param name="throwIfNotFound"><c>true</c> to throw an exception if no native compiled assembly exists; otherwise, <c>false</c>.</param>
        public static string GetNativeAssemblyName(ProcessorArchitecture architecture, string directoryPath = null, bool throwIfNotFound = true)
        {
            return GetNativeAssemblyName(architecture, directoryPath, throwIfNotFound, out Guid _);
        }

        /// <summary>
        /// Gets the file name of the native COM assemblies.
        /// </summary>
        /// <param name="directoryPath">The directory to search the native assemblies.</param>
        /// <param name="throwIfNotFound"><c>true</c> to throw an exception if no native compiled assembly exists; otherwise, <c>false</c>.</param>
        /// <param name="id">Returns the ID of the native library.</param>
        public static string GetNativeAssemblyName(ProcessorArchitecture architecture, string directoryPath, bool throwIfNotFound, out Guid id)
        {
            id = Guid.Empty;
            var name = NativeProxy.GetNativeAssemblyName(ToNativeProxyArchitecture(architecture), directoryPath, throwIfNotFound, false);
            if (name != null)
            {
                // The second dot-separated segment is read as the library ID; for
                // "Proxy.{guid}.dll" it is the braced GUID, while a name such as "Proxy.dll"
                // yields a segment that fails to parse, so id ends as Guid.Empty.
                var parts = name.Split('.');
                if (parts.Length > 1)
                {
                    Guid.TryParse(parts[1], out id);
                }
            }
            return name;
        }

        public static bool IsNetCore
        {
            get
            {
                return _isNetCore.Value;
            }
        }

        private static readonly Lazy<bool> _isNetCore = new Lazy<bool>(() =>
        {
            // The flag is true whenever the en-US region reports a name other than "US"; the
            // thread-safe Lazy computes this once per process.
            return !new System.Globalization.RegionInfo("en-US").Name.EqualsIgnoreCase("US");
        }, true);

        /// <param name="configuration">Debug or Release</param>
        public string GetNativeAssemblyPath(string configuration)
        {
            // Chooses the architecture from the running process's pointer size: 8 bytes maps to
            // Amd64, otherwise X86.
            return GetNativeAssemblyPath(IntPtr.Size == 8 ? ProcessorArchitecture.Amd64 : ProcessorArchitecture.X86, configuration);
        }

        /// <param name="configuration">Debug or Release</param>
        public virtual string GetNativeAssemblyPath(ProcessorArchitecture architecture, string configuration)
        {
            var arch = ToNativeProxyArchitecture(architecture);
            // The first NativeProxy entry whose architecture matches and whose build configuration
            // equals the given name, ignoring case, wins; null is returned when none matches.
            var proxy = NativeProxy.All.FirstOrDefault(
                p => p.Architecture == arch &&
                p.BuildConfiguration.EqualsIgnoreCase(configuration));
            return proxy?.DllPath;
        }

        private static NativeProxyArchitecture ToNativeProxyArchitecture(ProcessorArchitecture architecture)
        {
            switch (architecture)
            {
                case ProcessorArchitecture.Amd64:
                    return NativeProxyArchitecture.x64;
                case ProcessorArchitecture.X86:
                    return NativeProxyArchitecture.x86;
                case ProcessorArchitecture.Arm:
                    return NativeProxyArchitecture.arm64;
                default:
                    // Unmapped architectures become Invalid instead of throwing, leaving the
                    // NativeProxy call to handle them.
                    return NativeProxyArchitecture.Invalid;
            }
        }
    }
}
