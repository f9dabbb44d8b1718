/*
 * Reads and edits two registry settings for a shell folder class: whether its class id appears as
 * a subkey under an Explorer "NameSpace" key for a given location, and its
 * "System.IsPinnedToNameSpaceTree" value under its CLSID key. Every static method takes a
 * registration mode, with Machine choosing the machine-wide hive and any other mode choosing the
 * current user's. Show, Hide and the public Toggle all route through the private Toggle, which
 * differs only in what it does when the subkey is present or absent. The instance properties are
 * not used by these static methods.
 */
using System;
using System.Linq;

using Microsoft.Win32;
using System.Security.Permissions;

using System.IO;

using ValviVan.Core.Client;
using ValviVan.Core.Utilities;

namespace ValviVan.Core {
    /// <summary>
    /// Utility functions about folder registration.
    /// </summary>
    public class ShellFolderRegistration {
        /// <summary>
        /// The location and then "NameSpace" are appended to this path, so the location is a
        /// relative subkey path such as a folder under Explorer.
        /// </summary>
        private const string ExplorerKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mode">
        /// Registration mode.
        /// </param>
        public ShellFolderRegistration(RegistrationMode mode) {
            Mode = mode;
        }

        /// <summary>
        /// Current registration mode.
        /// </summary>
        public RegistrationMode Mode { get; }

        /// <summary>
        /// IPC format.
        /// </summary>
        public virtual string IpcFormat { get; set; }

        /// <summary>
        /// Enumeration batch size.
        /// </summary>
        public virtual int EnumerationBatchSize { get; set; }

        /// <summary>
        /// Server start mode.
        /// </summary>
        public virtual ServerStart ServerStart { get; set; }

        /// <summary>
        /// The boolean result of Toggle is ignored; a missing NameSpace key makes this a silent
        /// no-op.
        /// </summary>
        public static void Show(Guid folderClassId, string location, RegistrationMode mode = RegistrationMode.User) {
            Toggle(folderClassId, location, true, mode);
        }

        public static void Hide(Guid folderClassId, string location, RegistrationMode mode = RegistrationMode.User) {
            Toggle(folderClassId, location, false, mode);
        }

        /// <summary>
        /// Passing null flips the current state; the result is whether the folder is shown
        /// afterwards.
        /// </summary>
        public static bool Toggle(Guid folderClassId, string location, RegistrationMode mode = RegistrationMode.User) {
            return Toggle(folderClassId, location, null, mode);
        }

        /// <summary>
        /// showOrHide null flips, true only adds and false only removes; it returns whether the
        /// class subkey exists on exit. Example: subkey present and null passed, so it is deleted
        /// and false returned.
        /// </summary>
        private static bool Toggle(Guid folderClassId, string location, bool? showOrHide, RegistrationMode mode) {
            if (location == null) {
                throw new ArgumentNullException("location");
            }

            // Opened writable because it may add or delete subkeys; a missing NameSpace key is
            // never created, so the method then returns false.
            using (var key = (mode == RegistrationMode.Machine
                ? Registry.LocalMachine : Registry.CurrentUser)
                .OpenSubKey(Path.Combine(ExplorerKeyPath, location, "NameSpace"), true)) {
                if (key == null) {
                    return false;
                }

                // The "B" format gives the braced form, uppercased so a newly created subkey is
                // consistent; existing names are still matched ignoring case.
                var name = folderClassId.ToString("B").ToUpperInvariant();

                var keyNames = key.GetSubKeyNames();

                if (keyNames.Any(k => k.EqualsIgnoreCase(name))) {
                    if (showOrHide == true) {
                        return true;
                    }

                    // Passing false means no exception is thrown if the subkey has already gone.
                    key.DeleteSubKey(folderClassId.ToString("B").ToUpperInvariant(), false);

                    return false;
                }

                // Already absent and hiding was asked, so nothing is written.
                if (showOrHide == false) {
                    return false;
                }

                key.CreateSubKey(name, false);

                return true;
            }
        }

        /// <summary>
        /// Same lookup as Toggle, without changing anything.
        /// </summary>
        public static bool IsShown(Guid folderClassId, string location, RegistrationMode mode = RegistrationMode.User) {
            if (location == null) {
                throw new ArgumentNullException("location");
            }

            // Only reads, so it opens the key read-only.
            using (var key = (mode == RegistrationMode.Machine
                    ? Registry.LocalMachine : Registry.CurrentUser)
                    .OpenSubKey(Path.Combine(ExplorerKeyPath, location, "NameSpace"), false)) {
                if (key == null) {
                    return false;
                }

                var name = folderClassId.ToString("B").ToUpperInvariant();
                var keyNames = key.GetSubKeyNames();
                return keyNames.Any(k => k.EqualsIgnoreCase(name));
            }
        }

        private const string _systemIsPinnedToNameSpaceTree = "System.IsPinnedToNameSpaceTree";

        /// <summary>
        /// Returns null both when the CLSID key is missing and when the value is absent, so null
        /// does not tell these cases apart.
        /// </summary>
        public static bool? GetIsPinnedToNameSpaceTree(Guid folderClassId, RegistrationMode mode = RegistrationMode.User) {
            RegistryKey root; string path;
            if (mode == RegistrationMode.Machine) {
                root = Registry.ClassesRoot;
                path = "CLSID"; // HKEY_CLASSES_ROOT\CLSID
            } else {
                root = Registry.CurrentUser;
                path = @"Software\Classes\CLSID"; // HKEY_CURRENT_USER\Software\Classes\CLSID
            }

            using (var key = root.OpenSubKey(Path.Combine(path, folderClassId.ToString("B").ToUpperInvariant()))) {
                if (key == null) {
                    return null;
                }
                
                var value = key.GetValue(_systemIsPinnedToNameSpaceTree);
                return (value != null) ? value.ChangeType(false) : (bool?)null;
            }
        }

        /// <summary>
        /// Returns the value as it was before the change, or null if the CLSID key is missing, in
        /// which case nothing is written.
        /// </summary>
        public static bool? SetIsPinnedToNameSpaceTree(Guid folderClassId, bool? value, RegistrationMode mode = RegistrationMode.User) {
            RegistryKey root; string path;
            if (mode == RegistrationMode.Machine) {
                root = Registry.ClassesRoot;
                path = "CLSID"; // HKEY_CLASSES_ROOT\CLSID
            } else {
                root = Registry.CurrentUser;
                path = @"Software\Classes\CLSID"; // HKEY_CURRENT_USER\Software\Classes\CLSID
            }

            using (var key = root.OpenSubKey(Path.Combine(path, folderClassId.ToString("B").ToUpperInvariant()), true)) {
                if (key == null) {
                    return null;
                }
                
                var previous = key.GetValue(_systemIsPinnedToNameSpaceTree);
                var result = (previous != null)
                    ? previous.ChangeType(false) : (bool?)null;

                if (value != null) {
                    // An int is written, so the value is stored as 1 or 0 rather than as text.
                    key.SetValue(_systemIsPinnedToNameSpaceTree, value.Value ? 1 : 0);
                } else {
                    // A null value removes the setting; passing false avoids an exception if it
                    // was not there.
                    key.DeleteValue(_systemIsPinnedToNameSpaceTree, false);
                }

                return result;
            }
        }
    }
}
