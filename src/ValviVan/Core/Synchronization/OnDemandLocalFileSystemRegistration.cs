using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents a synchronization root registration for <see cref="OnDemandLocalFileSystemSynchronizer"/> synchronizers.
    /// </summary>
    public class OnDemandLocalFileSystemRegistration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OnDemandLocalFileSystemRegistration"/> class.
        /// </summary>
        public OnDemandLocalFileSystemRegistration()
        {
            // Some defaults here depend on the machine. UserSid is read from the current Windows
            // identity, and auto-dehydration depends on the kernel version.
            EnableFolderIndexing = true;
            AddUserSidToProviderName = true;
            // This is null when the current identity has no user SID. In that case
            // FinalProviderName never adds a SID.
            UserSid = WindowsIdentity.GetCurrent()?.User?.ToString();
            UseUserSidForPathRegistration = true;
            RegisterForShell = true;
            AllowItemAvailability = true;
            // Sync status, pause and refresh are turned off unless the caller enables them.
            AllowSyncStatus = false;
            AllowSyncPause = false;
            AllowSyncRefresh = false;
            AllowPartialFile = true;
            HideShare = true;
            HardLinkPolicy = OnDemandHardLinkPolicy.Allowed;
            // A file counts as in sync while its creation and last write times match, and a
            // directory while its creation time matches. Other attribute changes do not affect
            // this.
            InSyncPolicy = OnDemandInSyncPolicy.FileCreationTime
                | OnDemandInSyncPolicy.DirectoryCreationTime
                | OnDemandInSyncPolicy.FileLastWriteTime;
            HydrationPolicy = OnDemandHydrationPolicy.Partial;
            HydrationPolicyModifier = OnDemandHydrationPolicyModifier.None;
            // The AutoDehydrationAllowed flag is only added on kernel 10.0.17134 or later. On
            // older kernels the modifier stays None.
            if (WindowsUtilities.KernelVersion >= new Version(10, 0, 17134))
            {
                HydrationPolicyModifier |= OnDemandHydrationPolicyModifier.AutoDehydrationAllowed;
            }
            PopulationPolicy = OnDemandPopulationPolicy.AlwaysFull;
        }

        /// <summary>
        /// Gets or sets the user SID used for generating an automatic unique provider name.
        /// </summary>
        public virtual string? UserSid { get; set; }

        /// <summary>
        /// Gets or sets the client provider name.
        /// If this property is <c>null</c> or whitespace, the display name of <see cref="IpcServer.Default"/> is used.
        /// </summary>
        public virtual string? ProviderName { get; set; }

        /// <summary>
        /// Gets the resulting provider name by checking the user preferences.
        /// </summary>
        public virtual string FinalProviderName
        {
            // Builds the name used for the registration. For example, with ProviderName
            // "Acme\Drive" and SID "S-1-5-21-1", the result is "Acme.Drive!S-1-5-21-1".
            get
            {
                var providerName = ProviderName;
                if (String.IsNullOrWhiteSpace(providerName))
                {
                    providerName = IpcServer.Default.DisplayName;
                }
                // Backslashes are turned into dots so the name is a single segment with no path
                // separator.
                providerName = providerName.Replace("\\", ".");
                if (AddUserSidToProviderName && UserSid != null)
                {
                    // A "{userSid}" placeholder in any letter case is replaced with the SID where
                    // it appears. Without the placeholder, the SID is appended after a "!".
                    if (providerName.IndexOf("{userSid}", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        providerName = System.Text.RegularExpressions.Regex.Replace(providerName, @"\{userSid}", m => UserSid, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                    }
                    else
                    {
                        providerName += "!" + UserSid;
                    }
                }
                return providerName;
            }
        }

        /// <summary>
        /// Gets or sets the client provider version.
        /// </summary>
        public virtual string? ProviderVersion { get; set; }

        /// <summary>
        /// Gets or sets the client provider display name.
        /// </summary>
        public virtual string? ProviderDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the provider icon resource.
        /// </summary>
        public virtual string? ProviderIconResource { get; set; }

        /// <summary>
        /// Gets or sets whether the synchronization root should be registred for the Shell.
        /// </summary>
        public virtual bool RegisterForShell { get; set; }

        /// <summary>
        /// Gets or sets whether the provider name should be suffixed with the SID of the user account calling
        /// the synchronizer.
        /// </summary>
        public virtual bool AddUserSidToProviderName { get; set; }

        /// <summary>
        /// Gets or sets whether the user SID is added to the path during registration.
        /// </summary>
        public virtual bool UseUserSidForPathRegistration { get; set; }

        /// <summary>
        /// Gets or sets a user registration function.
        /// </summary>
        public virtual Action<string, OnDemandLocalFileSystemRegistration, RegistryKey>? RegisterFunc { get; set; }

        /// <summary>
        /// Gets or sets whether file item availability is displayed on the file or folder's tooltip.
        /// </summary>
        public virtual bool AllowItemAvailability { get; set; }

        /// <summary>
        /// Gets or sets whether sync status is allowed.
        /// </summary>
        public virtual bool AllowSyncStatus { get; set; }

        /// <summary>
        /// Gets or sets whether to allow syncing progress to be paused or resumed.
        /// </summary>
        public virtual bool AllowSyncPause { get; set; }

        /// <summary>
        /// Gets or sets whether sync refresh is allowed.
        /// </summary>
        public virtual bool AllowSyncRefresh { get; set; }

        /// <summary>
        /// Gets or sets whether the partial file attribute is allowed.
        /// </summary>
        public virtual bool AllowPartialFile { get; set; }

        /// <summary>
        /// Gets or sets whether to hide the CLDFLT context menu.
        /// </summary>
        public virtual bool HideContextMenu { get; set; }

        /// <summary>
        /// Gets or sets whether the share option of the context menu should be hidden.
        /// </summary>
        public virtual bool HideShare { get; set; }

        /// <summary>
        /// Gets or sets whether the extension must be shown as a group in the Windows 10 Explorer navigation pane.
        /// </summary>
        public virtual bool ShowAsGroup { get; set; }

        /// <summary>
        /// Gets or sets whether to enable indexing in Windows Explorer.
        /// </summary>
        public virtual bool EnableFolderIndexing { get; set; }

        /// <summary>
        /// Gets or sets whether registering a new synchronization root should overwrite any existing one.
        /// </summary>
        public virtual bool Force { get; set; }

        /// <summary>
        /// Gets or sets a CLSID for a class that implements IThumbnailProvider when providing thumbnails.
        /// </summary>
        public virtual Guid ThumbnailProviderClsid { get; set; }

        /// <summary>
        /// Gets or sets the protection options for the provider as well as how its content should be displayed to the user.
        /// </summary>
        public virtual OnDemandProtectionMode ProtectionMode { get; set; }

        /// <summary>
        /// Gets or sets the hard link policy.
        /// </summary>
        public virtual OnDemandHardLinkPolicy HardLinkPolicy { get; set; }

        /// <summary>
        /// Gets or sets the hydration policy, that determines how and when files get hydrated.
        /// </summary>
        public virtual OnDemandHydrationPolicy HydrationPolicy { get; set; }

        /// <summary>
        /// Gets or sets the hydration policy modifier.
        /// </summary>
        public virtual OnDemandHydrationPolicyModifier HydrationPolicyModifier { get; set; }

        /// <summary>
        /// Gets or sets the policy used to determine whether files are considered synchronized or not.
        /// </summary>
        public virtual OnDemandInSyncPolicy InSyncPolicy { get; set; }

        /// <summary>
        /// Gets or sets the population policy, that determines how files and folders are populated.
        /// </summary>
        public virtual OnDemandPopulationPolicy PopulationPolicy { get; set; }

        /// <summary>
        /// Decides whether folder indexing is enabled for the drive that holds rootPath. The path
        /// must be non-null and rooted, or an exception is thrown.
        /// </summary>
        protected internal virtual bool ComputeEnableFolderIndexing(string rootPath)
        {
            if (rootPath == null)
            {
                throw new ArgumentNullException(nameof(rootPath));
            }
            if (!Path.IsPathRooted(rootPath))
            {
                throw new ArgumentException(null, nameof(rootPath));
            }
            if (!this.EnableFolderIndexing)
            {
                return false;
            }
            var rootDrive = Path.GetPathRoot(rootPath);
            try
            {
                // Indexing stays on only for fixed drives. A drive that is not listed, or an error
                // while listing drives, also leaves indexing on.
                var drive = DriveInfo.GetDrives().FirstOrDefault(
                    d => d.RootDirectory.FullName.EqualsIgnoreCase(rootDrive, false));
                return drive == null || drive.DriveType == DriveType.Fixed;
            }
            catch
            {
                return true;
            }
        }
    }
}
