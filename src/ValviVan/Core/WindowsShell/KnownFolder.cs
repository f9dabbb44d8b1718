/*
 * Wraps one IKnownFolder taken from the known folder manager, together with the id it was looked
 * up by. Get creates a fresh manager on every call and returns null on any failure, so Desktop can
 * be null. Name reads the folder definition into a task-allocated buffer and frees its strings
 * afterwards. DisplayName and ParsingName go through a shell item built by GetShellItem, and
 * ToFolder resolves the folder again through Item by its id.
 */
using System;
using System.Runtime.InteropServices;
using ShellN;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// A Windows known folder, resolved through the known folder manager.
    /// </summary>
    public class KnownFolder
    {
        private static readonly Guid CLSID_KnownFolderManager = new Guid("4df0c730-df9d-4ae3-9153-aa6b82e9795a");
        private static readonly Guid FOLDERID_Desktop = new Guid("b4bfcc3a-db2c-424c-b029-7fe99a87c641");

        /// <summary>
        /// The native known folder that Name and GetShellItem query. Id is kept beside it for
        /// ToFolder.
        /// </summary>
        private readonly IKnownFolder _folder;

        private KnownFolder(IKnownFolder folder, Guid id)
        {
            _folder = folder;
            Id = id;
        }

        /// <summary>
        /// Each read does a new lookup and may return null.
        /// </summary>
        public static KnownFolder Desktop => Get(FOLDERID_Desktop);

        public Guid Id { get; }

        /// <summary>
        /// Gets the canonical (non-localized) name of the folder, from its definition.
        /// </summary>
        public string Name
        {
            get
            {
                var definition = new KNOWNFOLDER_DEFINITION();
                // The buffer lives only inside this block, so the definition is copied out of it
                // before the block ends.
                using (var memory = new ComMemory(Marshal.SizeOf<KNOWNFOLDER_DEFINITION>()))
                {
                    // On failure nothing has been copied yet, so there are no strings to free.
                    if (_folder.GetFolderDefinition(memory.Pointer).IsError)
                        return null;

                    definition = Marshal.PtrToStructure<KNOWNFOLDER_DEFINITION>(memory.Pointer);
                }
                // The name must become a managed string before FreeFields runs. FreeFields also
                // releases pszName, so the pointer cannot be read afterwards.
                try
                {
                    return Marshal.PtrToStringUni(definition.pszName);
                }
                finally
                {
                    definition.FreeFields();
                }
            }
        }

        /// <summary>
        /// This is null when GetShellItem yields no item.
        /// </summary>
        public string DisplayName => GetShellItem()?.SIGDN_NORMALDISPLAY;

        public string ParsingName => GetShellItem()?.SIGDN_DESKTOPABSOLUTEPARSING;

        /// <summary>
        /// Gets the known folder with the specified id, or null if there is none.
        /// </summary>
        public static KnownFolder Get(Guid id)
        {
            // A null manager, a failing HRESULT or a null folder all make this return null instead
            // of throwing.
            var manager = ShellUtilities.CreateInstance<IKnownFolderManager>(CLSID_KnownFolderManager, throwOnError: false);
            if (manager == null || manager.GetFolder(id, out var folder).IsError || folder == null)
                return null;

            return new KnownFolder(folder, id);
        }

        /// <summary>
        /// The as-cast makes this return null when the resolved item is not a Folder.
        /// </summary>
        public Folder ToFolder(KNOWN_FOLDER_FLAG flags = KNOWN_FOLDER_FLAG.KF_FLAG_DEFAULT, bool throwOnError = true)
            => Item.FromItemInKnownFolder(Id, null, flags, throwOnError) as Folder;

        public override string ToString() => Name;

        private Item GetShellItem()
        {
            _folder.GetShellItem((int)KNOWN_FOLDER_FLAG.KF_FLAG_DEFAULT, typeof(IShellItem).GUID, out var item);
            return Item.FromNativeObject(item, true);
        }

        /// <summary>
        /// The KNOWNFOLDER_DEFINITION layout; its strings are task-allocated.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct KNOWNFOLDER_DEFINITION
        {
            public int category;
            public IntPtr pszName;
            public IntPtr pszDescription;
            public Guid fidParent;
            public IntPtr pszRelativePath;
            public IntPtr pszParsingName;
            public IntPtr pszTooltip;
            public IntPtr pszLocalizedName;
            public IntPtr pszIcon;
            public IntPtr pszSecurity;
            public int dwAttributes;
            public int kfdFlags;
            public Guid ftidType;

            // What the SDK's FreeKnownFolderDefinitionFields does.
            public void FreeFields()
            {
                // All eight string pointers are freed together, including pszName, so the
                // definition must not be read after this call.
                foreach (var field in new[] { pszName, pszDescription, pszRelativePath, pszParsingName, pszTooltip, pszLocalizedName, pszIcon, pszSecurity })
                {
                    Marshal.FreeCoTaskMem(field);
                }
            }
        }
    }
}
