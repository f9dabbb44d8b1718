using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ValviVan.Core.WindowsShell;
using Microsoft.Win32;
using System.Drawing;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// COM registry access utility class.
    /// </summary>
    public class ComServer
    {
        /// <summary>
        /// Initializes an instance from a CLSID GUID and checks in which registry views it is registered.
        /// </summary>
        public ComServer(Guid clsid)
        {
            ClassId = clsid;
            // On a 64-bit OS both views are probed, because a CLSID may exist in either view or in
            // both. The flags then drive which view OpenClassIdKey reads from.
            if (Environment.Is64BitOperatingSystem)
            {
                using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
                using (RegistryKey basic = local.OpenSubKey(Path.Combine("CLSID", ClassId.ToString("B"))))
                {
                    this.InRegistry64 = basic != null;
                }
                using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                using (RegistryKey basic = local.OpenSubKey(Path.Combine("CLSID", ClassId.ToString("B"))))
                {
                    this.InRegistry32 = basic != null;
                }
            }
            else
            {
                // On a 32-bit OS there is a single view, so InRegistry64 stays false.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(Path.Combine("CLSID", ClassId.ToString("B"))))
                {
                    this.InRegistry32 = key != null;
                }
            }
        }

        /// <summary>
        /// Initializes an instance from a CLSID GUID.
        /// </summary>
        public static ComServer FromClsid(Guid clsid)
        {
            ComServer ci = new ComServer(clsid);
            // Returns null for unregistered CLSIDs, so callers and GetAll can skip them.
            if (!ci.InRegistry)
                return null;

            // Shell folder CLSIDs get the FolderSettings subtype. Every lookup through FromClsid
            // therefore shares this classification.
            if (ci.IsShellFolder)
                return new FolderSettings(clsid);
            else
                return ci;
        }

        /// <summary>
        /// From a ProgID.ShellEx string, return the registered implementation from registry.
        /// </summary>
        public static ComServer FromProgidShellEx(string progid, Guid extensionGuid)
        {
            if (progid == null)
                throw new ArgumentNullException("progid");

            // The first view holding a parsable Guid wins, so a 64-bit registration takes
            // precedence over a 32-bit one. A view without a valid Guid falls through to the next.
            foreach (RegistryKey key in EnumerateClassesRootKeys(Path.Combine(progid, "ShellEx", extensionGuid.ToString("B"))))
            {
                if (key != null)
                {
                    using (key)
                    {
                        Guid? clsid = GetValueAsGuid(key, null);
                        if (!clsid.HasValue)
                            continue;

                        // Returning from inside the using disposes only this key. The enumerator's
                        // own using blocks close the base key when the foreach is left early.
                        return FromClsid(clsid.Value);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Per-user COM registration is not supported when UAC is disabled.
        /// </summary>
        public static bool CheckComRegistrationIsAvailable(RegistrationMode mode, bool throwOnError = true)
        {
            // Only per-user registration is blocked when UAC is disabled. Machine registration is
            // always allowed here.
            if (mode == RegistrationMode.User && DiagnosticsInformation.IsUACEnabled() == false)
            {
                if (throwOnError)
                    throw new ValviVanException("SHB0050: UAC is disabled on this sytem, so COM per-user registration is not supported.");

                return false;
            }
            return true;
        }

        /// <summary>
        /// Initializes an instance from a ProgID.
        /// </summary>
        public static ComServer FromProgid(string progid)
        {
            if (progid == null)
                throw new ArgumentNullException("progid");

            foreach (RegistryKey key in EnumerateClassesRootKeys(Path.Combine(progid, "CLSID")))
            {
                if (key != null)
                {
                    using (key)
                    {
                        Guid? clsid = GetValueAsGuid(key, null);
                        if (!clsid.HasValue)
                            continue;

                        return FromClsid(clsid.Value);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Enumerates the keys at the specified path under HKEY_CLASSES_ROOT.
        /// On a 64-bit system, the 64-bit view is returned first, then the 32-bit view.
        /// </summary>
        public static IEnumerable<RegistryKey> EnumerateClassesRootKeys(string path)
        {
            // The check runs only when enumeration starts, because this is an iterator method.
            // Passing null does not throw at call time.
            if (path == null)
                throw new ArgumentNullException("path");

            if (Environment.Is64BitOperatingSystem)
            {
                using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
                using (RegistryKey key = local.OpenSubKey(path))
                {
                    // Each yielded key is disposed by the enumerator's using when iteration
                    // advances past it or stops. Callers must therefore not keep a key after
                    // moving to the next one.
                    if (key != null)
                        yield return key;
                }
                using (RegistryKey local = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                using (RegistryKey key = local.OpenSubKey(path))
                {
                    if (key != null)
                        yield return key;
                }
            }
            else
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(path))
                {
                    if (key != null)
                        yield return key;
                }
            }
        }

        /// <summary>
        /// The list is built at most once, on first access, with thread-safe initialization.
        /// Registrations added or removed later are not reflected until the process restarts.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<ComServer>> _all = new Lazy<IReadOnlyList<ComServer>>(GetAll, true);

        /// <summary>
        /// Returns all registered servers found in the machine.
        /// </summary>
        public static IReadOnlyList<ComServer> All
        {
            get { return _all.Value; }
        }

        private static IReadOnlyList<ComServer> GetAll()
        {
            var map = new Dictionary<Guid, ComServer>();
            foreach (RegistryKey key in EnumerateClassesRootKeys("CLSID"))
            {
                if (key != null)
                {
                    using (key)
                    {
                        foreach (string subKeyName in key.GetSubKeyNames())
                        {
                            Guid guid;
                            // A CLSID registered in both views is seen twice, once from the 64-bit
                            // view and once from the 32-bit view. Only the first instance is kept,
                            // so each Guid appears once. Subkey names that are not Guids are
                            // skipped.
                            if (Guid.TryParse(subKeyName, out guid) && !map.ContainsKey(guid))
                            {
                                var info = FromClsid(guid);
                                if (info != null)
                                    map.Add(guid, info);
                            }
                        }
                    }
                }
            }
            // The sort calls DisplayName, which opens the registry once per server. A null
            // DisplayName sorts before the non-null ones.
            return map.Values.OrderBy(k => k.DisplayName).ToList().AsReadOnly();
        }

        private const string _clsidRegistryKey = @"Software\Classes\CLSID";

        /// <summary>
        /// Opens the registry key of the COM server.
        /// The specified path is relative to the CLSID registry key.
        /// </summary>
        public virtual RegistryKey OpenClassIdKey(string path = null, bool writable = false)
        {
            bool writeAttr = writable;

            string keyName = string.IsNullOrWhiteSpace(path) ? Path.Combine("CLSID", ClassId.ToString("B")) : Path.Combine("CLSID", ClassId.ToString("B"), path);
            // The CLSID was found only in the view other than this process's own, so the base key
            // is opened explicitly in that view. A CLSID registered in both views takes the
            // default branch, which reads the process's own view.
            if (InRegistry64 && !InRegistry32 && IntPtr.Size == 4)
            {
                // Opening from 32-bit process to the 64-bit registry view.
                using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
                    return classesRoot.OpenSubKey(keyName, writeAttr);
            }
            else if (InRegistry32 && !InRegistry64 && IntPtr.Size == 8)
            {
                // Opening from 64-bit process to the 32-bit registry view.
                using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                    return classesRoot.OpenSubKey(keyName, writeAttr);
            }
            else
            {
                // The default branch is used when the CLSID is registered in the process's own
                // view, or in neither view. In the second case OpenSubKey returns null, which
                // every caller handles.
                return Registry.ClassesRoot.OpenSubKey(keyName, writeAttr); // In a 32-bit process, accessing this will natively project to the 32-bit registry view.
            }
        }

        /// <summary>
        /// Finds the specified value under HKEY_CLASSES_ROOT.
        /// </summary>
        public static T GetClassesRootValue<T>(string path, string valueName = null, T defaultValue = default(T))
        {
            if (path == null)
                throw new ArgumentNullException("path");

            foreach (RegistryKey key in EnumerateClassesRootKeys(path))
            {
                if (key != null)
                {
                    using (key)
                    {
                        object value = key.GetValue(valueName);
                        // Only the first view that has the key is consulted, even when its value
                        // is missing or fails to convert. In that case the default is returned
                        // without trying the 32-bit view.
                        if (typeof(T) == typeof(bool) && value is string) // A string value for a boolean is considered as true.
                            return (T)(object)(true);

                        T converted;
                        // The value can be null when it is missing. TryChangeType is then expected
                        // to fail, and the default is returned.
                        if (value.TryChangeType<T>(out converted))
                            return converted;
                        return defaultValue;
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Safe reading.
        /// </summary>
        public static T GetValue<T>(RegistryKey key, string valueName = null, T defaultValue = default)
        {
            if (key == null)
                return defaultValue;

            object value = key.GetValue(valueName);
            // Any string, even an empty one or "0", yields true. A DWORD value goes through
            // ChangeType like any other type.
            if (typeof(T) == typeof(bool) && value is string) // A string value for a boolean is considered as true.
                return (T)(object)(true);

            return value.ChangeType<T>(defaultValue);
        }

        /// <summary>
        /// Safe reading as Guid.
        /// </summary>
        protected Guid? GetValueAsGuid(string valueName = null)
        {
            using (RegistryKey key = OpenClassIdKey(null, false))
            {
                return GetValueAsGuid(key, valueName);
            }
        }

        /// <summary>
        /// Safe reading the default value of a subkey as Guid.
        /// </summary>
        protected Guid? GetKeyDefaultValueAsGuid(string keyName)
        {
            if (keyName == null)
                throw new ArgumentNullException("keyName");

            using (RegistryKey key = OpenClassIdKey(keyName, false))
            {
                return GetValueAsGuid(key, null);
            }
        }

        /// <summary>
        /// Safe reading as Guid, which is really common in registry.
        /// </summary>
        public static Guid? GetClassesRootValueAsGuid(string path, string valueName = null)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            foreach (RegistryKey key in EnumerateClassesRootKeys(path))
            {
                if (key != null)
                {
                    using (key)
                    {
                        // Only the first view containing the path is consulted. A missing or
                        // unparsable value there returns null without checking the other view.
                        return GetValueAsGuid(key, valueName);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Safe reading as Guid, which is really common in registry.
        /// </summary>
        public static Guid? GetValueAsGuid(RegistryKey key, string valueName = null)
        {
            if (key == null)
                return null;

            // Only REG_SZ-style values can yield a Guid. REG_BINARY or DWORD values give null
            // rather than throwing.
            string str = key.GetValue(valueName) as string;
            if (str == null)
                return null;

            Guid guid;
            if (!Guid.TryParse(str, out guid))
                return null;

            return guid;
        }

        /// <summary>
        /// A subkey containing multiple subkeys, each named with a Guid, and the default value of each subkey pointing to a Guid.
        /// </summary>
        protected IReadOnlyList<Tuple<Guid, Guid>> GetSubKeyGuidPairs(string keyName)
        {
            if (keyName == null)
                throw new ArgumentNullException("keyName");

            var values = new List<Tuple<Guid, Guid>>();
            using (RegistryKey key = OpenClassIdKey(keyName, false))
            {
                if (key != null)
                {
                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        Guid subKeyGuid;
                        // Subkeys whose names are not Guids, or whose default value is not a Guid
                        // string, are silently dropped.
                        if (Guid.TryParse(subKeyName, out subKeyGuid))
                        {
                            using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                            {
                                Guid? value = GetValueAsGuid(subKey, null);
                                if (value != null)
                                    values.Add(Tuple.Create(subKeyGuid, value.Value));
                            }
                        }
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Registers a in-proc .NET COM server.
        /// </summary>
        public static void RegisterNetFrameworkInprocessComObject(RegistrationMode mode, Type type, string assemblyPath = null)
        {
            if (mode == RegistrationMode.None)
                throw new ArgumentException(null, "mode");
            if (type == null)
                throw new ArgumentNullException("type");
            if (type.Assembly == null)
                throw new ArgumentException(null, "type");

            // With the default throwOnError, this throws for per-user registration when UAC is
            // off. The return value is therefore not checked.
            CheckComRegistrationIsAvailable(mode);

            if (assemblyPath == null)
                assemblyPath = new Uri(type.Assembly.Location).LocalPath;

            {
                RegistryKey root = mode == RegistrationMode.User ? Registry.CurrentUser : Registry.LocalMachine;
                // Any out-of-process registration for the same CLSID is removed first, so the
                // class never carries both server kinds. The false argument means a missing key
                // does not throw.
                root.DeleteSubKeyTree(Path.Combine(_clsidRegistryKey, type.GUID.ToString("B").ToUpperInvariant(), "LocalServer32"), false);
                // The CLSID path segment is written in upper case, while the unregister path uses
                // ToString("B") as is. This mismatch works because registry key names are
                // case-insensitive.
                using (RegistryKey key = root.EnsureSubKey(Path.Combine(_clsidRegistryKey, type.GUID.ToString("B").ToUpperInvariant(), "InprocServer32")))
                {
                    // The in-process server is the runtime shim DLL. It loads the managed type
                    // named by Assembly and Class, using the RuntimeVersion value.
                    key.SetValue(null, @"mscoree.dll");
                    key.SetValue("Assembly", type.Assembly.FullName);
                    key.SetValue("Class", type.FullName);
                    key.SetValue("ThreadingModel", "Both");
                    key.SetValue("RuntimeVersion", "v4.0.30319");
                    if (assemblyPath != null)
                        key.SetValue("CodeBase", new Uri(@"file:///" + assemblyPath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                }
                using (RegistryKey key = root.EnsureSubKey(Path.Combine(_clsidRegistryKey, type.GUID.ToString("B").ToUpperInvariant())))
                {
                    // The key is created empty; only its presence registers the category. The
                    // empty using just disposes the returned handle.
                    using (key.EnsureSubKey(@"Implemented Categories\{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}"))
                    {
                    }
                    // The ProgId subkey is written only when the type carries a non-empty
                    // ProgIdAttribute. A stale ProgId from an earlier registration is not removed.
                    var progIdAttribute = type.GetCustomAttribute<System.Runtime.InteropServices.ProgIdAttribute>();
                    if (progIdAttribute != null && !string.IsNullOrEmpty(progIdAttribute.Value))
                        using (RegistryKey subkey = key.EnsureSubKey("ProgId"))
                            subkey.SetValue(null, progIdAttribute.Value);
                }
            }
        }

        /// <summary>
        /// Removes registration of the COM class.
        /// </summary>
        public static void UnregisterComObject(RegistrationMode mode, Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            UnregisterComObject(mode, type.GUID);
        }

        /// <summary>
        /// Removes registration of the COM class.
        /// </summary>
        public static void UnregisterComObject(RegistrationMode mode, Guid guid)
        {
            if (mode == RegistrationMode.None)
                throw new ArgumentException(null, "mode");

            {
                RegistryKey root = mode == RegistrationMode.User ? Registry.CurrentUser : Registry.LocalMachine;
                // If the Classes\CLSID key is missing for the chosen hive, there is nothing to
                // remove and the call returns quietly.
                using (RegistryKey key = root.OpenSubKey(_clsidRegistryKey, true))
                {
                    if (key == null)
                        return;
                    // The whole CLSID tree is deleted, including ProgId and category subkeys. A
                    // missing CLSID key does not throw.
                    key.DeleteSubKeyTree(guid.ToString("B"), false);
                }
            }
        }

        public Guid ClassId { get; }

        /// <summary>
        /// True if the CLSID key is registered in the 32-bit or the 64-bit registry view.
        /// </summary>
        public bool InRegistry
        {
            get { return this.InRegistry64 || this.InRegistry32; }
        }

        /// <summary>
        /// Whether this CLSID is registered for the 32-bit registry view.
        /// </summary>
        public bool InRegistry32 { get; }

        /// <summary>
        /// Whether this CLSID is registered for the 64-bit registry view.
        /// </summary>

        public bool InRegistry64 { get; }

        /// <summary>
        /// Default value in HKCR\CLSID\GUID
        /// </summary>
        public string DisplayName
        {
            get
            {
                using (RegistryKey clsidKey = OpenClassIdKey())
                {
                    return clsidKey?.GetValue(null) as string;
                }
            }
        }

        /// <summary>
        /// Returns a string path that can be used in regedit search field (or other registry tree views).
        /// </summary>
        public string RegeditPath
        {
            get { return Path.Combine(@"Computer\HKEY_CLASSES_ROOT\CLSID", ClassId.ToString("B")); }
        }

        /// <summary>
        /// DisplayName may contain a string resource path, we'll load that.
        /// </summary>
        public string DisplayNameString
        {
            get
            {
                return ShellUtilities.LoadIndirectString(this.DisplayName, 1024);
            }
        }

        /// <summary>
        /// COM Info Tip.
        /// Not localized.
        /// </summary>
        public string InfoTip
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    return key?.GetValue("InfoTip") as string;
                }
            }
        }

        /// <summary>
        /// Can be a IndirectString path.
        /// </summary>
        public string InfoTipString
        {
            get
            {
                return ShellUtilities.LoadIndirectString(this.InfoTip, 1024);
            }
        }

        /// <summary>
        /// Often a string path.
        /// https://learn.microsoft.com/en-us/windows/win32/com/localizedstring.
        /// </summary>
        public string LocalizedString
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    return key?.GetValue("LocalizedString") as string;
                }
            }
        }

        /// <summary>
        /// Processed LocalizedString if it was a IndirectString path.
        /// </summary>
        public string LocalizedStringString
        {
            get
            {
                return ShellUtilities.LoadIndirectString(this.LocalizedString, 1024);
            }
        }

        /// <summary>
        /// Whether the CLSID key has a ShellFolder subkey.
        /// </summary>
        public bool IsShellFolder
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("ShellFolder"))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// Whether the CLSID key has a Programmable subkey.
        /// </summary>
        public bool Programmable
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("Programmable"))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// Whether the CLSID key has an Insertable subkey.
        /// </summary>
        public bool Insertable
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("Insertable"))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// An index given to this CLSID namespace to sort by.
        /// First level of sorting in shell namespace list order.
        /// </summary>
        public int SortOrderIndex
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    if (key == null)
                        return 0;

                    object index = key.GetValue("SortOrderIndex");
                    // Only a DWORD value counts. A string value, such as "5", gives 0.
                    if (index is int)
                        return (int)index;

                    return 0;
                }
            }
        }

        /// <summary>
        /// DescriptionID value of the CLSID key.
        /// </summary>
        public SHDID DescriptionID
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    if (key == null)
                        return SHDID.SHDID_UNKNOWN;

                    object id = key.GetValue("DescriptionID");
                    if (id is int)
                        return unchecked((SHDID)(int)id);

                    return SHDID.SHDID_UNKNOWN;
                }
            }
        }

        /// <summary>
        /// An AppID can be formerly associated with this CLSID to associate COM security permissions.
        /// https://learn.microsoft.com/en-us/windows/win32/com/appid-key.
        /// </summary>
        public Guid? AppId
        {
            get { return GetValueAsGuid("AppId"); }
        }

        /// <summary>
        /// Default value of the TreatAs subkey.
        /// </summary>
        public Guid? TreatAs
        {
            get { return GetKeyDefaultValueAsGuid("TreatAs"); }
        }

        /// <summary>
        /// Default value of the AutoConvertTo subkey.
        /// </summary>
        public Guid? AutoConvertTo
        {
            get { return GetKeyDefaultValueAsGuid("AutoConvertTo"); }
        }

        /// <summary>
        /// Default value of the TypeLib subkey.
        /// </summary>
        public Guid? TypeLib
        {
            get { return GetKeyDefaultValueAsGuid("TypeLib"); }
        }

        /// <summary>
        /// Default value of the PersistentHandler subkey.
        /// </summary>
        public Guid? PersistentHandler
        {
            get { return GetKeyDefaultValueAsGuid("PersistentHandler"); }
        }

        /// <summary>
        /// Default value of the shellex\DropHandler subkey.
        /// </summary>
        public Guid? DropHandler
        {
            get { return GetKeyDefaultValueAsGuid(Path.Combine("shellex", "DropHandler")); }
        }

        /// <summary>
        /// Default value of the shellex\PropertyHandler subkey.
        /// </summary>
        public Guid? PropertyHandler
        {
            get { return GetKeyDefaultValueAsGuid(Path.Combine("shellex", "PropertyHandler")); }
        }

        /// <summary>
        /// Default value of the shellex\IconHandler subkey.
        /// </summary>
        public Guid? IconHandler
        {
            get { return GetKeyDefaultValueAsGuid(Path.Combine("shellex", "IconHandler")); }
        }

        /// <summary>
        /// Handler registered under shellex for IShellLinkW.
        /// </summary>
        public Guid? ShellLink
        {
            get { return GetKeyDefaultValueAsGuid(Path.Combine("shellex", typeof(ShellN.IShellLinkW).GUID.ToString("B"))); }
        }

        /// <summary>
        /// Handler registered under shellex for IThumbnailProvider.
        /// </summary>
        public Guid? ThumbnailProvider
        {
            get { return GetKeyDefaultValueAsGuid(Path.Combine("shellex", typeof(ShellN.IThumbnailProvider).GUID.ToString("B"))); }
        }

        /// <summary>
        /// Handler registered under shellex for IPreviewHandler.
        /// </summary>
        public Guid? PreviewHandler
        {
            get { return GetKeyDefaultValueAsGuid(Path.Combine("shellex", typeof(ShellN.IPreviewHandler).GUID.ToString("B"))); }
        }

        /// <summary>
        /// Handler registered under shellex for IQueryInfo.
        /// </summary>
        public Guid? QueryInfo
        {
            get { return GetKeyDefaultValueAsGuid(Path.Combine("shellex", typeof(ShellN.IQueryInfo).GUID.ToString("B"))); }
        }

        /// <summary>
        /// Pairs of Guid subkey names and Guid default values found under the PersistentAddinsRegistered subkey.
        /// </summary>
        public IReadOnlyList<Tuple<Guid, Guid>> PersistentAddinsRegistered
        {
            get { return GetSubKeyGuidPairs("PersistentAddinsRegistered"); }
        }

        /// <summary>
        /// Default value of the ProgId subkey.
        /// https://docs.microsoft.com/en-us/windows/win32/com/progids.
        /// </summary>
        public string ProgId
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("ProgId"))
                {
                    return Conversions.Nullify(key?.GetValue(null) as string);
                }
            }
        }

        /// <summary>
        /// https://learn.microsoft.com/en-us/windows/win32/com/version-key.
        /// </summary>
        public string Version
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("Version"))
                {
                    return Conversions.Nullify(key?.GetValue(null) as string);
                }
            }
        }

        /// <summary>
        /// https://learn.microsoft.com/en-us/windows/win32/com/versionindependentprogid.
        /// </summary>
        public string VersionIndependentProgID
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("VersionIndependentProgID"))
                {
                    return Conversions.Nullify(key?.GetValue(null) as string);
                }
            }
        }

        /// <summary>
        /// The COM server path, in this order : InProcServer32, LocalServer32, DotNetClass.
        /// </summary>
        public string ServerPath
        {
            get
            {
                string t;

                // The order of precedence is InProcServer32, then LocalServer32 or LocalServer,
                // then a .NET Class value. Empty strings are treated as absent.
                t = Conversions.Nullify(InProcServerPath);
                if (t != null)
                    return t;

                t = Conversions.Nullify(LocalServerPath);
                if (t != null)
                    return t;

                if (DotNetClass != null)
                    return "mscoree.dll";

                return null;
            }
        }

        /// <summary>
        /// InProcServer32 key subkey.
        /// It should be set to the name of the dynamic-link library (DLL) that contains the code that implements the object.
        /// </summary>
        public string InProcServerPath
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("InProcServer32"))
                {
                    return key?.GetValue(null) as string;
                }
            }
        }

        /// <summary>
        /// InprocHandler32 key subkey.
        /// https://learn.microsoft.com/en-us/windows/win32/com/clsid-key-hklm
        /// </summary>
        public string InProcHandlerPath
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("InprocHandler32"))
                {
                    return key?.GetValue(null) as string;
                }
            }
        }

        /// <summary>
        /// LocalServer32 or LocalServer key subkey.
        /// It should be set to the full path of the executable (EXE) file that contains the code that implements the object.
        /// https://learn.microsoft.com/en-us/windows/win32/com/clsid-key-hklm
        /// </summary>
        public string LocalServerPath
        {
            get
            {
                // LocalServer32 is preferred. If that key exists but has no string default, null
                // is returned and LocalServer is not consulted.
                using (RegistryKey key1 = OpenClassIdKey("LocalServer32"))
                {
                    if (key1 != null)
                        return key1?.GetValue(null) as string;
                }
                using (RegistryKey key2 = OpenClassIdKey("LocalServer"))
                {
                    if (key2 != null)
                        return key2?.GetValue(null) as string;
                }
                return null;
            }
        }

        /// <summary>
        /// ThreadingModel value of InProcServer32.
        /// </summary>
        public string ThreadingModel
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("InProcServer32"))
                {
                    return key?.GetValue("ThreadingModel") as string;
                }
            }
        }

        /// <summary>
        /// Assembly value in the InProcServer32 key.
        /// </summary>
        public string DotNetAssembly
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("InProcServer32"))
                {
                    return key?.GetValue("Assembly") as string;
                }
            }
        }

        /// <summary>
        /// Class value in the InProcServer32 key.
        /// </summary>
        public string DotNetClass
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("InProcServer32"))
                {
                    return key?.GetValue("Class") as string;
                }
            }
        }

        /// <summary>
        /// RuntimeVersion value in the InProcServer32 key (e.g. v4.0.30319).
        /// </summary>
        public string RuntimeVersion
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("InProcServer32"))
                {
                    return key?.GetValue("RuntimeVersion") as string;
                }
            }
        }

        /// <summary>
        /// DefaultIcon value. Path,index format.
        /// </summary>
        public string DefaultIcon
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("DefaultIcon"))
                {
                    return key?.GetValue(null) as string;
                }
            }
        }

        /// <summary>
        /// Default value of the ToolBoxBitmap32 subkey.
        /// </summary>
        public string ToolBoxBitmap32
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("ToolBoxBitmap32"))
                {
                    return key?.GetValue(null) as string;
                }
            }
        }

        /// <summary>
        /// EditFlags value of the CLSID key.
        /// </summary>
        public FILETYPEATTRIBUTEFLAGS EditFlags
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    return GetValue(key, "EditFlags", FILETYPEATTRIBUTEFLAGS.FTA_None);
                }
            }
        }

        /// <summary>
        /// NeverShowExt value of the CLSID key.
        /// </summary>
        public bool NeverShowExt
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    return GetValue(key, "NeverShowExt", false);
                }
            }
        }

        /// <summary>
        /// AlwaysShowExt value of the CLSID key.
        /// </summary>
        public bool AlwaysShowExt
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    return GetValue(key, "AlwaysShowExt", false);
                }
            }
        }

        /// <summary>
        /// FriendlyTypeName value of the CLSID key.
        /// </summary>
        public string FriendlyTypeName
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    return GetValue<string>(key, "FriendlyTypeName");
                }
            }
        }

        /// <summary>
        /// FriendlyTypeName loaded from indirectstring.
        /// </summary>
        public string FriendlyTypeNameString
        {
            get
            {
                return ShellUtilities.LoadIndirectString(this.FriendlyTypeName, 1024);
            }
        }

        /// <summary>
        /// NoOpen value of the CLSID key.
        /// </summary>
        public string NoOpen
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    return GetValue<string>(key, "NoOpen");
                }
            }
        }

        /// <summary>
        /// Disable shell process isolation?
        /// </summary>
        public bool DisableProcessIsolation
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey())
                {
                    // A missing value or a non-integer value counts as 0, meaning isolation is not
                    // disabled.
                    return GetValue<int>(key, "DisableProcessIsolation", 0) != 0;
                }
            }
        }

        /// <summary>
        /// NoOpen value, loaded from indirectstring if needed.
        /// </summary>
        public string NoOpenString
        {
            get
            {
                return ShellUtilities.LoadIndirectString(this.NoOpen, 1024);
            }
        }

        /// <summary>
        /// The CLSID reference in key Instance > CLSID.
        /// </summary>
        public Guid? InstanceClsid
        {
            get
            {
                using (RegistryKey key = OpenClassIdKey("Instance"))
                {
                    if (key == null)
                        return null;
                    string clsid = key.GetValue("CLSID") as string;
                    if (clsid == null)
                        return null;
                    Guid guid;
                    if (!Guid.TryParse(clsid, out guid))
                        return null;
                    return guid;
                }
            }
        }

        /// <summary>
        /// All the key-value pairs contained in Instance > InitPropertyBag.
        /// </summary>
        public IReadOnlyDictionary<string, object> InstanceInitPropertyBagValues
        {
            get
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                using (RegistryKey key = OpenClassIdKey(@"Instance\InitPropertyBag"))
                {
                    if (key != null)
                    {
                        foreach (string valueName in key.GetValueNames())
                            values[valueName] = key.GetValue(valueName);
                    }
                }
                return values;
            }
        }

        /// <summary>
        /// All of the named values stored in HKCR\CLSID\{COM GUID}.
        /// </summary>
        public IReadOnlyDictionary<string, object> Values
        {
            get
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                using (RegistryKey key = OpenClassIdKey())
                {
                    if (key != null)
                    {
                        foreach (string valueName in key.GetValueNames())
                        {
                            // The unnamed default value is excluded; it is exposed through
                            // DisplayName.
                            if (string.IsNullOrEmpty(valueName))
                                continue;
                            values[valueName] = key.GetValue(valueName);
                        }
                    }
                }
                return values;
            }
        }

        public virtual string ResolvedDisplayName // https://learn.microsoft.com/en-us/windows/win32/com/localizedstring.
        {
            get
            {
                // Loading an indirect string may throw for a bad resource reference. A failure
                // here falls back to the next name source instead of propagating.
                try
                {
                    var localizedString = Conversions.Nullify(this.LocalizedStringString); // Preferred name.
                    if (localizedString != null)
                        return localizedString;
                }
                catch { }
                try
                {
                    var displayName = Conversions.Nullify(this.DisplayNameString); // Alternate name.
                    if (displayName != null)
                        return displayName;
                }
                catch { }
                // The final fallback is the braced CLSID, so the result is never null.
                return ClassId.ToString("B");
            }
        }

        /// <summary>
        /// All the icons from DefaultIcon.
        /// </summary>
        public IReadOnlyList<Bitmap> GetDefaultIconAsBitmaps()
        {
            string defaultIconLocation = Conversions.Nullify(this.DefaultIcon);
            if (defaultIconLocation == null)
                return Array.Empty<Bitmap>();

            // The icon location is in "path,index" form. The index is returned and the path comes
            // out separately. An empty path yields no icons.
            int index = ShellUtilities.ParseIconLocationPath(defaultIconLocation, out string path);
            if (String.IsNullOrWhiteSpace(path))
                return Array.Empty<Bitmap>();

            return IconUtilities.LoadIcons(path, index);
        }

        /// <summary>
        /// Gets an instance of the CLSID.
        /// </summary>
        public object CreateInstance(Guid iid, CLSCTX context = CLSCTX.CLSCTX_ALL, bool throwOnError = true)
        {
            return ShellUtilities.CreateInstance(this.ClassId, iid, context, throwOnError);
        }

        /// <summary>
        /// Gets an instance of the CLSID.
        /// </summary>
        public T CreateInstance<T>(CLSCTX context = CLSCTX.CLSCTX_ALL, bool throwOnError = true)
        {
            return ShellUtilities.CreateInstance<T>(this.ClassId, context, throwOnError);
        }

        /// <summary>
        /// Returns the LocalizedString, the DisplayName or the CLSID.
        /// </summary>
        public override string ToString()
        {
            // Unlike ResolvedDisplayName, the raw strings are used here without indirect string
            // loading, so ToString never loads resources.
            return Conversions.Nullify(LocalizedString) ?? Conversions.Nullify(DisplayName) ?? ClassId.ToString("B");
        }

        /// <summary>
        /// Gets the Guid subkey names of the Implemented Categories subkey.
        /// </summary>
        public IReadOnlyList<Guid> ImplementedCategories
        {
            get
            {
                var list = new List<Guid>();
                using (RegistryKey key = OpenClassIdKey("Implemented Categories"))
                {
                    if (key != null) 
                    {
                        foreach (string childKeyName in key.GetSubKeyNames())
                        {
                            Guid childKeyValue;
                            if (Guid.TryParse(childKeyName, out childKeyValue))
                            {
                                list.Add(childKeyValue);
                            }
                        }
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Registers an out-of-proc COM server.
        /// </summary>
        public static void RegisterOutOfProcessComObject(RegistrationMode mode, Type type, string assemblyPath = null)
        {
            if (mode == RegistrationMode.None)
                throw new ArgumentException(null, "mode");
            if (type == null)
                throw new ArgumentNullException("type");
            if (type.Assembly == null)
                throw new ArgumentException(null, "type");

            CheckComRegistrationIsAvailable(mode);

            if (assemblyPath == null)
                assemblyPath = new Uri(type.Assembly.Location).LocalPath;

            // A quoted path is accepted, as long as it ends in .exe or .exe". Anything else is
            // rejected before the registry is touched.
            if (!assemblyPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !assemblyPath.EndsWith(".exe\"", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(null, "assemblyPath"); // Must be a COM server.

            // Quotes are added so a path containing spaces stays a single command line token. For
            // example, C:\My App\s.exe becomes "C:\My App\s.exe".
            if (!assemblyPath.StartsWith("\""))
                assemblyPath = "\"" + assemblyPath + "\"";

            {
                RegistryKey root = mode == RegistrationMode.User ? Registry.CurrentUser : Registry.LocalMachine;
                // The in-process registration is removed first, so the CLSID ends up with only
                // LocalServer32.
                root.DeleteSubKeyTree(Path.Combine(_clsidRegistryKey, type.GUID.ToString("B").ToUpperInvariant(), "InprocServer32"), false);
                using (RegistryKey key = root.EnsureSubKey(Path.Combine(_clsidRegistryKey, type.GUID.ToString("B").ToUpperInvariant(), "LocalServer32")))
                    key.SetValue(null, assemblyPath);
                using (RegistryKey key = root.EnsureSubKey(Path.Combine(_clsidRegistryKey, type.GUID.ToString("B").ToUpperInvariant())))
                {
                    // This mirrors the in-process registration, writing the same empty category
                    // key and an optional ProgId.
                    using (key.EnsureSubKey(@"Implemented Categories\{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}"))
                    {
                    }
                    var progIdAttribute = type.GetCustomAttribute<System.Runtime.InteropServices.ProgIdAttribute>();
                    if (progIdAttribute != null && !string.IsNullOrEmpty(progIdAttribute.Value))
                        using (RegistryKey subkey = key.EnsureSubKey("ProgId"))
                            subkey.SetValue(null, progIdAttribute.Value);
                }
            }
        }
    }
}
