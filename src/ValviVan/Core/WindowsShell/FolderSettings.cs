/*
 * Reads shell-folder settings for one COM server class from the registry. Most flag properties
 * only test whether a named value exists under the ShellFolder key, never its data, while the
 * numeric and string properties read that data and fall back to 0 or null. Each getter opens and
 * disposes its own key, so nothing is cached and every read sees the current registry state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.WindowsShell
{
    public class FolderSettings : ComServer
    {
        public FolderSettings(Guid clsid) : base(clsid)
        {
        }

        /// <summary>
        /// Keeps only the base entries that are FolderSettings instances; because of the new
        /// modifier this hides ComServer.All rather than overriding it, so which one runs depends
        /// on the static type used.
        /// </summary>
        public new static IEnumerable<FolderSettings> All => ComServer.All.OfType<FolderSettings>();

        public bool WantsFORPARSING => ShellFolderValueExists("WantsFORPARSING");

        public bool WantsParseDisplayName => ShellFolderValueExists("WantsParseDisplayName");

        public bool IsPinnedToNameSpaceTree
        {
            get
            {
                // A PinToNameSpaceTree value under ShellFolder wins; only when it is absent is
                // System.IsPinnedToNameSpaceTree read, with 0 passed as the default, and any
                // nonzero result counts as pinned.
                if (ShellFolderValueExists("PinToNameSpaceTree"))
                {
                    return true;
                }

                using var key = OpenClassIdKey(null, writable: false);
                return GetValue(key, "System.IsPinnedToNameSpaceTree", 0) != 0;
            }
        }

        public bool UseDropHandler => ShellFolderValueExists("UseDropHandler");

        public bool EnableThumbnails => ShellFolderValueExists("EnableThumbnails");

        public bool QueryForInfoTip => ShellFolderValueExists("QueryForInfoTip");

        public bool QueryForOverlay => ShellFolderValueExists("QueryForOverlay");

        public bool HasNavigationEnum => ShellFolderValueExists("HasNavigationEnum");

        public bool WantsUniversalDelegate => ShellFolderValueExists("WantsUniversalDelegate");

        public bool HideFolderVerbs => ShellFolderValueExists("HideFolderVerbs");

        public bool HideAsDelete => ShellFolderValueExists("HideAsDelete");

        public bool HideAsDeletePerUser => ShellFolderValueExists("HideAsDeletePerUser");

        public bool HideOnDesktop => ShellFolderValueExists("HideOnDesktop");

        public bool HideOnDesktopPerUser => ShellFolderValueExists("HideOnDesktopPerUser");

        public int FolderValueFlags => GetShellFolderInt32("FolderValueFlags");

        public int CallForAttributes => GetShellFolderInt32("CallForAttributes");

        public int RestrictedAttributes => GetShellFolderInt32("RestrictedAttributes");

        public string FolderType => GetShellFolderString("FolderType");

        public KnownFolder TargetKnownFolder
        {
            get
            {
                // Only a string value that parses as a GUID is looked up; a missing entry, a
                // non-string value or unparsable text all yield null.
                if (InstanceInitPropertyBagValues.TryGetValue("TargetKnownFolder", out object value)
                    && value is string strings && Guid.TryParse(strings, out Guid knownFolderId))
                {
                    return KnownFolder.Get(knownFolderId);
                }

                return null;
            }
        }
        
        public override string ResolvedDisplayName
        {
            get
            {
                var displayName = base.ResolvedDisplayName;
                // Only a display name that is itself a GUID string gets replaced; when
                // TargetKnownFolder yields null, that GUID text is returned unchanged.
                if (!Guid.TryParse(displayName, out _))
                {
                    return displayName;
                }

                var knownFolder = TargetKnownFolder;
                if (knownFolder != null)
                {
                    return knownFolder.Name;
                }

                return displayName;
            }
        }

        private RegistryKey OpenShellFolderKey() => OpenClassIdKey("ShellFolder", writable: false);

        private bool ShellFolderValueExists(string name)
        {
            using var key = OpenShellFolderKey();
            if (key is null)
            {
                return false;
            }

            // Only existence is tested, so a value with empty data still counts as present.
            return key.GetValue(name) != null;
        }

        private int GetShellFolderInt32(string name)
        {
            using var key = OpenShellFolderKey();
            if (key is null)
            {
                return 0;
            }

            var value = key.GetValue(name);
            // Non-int registry data, such as a string or binary value, reads as 0 just like a
            // missing value, so callers cannot tell these cases apart.
            return value is int i ? i : 0;
        }

        private string GetShellFolderString(string name)
        {
            using var key = OpenShellFolderKey();
            if (key is null)
            {
                return null;
            }

            var value = key.GetValue(name) as string;
            return value ?? null;
        }
    }
}
