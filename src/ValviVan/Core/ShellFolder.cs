/*
 * Represents a folder node in a shell namespace tree. It turns id lists and path-like names into
 * child items, lists its children, keeps the folder's column set, and works out full display and
 * parsing names. A folder with a FileSystemPath is mapped straight onto a directory, where
 * children are created from DirectoryInfo and FileInfo objects. Any other folder finds its
 * children through ShellFolderServer.EnumerateItems. FolderServer and Root are looked up through
 * the parent chain. The root-name lookups need both IsRoot and a started server with a native
 * proxy. Host callbacks reach subscribers through the protected internal On... raisers at the end.
 */
namespace ValviVan.Core
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Utilities;
    using WindowsPropertySystem;
    using WindowsShell;

    /// <summary>
    /// A folder item whose children are reached either from its directory on disk or by
    /// enumeration. The server it belongs to and its root are found by walking up the parents.
    /// </summary>
    public class ShellFolder : ShellItem
    {
        /// <summary>
        /// Initialize applies this set. InitializeFileSystem adds SFGAO_FILESYSANCESTOR on top when
        /// the folder has a file system path.
        /// </summary>
        public const SFGAO DefaultFolderAttributes = SFGAO.SFGAO_CANLINK | SFGAO.SFGAO_HASPROPSHEET | SFGAO.SFGAO_FOLDER | SFGAO.SFGAO_HASSUBFOLDER | SFGAO.SFGAO_BROWSABLE | SFGAO.SFGAO_STORAGEANCESTOR;

        /// <summary>
        /// Holds at most one column per property key. AddColumn removes any column with the same
        /// key before appending, so adding a key again moves it to the end of the list.
        /// </summary>
        private readonly List<ShellFolderColumn> _columns = [];
        /// <summary>
        /// Replaced by ResetRootNames in every constructor. Only read when IsRoot is true.
        /// </summary>
        private Lazy<string> _fullRootDisplayName;
        private Lazy<string> _fullRootParsingName;
        /// <summary>
        /// The folder's own server. When it is null, FolderServer falls back to the parent's
        /// server, so setting it on the root is enough for the whole subtree.
        /// </summary>
        private ShellFolderServer _folderServer;
        /// <summary>
        /// Has three states: null means use FileSystemPath, an empty string means no template path,
        /// and any other value is used as is.
        /// </summary>
        private string _addNewMenuTemplatePath;

        /// <summary>
        /// Each event here is raised only by its matching On... method further down. That method
        /// passes the caller's sender through unchanged, and the call does nothing when there are
        /// no subscribers.
        /// </summary>
        public event EventHandler<MergingContextMenuEventArgs> MergingContextMenu;
        public event EventHandler<FileDialogEventArgs> FileDialogEvent;
        public event EventHandler<GetFolderSettingsEventArgs> GetFolderSettings;
        public event EventHandler<ManageColumnsEventArgs> ManageColumns;
        public event EventHandler<GetDynamicColumnDetailsEventArgs> GetDynamicColumnDetails;
        public event EventHandler<SelectAndEditItemEventArgs> SelectAndEditItem;
        public event EventHandler<GetDataObjectEventArgs> GetDataObject;
        public event EventHandler<GetOnDemandDataObjectEventArgs> GetOnDemandDataObject;
        public event EventHandler<GetDragDropParametersEventArgs> GetDragDropParameters;
        public event EventHandler<GetNameValidCharactersEventArgs> GetNameValidCharacters;
        public event EventHandler<GetNameMaxLengthEventArgs> GetNameMaxLength;
        public event EventHandler<GetFileDialogPropertiesEventArgs> GetFileDialogProperties;
        public event EventHandler<EventArgs> Refresh;
        public event EventHandler<CommandQueryStatusEventArgs> CommandQueryStatus;
        public event EventHandler<CommandExecEventArgs> CommandExec;

        /// <summary>
        /// Every constructor ends up in ResetRootNames, either directly or through chaining, so the
        /// root-name lazies always exist before the first name lookup.
        /// </summary>
        public ShellFolder(ShellFolder parent, ShellItemId id) : base(parent, id)
        {
            ResetRootNames();
        }

        public ShellFolder(ShellFolder parent, Guid uniqueGuid) : base(parent, uniqueGuid)
        {
            ResetRootNames();
        }

        /// <summary>
        /// Chains to the (parent, id) constructor, so the lazies are already set. The null check
        /// runs only after base construction has finished.
        /// </summary>
        public ShellFolder(ShellFolder parent, ShellItemId fileSystemId, string fileSystemPath) : this(parent, fileSystemId)
        {
            if (fileSystemPath == null)
            {
                throw new ArgumentNullException(nameof(fileSystemPath));
            }

            this.FileSystemPath = fileSystemPath;
        }

        /// <summary>
        /// FileSystemPath comes from info.FullName, which is an absolute path. FullParsingName
        /// later returns it as is.
        /// </summary>
        public ShellFolder(ShellFolder parent, DirectoryInfo info) : this(parent, ShellItemId.FromFileSystem(info))
        {
            this.FileSystemPath = info.FullName;
        }

        protected ShellFolder(ShellItemIdList idList) : base(idList)
        {
            ResetRootNames();
        }

        private void ResetRootNames()
        {
            // Lazy in publication-only mode, so the root names are computed on first use and a
            // single value is kept even when several threads ask, while a failure is not kept.
            // They need a started server, which is why they are not computed in the constructor.
            _fullRootDisplayName = new Lazy<string>(this.GetRootFullDisplayName, LazyThreadSafetyMode.PublicationOnly);
            _fullRootParsingName = new Lazy<string>(this.GetRootFullParsingName, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Guards the members that only make sense on the top of a tree. An instance becomes a root
        /// only through the internal IsRoot setter.
        /// </summary>
        private void CheckRoot()
        {
            if (!this.IsRoot)
            {
                throw new ValviVanException("SHB0036: This method is supported only if this instance is a root folder.");
            }
        }

        /// <summary>
        /// Uses FolderServer, which climbs the parents. A child of a started root therefore gets
        /// the root's proxy, and the call throws until some ancestor has a server with a proxy.
        /// </summary>
        private Client.NativeProxy GetNativeProxy()
        {
            var nativeProxy = this.FolderServer?.NativeProxy;
            if (nativeProxy == null)
            {
                throw new ValviVanException("SHB0040: This method is supported only in the context of a started ShellFolderServer.");
            }

            return nativeProxy;
        }

        /// <summary>
        /// Builds the root's full name by putting its display name under a location. The display
        /// name is its own DisplayName, or the proxy's DisplayName when that is null. The location
        /// is the proxy's LocationFolderId when that maps to a known folder; otherwise it is the
        /// desktop-absolute editing name of the parent id list. For example, a known folder shown
        /// as Documents and a display name Foo combine like a path, giving Foo under Documents.
        /// </summary>
        protected virtual string GetRootFullDisplayName()
        {
            this.CheckRoot();

            var nativeProxy = this.GetNativeProxy();

            string result;
            var displayName = this.DisplayName ?? nativeProxy.DisplayName;
            var knownFolder = KnownFolder.Get(nativeProxy.LocationFolderId);
            if (knownFolder == null)
            {
                var desktopName = ShellUtilities.GetName(this.IdList.Parent, SIGDN.SIGDN_DESKTOPABSOLUTEEDITING);
                result = IOUtilities.PathCombineNoCheck(desktopName, displayName);
            }
            else
            {
                result = IOUtilities.PathCombineNoCheck(knownFolder.DisplayName, displayName);
            }

            return result;
        }

        /// <summary>
        /// Mirrors GetRootFullDisplayName but uses parsing forms: the known folder's ParsingName,
        /// or the path of the parent id list. When ParsingName is null it falls back to the proxy's
        /// DisplayName, because the proxy offers no parsing name here.
        /// </summary>
        protected virtual string GetRootFullParsingName()
        {
            this.CheckRoot();

            var nativeProxy = this.GetNativeProxy();

            string result;
            var displayName = this.ParsingName ?? nativeProxy.DisplayName;
            var knownFolder = KnownFolder.Get(nativeProxy.LocationFolderId);
            if (knownFolder == null)
            {
                var desktopName = this.IdList.Parent.GetPath();
                result = IOUtilities.PathCombineNoCheck(desktopName, displayName);
            }
            else
            {
                result = IOUtilities.PathCombineNoCheck(knownFolder.ParsingName, displayName);
            }

            return result;
        }

        /// <summary>
        /// For a root, the first read before a server has started throws SHB0040. Because the
        /// failure is not cached, a read after the server starts computes the name normally.
        /// </summary>
        public override string FullDisplayName
        {
            get
            {
                if (this.IsRoot)
                {
                    return _fullRootDisplayName.Value;
                }

                return base.FullDisplayName;
            }
        }

        /// <summary>
        /// A file system path takes precedence, even for a root. The server-dependent lazy is read
        /// only for a root that has no path, so path-backed roots work without a server.
        /// </summary>
        public override string FullParsingName
        {
            get
            {
                var fileSystemPath = this.FileSystemPath;
                if (fileSystemPath != null)
                {
                    return fileSystemPath;
                }

                if (this.IsRoot)
                {
                    return _fullRootParsingName.Value;
                }

                return base.FullParsingName;
            }
        }

        /// <summary>
        /// Sets the folder defaults after the base defaults. It starts with six columns, of which
        /// Name and Type are on by default. Flags and ViewMode are written through their setters
        /// into the property store, so later reads return these values rather than the getter
        /// fallbacks.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            this.Attributes = DefaultFolderAttributes;
            this.InitializeOptions = ShellFolderServer.DefaultFolderInitializationOptions;

            this.Thumbnail = ShellThumbnail.Folder;

            this.AddColumn(System.ItemNameDisplay, SHCOLSTATE.SHCOLSTATE_ONBYDEFAULT);
            this.AddColumn(System.ItemType, SHCOLSTATE.SHCOLSTATE_ONBYDEFAULT);
            this.AddColumn(System.Size, SHCOLSTATE.SHCOLSTATE_DEFAULT);
            this.AddColumn(System.DateModified, SHCOLSTATE.SHCOLSTATE_DEFAULT);
            this.AddColumn(System.PerceivedType, SHCOLSTATE.SHCOLSTATE_DEFAULT);
            this.AddColumn(System.Kind, SHCOLSTATE.SHCOLSTATE_DEFAULT);

            this.Flags = FOLDERFLAGS.FWF_USESEARCHFOLDER;
            this.ViewMode = FOLDERLOGICALVIEWMODE.FLVM_FIRST;
        }

        /// <summary>
        /// Set only from inside the assembly. Root, CheckRoot and both full-name properties depend
        /// on it.
        /// </summary>
        public bool IsRoot { get; internal set; }

        /// <summary>
        /// Walks up the parents until it finds a folder marked IsRoot. It returns null if no
        /// ancestor is marked.
        /// </summary>
        public ShellFolder Root => this.IsRoot
            ? this
            : this.Parent?.Root;

        public IReadOnlyList<ShellFolderColumn> Columns => _columns;

        /// <summary>
        /// Returns -1 in this class. Overrides supply their own value.
        /// </summary>
        protected internal virtual int GetDefaultSortedColumn()
        {
            return -1;
        }

        protected internal virtual int GetDefaultDisplayColumn()
        {
            return -1;
        }

        /// <summary>
        /// Example: with the field null and FileSystemPath C:\X, the getter returns C:\X. Setting
        /// an empty string makes it return null, which switches the template off even for a
        /// path-backed folder, and AddNewMenuToMenu then adds nothing.
        /// </summary>
        public virtual string AddNewMenuTemplatePath
        {
            get =>
                _addNewMenuTemplatePath == null
                    ? this.FileSystemPath
                    : _addNewMenuTemplatePath.Length == 0
                        ? null
                        : _addNewMenuTemplatePath;
            set => _addNewMenuTemplatePath = value;
        }

        /// <summary>
        /// Runs the base file system setup first, so FileSystemPath is set at this point when it
        /// has a value. Only then is the ancestor flag added.
        /// </summary>
        protected override void InitializeFileSystem()
        {
            base.InitializeFileSystem();

            if (this.FileSystemPath == null)
            {
                return;
            }

            this.Attributes |= SFGAO.SFGAO_FILESYSANCESTOR;
        }

        public virtual ShellFolderInitializationOptions InitializeOptions { get; protected set; }

        /// <summary>
        /// Stored in the item's property store. When nothing is stored, reads fall back to
        /// FWF_USESEARCHFOLDER, the same value Initialize writes.
        /// </summary>
        public virtual FOLDERFLAGS Flags
        {
            get => this.GetPropertyValue(PropertyStore.FolderFlags, FOLDERFLAGS.FWF_USESEARCHFOLDER);
            protected set => this.SetPropertyValue(PropertyStore.FolderFlags, value);
        }

        public virtual FOLDERLOGICALVIEWMODE ViewMode
        {
            get => this.GetPropertyValue(PropertyStore.FolderViewMode, FOLDERLOGICALVIEWMODE.FLVM_FIRST);
            protected set => this.SetPropertyValue(PropertyStore.FolderViewMode, value);
        }

        /// <summary>
        /// The setter ignores assigning the same reference, so OnSetFolderServer runs only on a
        /// real change. Assigning null on a child restores the parent's server through the getter.
        /// </summary>
        public ShellFolderServer FolderServer
        {
            get => _folderServer ?? this.Parent?.FolderServer;

            internal set
            {
                if (ReferenceEquals(_folderServer, value))
                {
                    return;
                }

                _folderServer = value;
                this.OnSetFolderServer(value);
            }
        }

        /// <summary>
        /// Resolves a full id list from this root, one level per id. Example: ids [a, b, c] resolve
        /// a in this folder, which must be a ShellFolder, then b inside it, which must also be a
        /// folder; whatever c resolves to is returned, whether a folder, a plain item or null. An
        /// empty list returns null.
        /// </summary>
        public virtual ShellItem GetItem(ShellItemIdList idList)
        {
            if (idList == null)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            this.CheckRoot();

            // The walk starts at the first id of the list and goes down one level per id from
            // this root folder. Each step must resolve to a ShellFolder or the walk ends with null.
            var folder = this;
            for (var id = 0; id < idList.IdCount; id++)
            {
                var item = folder.GetItem(idList[id]);
                if (id == idList.IdCount - 1)
                {
                    return item;
                }

                folder = item as ShellFolder;
                if (folder == null)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null both when nothing is found and when the found item is not a T. The caller
        /// therefore cannot tell those two cases apart.
        /// </summary>
        public T GetItem<T>(ShellItemIdList idList) where T : ShellItem
        {
            if (idList == null)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            var item = this.GetItem(idList);
            if (item == null)
            {
                return null;
            }

            return typeof(T).IsAssignableFrom(item.GetType())
                ? (T)item
                : null;
        }

        /// <summary>
        /// Called after _folderServer has changed. It does nothing in this class.
        /// </summary>
        protected virtual void OnSetFolderServer(ShellFolderServer Folder)
        {
        }

        /// <summary>
        /// Returns false without changing the menu when there is no usable template path, or when
        /// any item already carries a top or plain new-menu placeholder path. That stops a second
        /// placeholder from being added. Otherwise it appends one placeholder item and returns
        /// true.
        /// </summary>
        public virtual bool AddNewMenuToMenu(ShellMenu menu)
        {
            if (menu == null)
            {
                throw new ArgumentNullException(nameof(menu));
            }

            var templatePath = this.AddNewMenuTemplatePath;
            if (string.IsNullOrWhiteSpace(templatePath))
            {
                return false;
            }

            if (menu.Items.Any(i => i.TopNewMenuPlaceholderPath != null || i.NewMenuPlaceholderPath != null))
            {
                return false;
            }

            menu.Items.Add(new ShellMenuItem(menu) { TopNewMenuPlaceholderPath = templatePath });

            return true;
        }

        /// <summary>
        /// Reports EPS_DEFAULT_ON for every pane. Overrides can vary the state by pane id.
        /// </summary>
        public virtual EXPLORERPANESTATE GetPaneState(Guid pane)
        {
            return EXPLORERPANESTATE.EPS_DEFAULT_ON;
        }

        public ShellItem ParseItem(string displayName)
        {
            return this.ParseItem(displayName, out _);
        }

        /// <summary>
        /// Null or empty input, or a name equal to this folder's own full parsing or display name
        /// (ignoring case and trailing separators), returns this folder with a null relative list.
        /// An absolute name under this folder is first cut down to its relative part. Note that
        /// reading FullDisplayName on a root without a started server throws.
        /// </summary>
        public virtual ShellItem ParseItem(string displayName, out ShellItemIdList relativeIdList)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                relativeIdList = null;
                return this;
            }

            var naked = IOUtilities.StripTerminatingPathSeparators(displayName);
            var folderParsingName = this.FullParsingName;
            var folderDisplayName = this.FullDisplayName;
            if (naked.EqualsIgnoreCase(folderParsingName) || naked.EqualsIgnoreCase(folderDisplayName))
            {
                relativeIdList = null;
                return this;
            }

            // Uses displayName rather than the stripped copy. A trailing separator is dropped
            // anyway by the split below, which removes empty entries.
            if (IOUtilities.PathIsChild(folderParsingName, displayName, false, out string relativePath) ||
                IOUtilities.PathIsChild(folderDisplayName, displayName, false, out relativePath))
            {
                displayName = relativePath;
            }

            var idList = new ShellItemIdList();
            var folder = this;
            ShellItem item = null;

            // Splits only on Path.DirectorySeparatorChar, so another separator character stays
            // inside a name. Example: A\B\c.txt looks up A, which must be a folder, then B, which
            // must be a folder, then c.txt, which may be any item; the id list becomes [A, B,
            // c.txt].
            var names = displayName.Split([Path.DirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
            for (var index = 0; index < names.Length; index++)
            {
                var name = names[index];
                if (index == names.Length - 1)
                {
                    item = folder.GetItem(name);
                    if (item == null)
                    {
                        break;
                    }

                    idList.Add(item.Id);
                    break;
                }

                folder = folder.GetItem(name) as ShellFolder;
                if (folder == null)
                {
                    break;
                }

                idList.Add(folder.Id);
            }

            // The list is null only when an intermediate folder was not found. When just the last
            // name is missing, the method returns null but the list still holds the ids of the
            // folders it walked through.
            relativeIdList = folder == null ? null : idList;

            return item;
        }

        /// <summary>
        /// For a path-backed folder, it first tries to map the name onto the disk and builds the
        /// child chain with CreateFileSystemItem. eatenCharacters is reported as 0 in that case.
        /// When that is not possible, it delegates to the overload without a context, which returns
        /// false in this class.
        /// </summary>
        public virtual bool TryParseItem(ShellBindContext context, string displayName, out int eatenCharacters, out SFGAO attributes, out ShellItemIdList relativeIdList)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (displayName == null)
            {
                throw new ArgumentNullException(nameof(displayName));
            }

            var fileSystemPath = this.FileSystemPath;

            if (fileSystemPath != null)
            {
                FileSystemInfo info = null;
                try
                {
                    // If displayName is rooted, Path.Combine returns it unchanged. The PathIsChild
                    // check below then rejects any result that does not lie under this folder.
                    var path = Path.Combine(fileSystemPath, displayName);
                    path = IOUtilities.StripTerminatingPathSeparators(path);
                    // Under STGM_CREATE a FileInfo is used whether or not the file exists, so a
                    // name meant for creation still parses. Otherwise an existing directory is
                    // preferred over an existing file with the same path.
                    if (context.Mode.HasFlag(STGM.STGM_CREATE))
                    {
                        info = new FileInfo(path);
                    }
                    else
                    {
                        var directoryInfo = new DirectoryInfo(path);
                        if (directoryInfo.Exists)
                        {
                            info = directoryInfo;
                        }
                        else
                        {
                            var fileInfo = new FileInfo(path);
                            if (fileInfo.Exists)
                            {
                                info = fileInfo;
                            }
                        }
                    }
                }
                catch
                {
                    // Ignored.
                }

                if (info != null && IOUtilities.PathIsChild(fileSystemPath, info.FullName, false, out string relativePath))
                {
                    var item = this.CreateFileSystemItem(info, out relativeIdList);
                    eatenCharacters = 0;
                    attributes = item.Attributes;
                    return true;
                }
            }

            return this.TryParseItem(displayName, out eatenCharacters, out attributes, out relativeIdList);
        }

        /// <summary>
        /// Returns false with empty outputs in this class. Overrides provide parsing for folders
        /// that have no file system path.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual bool TryParseItem(string displayName, out int eatenCharacters, out SFGAO attributes, out ShellItemIdList relativeIdList)
        {
            if (displayName == null)
            {
                throw new ArgumentNullException(nameof(displayName));
            }

            eatenCharacters = 0;
            attributes = SFGAO.SFGAO_NONE;
            relativeIdList = null;
            return false;
        }

        /// <summary>
        /// Looks only at the last id of the list and its file system name. SHGDN_FORPARSING without
        /// SHGDN_INFOLDER asks for the full form, so the name is joined to FileSystemPath. Example:
        /// a.txt in C:\X gives C:\X\a.txt, while INFOLDER|FORPARSING gives a.txt. A folder with no
        /// path cannot produce the full form, so it yields null and false.
        /// </summary>
        public virtual bool TryGetDisplayName(ShellItemIdList relativeIdList, SHGDNF designName, out string displayName)
        {
            if (relativeIdList == null)
            {
                throw new ArgumentNullException(nameof(relativeIdList));
            }

            displayName = null;
            var id = relativeIdList.Last;
            if (id != null && id.TryGetFileSystemName(out displayName))
            {
                if (designName.HasFlag(SHGDNF.SHGDN_FORPARSING) && !designName.HasFlag(SHGDNF.SHGDN_INFOLDER))
                {
                    var fileSystemPath = this.FileSystemPath;
                    if (fileSystemPath != null)
                    {
                        displayName = Path.Combine(fileSystemPath, displayName);
                    }
                    else
                    {
                        displayName = null;
                    }
                }
            }

            return displayName != null;
        }

        /// <summary>
        /// Returns false in this class. Overrides can answer names for ids that are not file system
        /// ids.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual bool TryGetDisplayName(ShellItemIdList relativeIdList, out string displayName)
        {
            if (relativeIdList == null)
            {
                throw new ArgumentNullException(nameof(relativeIdList));
            }

            displayName = null;
            return false;
        }

        /// <summary>
        /// Takes the attributes from the file system data carried in the last id. Any other id
        /// gives SFGAO_NONE and false.
        /// </summary>
        public virtual bool TryGetAttributes(ShellItemIdList relativeIdList, out SFGAO attributes)
        {
            if (relativeIdList == null)
            {
                throw new ArgumentNullException(nameof(relativeIdList));
            }

            var shellItemId = relativeIdList.Last;
            if (shellItemId != null && shellItemId.TryGetFileSystemName(out _, out attributes))
            {
                return true;
            }

            attributes = SFGAO.SFGAO_NONE;
            return false;
        }

        /// <summary>
        /// No property values are supplied in this class. Overrides answer per id list and key.
        /// </summary>
        public virtual bool TryGetPropertyValue(ShellItemIdList relativeIdList, PropertyKey key, out object value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// May enumerate the folder twice. The first pass looks for a DisplayName match ignoring
        /// case; only if that finds nothing does a second, full enumeration match on ParsingName.
        /// The enumeration flags include hidden and super-hidden items so that those can be found
        /// by name. A null enumeration from the server yields null.
        /// </summary>
        protected virtual ShellItem GetItem(string displayName)
        {
            if (displayName == null)
            {
                throw new ArgumentNullException(nameof(displayName));
            }

            var options = new ShellItemEnumerationOptions
            {
                Types = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS | SHCONTF.SHCONTF_INCLUDEHIDDEN | SHCONTF.SHCONTF_FLATLIST | SHCONTF.SHCONTF_INCLUDESUPERHIDDEN,
            };

            return ShellFolderServer.EnumerateItems(this, options)?.FirstOrDefault(i => i.DisplayName.EqualsIgnoreCase(displayName))
                ?? ShellFolderServer.EnumerateItems(this, options)?.FirstOrDefault(i => i.ParsingName.EqualsIgnoreCase(displayName));
        }

        /// <summary>
        /// For a path-backed folder, only ids that carry a file system name can match. A missing
        /// folder directory gives null, and a child directory wins over a file with the same name.
        /// </summary>
        public virtual ShellItem GetItem(ShellItemId id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            var fileSystemPath = this.FileSystemPath;
            if (fileSystemPath != null)
            {
                if (id.TryGetFileSystemName(out string name))
                {
                    var folderDirectoryInfo = new DirectoryInfo(fileSystemPath);
                    if (!folderDirectoryInfo.Exists)
                    {
                        return null;
                    }

                    var fullName = Path.Combine(folderDirectoryInfo.FullName, name);
                    if (FileSystemEntry.DirectoryExistsByPath(fullName))
                    {
                        return this.CreateFileSystemFolder(id, fullName);
                    }

                    if (FileSystemEntry.FileExistsByPath(fullName))
                    {
                        return this.CreateFileSystemItem(id, fullName);
                    }
                }

                return null;
            }

            var options = new ShellItemEnumerationOptions
            {
                Types = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS | SHCONTF.SHCONTF_INCLUDEHIDDEN | SHCONTF.SHCONTF_FLATLIST | SHCONTF.SHCONTF_INCLUDESUPERHIDDEN,
            };

            // Folders without a path search their enumerated children. The first item whose id
            // passes EqualsOrSameBeginning against the requested id is returned.
            return ShellFolderServer.EnumerateItems(this, options)?.FirstOrDefault(i => i != null && i.Id != null && i.Id.EqualsOrSameBeginning(id));
        }

        /// <summary>
        /// Equivalent to ParseItem(path), so the same rules for empty input and for relative or
        /// absolute input apply.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ShellItem GetItemByPath(string path)
        {
            return this.ParseItem(path);
        }

        /// <summary>
        /// Creates new item objects for each level rather than looking up existing ones. Example:
        /// folder C:\X and info C:\X\A\b.txt give relative path A\b.txt. A folder is created for
        /// C:\X\A, then b.txt is created inside it from the FileInfo, and relativePidl becomes [A,
        /// b.txt]. An info outside this folder's FullParsingName throws ArgumentException.
        /// </summary>
        protected virtual ShellItem CreateFileSystemItem(FileSystemInfo info, out ShellItemIdList relativePidl)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            var fullDisplayName = this.FullParsingName;
            if (!IOUtilities.PathIsChild(fullDisplayName, info.FullName, false, out var relativePath))
            {
                throw new ArgumentException(null, nameof(info));
            }

            var directoryInfo = info as DirectoryInfo;
            var fileInfo = info as FileInfo;

            var idList = new ShellItemIdList();
            var folder = this;
            ShellItem item = null;

            var names = relativePath.Split([Path.DirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
            for (var index = 0; index < names.Length; index++)
            {
                if (index == names.Length - 1)
                {
                    item = directoryInfo != null ? folder.CreateFileSystemFolder(directoryInfo) : folder.CreateFileSystemItem(fileInfo);
                    if (item == null)
                    {
                        throw new InvalidOperationException();
                    }

                    idList.Add(item.Id);
                    break;
                }

                var name = names[index];
                fullDisplayName = Path.Combine(fullDisplayName, name);
                var subDirectoryInfo = new DirectoryInfo(fullDisplayName);
                // Intermediate levels go through the overridable CreateFileSystemFolder. An
                // override that returns something other than a ShellFolder ends the build with
                // InvalidOperationException, because no further level could be created under it.
                folder = folder.CreateFileSystemFolder(subDirectoryInfo) as ShellFolder;
                if (folder == null)
                {
                    throw new InvalidOperationException();
                }

                idList.Add(folder.Id);
            }

            relativePidl = folder == null ? null : idList;

            return item;
        }

        /// <summary>
        /// The id-and-path factory is used by GetItem(ShellItemId). The info-based factories are
        /// used by enumeration and by CreateFileSystemItem(info, out). Overriding both pairs keeps
        /// custom item types consistent.
        /// </summary>
        protected virtual ShellItem CreateFileSystemItem(ShellItemId fileSystemId, string fileSystemPath)
        {
            return new ShellItem(this, fileSystemId, fileSystemPath);
        }

        protected virtual ShellItem CreateFileSystemFolder(ShellItemId fileSystemId, string fileSystemPath)
        {
            return new ShellFolder(this, fileSystemId, fileSystemPath);
        }

        protected virtual ShellItem CreateFileSystemItem(FileInfo info)
        {
            return new ShellItem(this, info);
        }

        protected virtual ShellItem CreateFileSystemFolder(DirectoryInfo info)
        {
            return new ShellFolder(this, info);
        }

        /// <summary>
        /// The overloads here default to folders and files together, with the pattern * when none
        /// is given.
        /// </summary>
        protected IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(DirectoryInfo info)
        {
            return EnumerateFileSystemInfos(info, SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS, "*");
        }

        protected IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(DirectoryInfo info, SHCONTF options)
        {
            return EnumerateFileSystemInfos(info, options, "*");
        }

        protected IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(DirectoryInfo info, string searchPattern)
        {
            return EnumerateFileSystemInfos(info, SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS, searchPattern);
        }

        /// <summary>
        /// Because this is an iterator, the null check and the pattern default run at the first
        /// MoveNext, not when the method is called. A pattern that Nullify reduces to null becomes
        /// *.
        /// </summary>
        protected virtual IEnumerable<FileSystemInfo> EnumerateFileSystemInfos(DirectoryInfo info, SHCONTF options = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS, string searchPattern = null)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            searchPattern = Conversions.Nullify(searchPattern) ?? "*";

            // With both flags set, a single enumeration returns entries in the order the file
            // system gives them. With only one flag set, that kind is returned alone; with neither
            // flag, nothing is returned.
            if (options.HasFlag(SHCONTF.SHCONTF_FOLDERS) && options.HasFlag(SHCONTF.SHCONTF_NONFOLDERS))
            {
                foreach (var entry in info.EnumerateFileSystemInfos(searchPattern))
                {
                    yield return entry;
                }
            }
            else
            {
                if (options.HasFlag(SHCONTF.SHCONTF_FOLDERS))
                {
                    foreach (var entry in info.EnumerateDirectories(searchPattern))
                    {
                        yield return entry;
                    }
                }

                if (options.HasFlag(SHCONTF.SHCONTF_NONFOLDERS))
                {
                    foreach (var entry in info.EnumerateFiles(searchPattern))
                    {
                        yield return entry;
                    }
                }
            }
        }

        /// <summary>
        /// Lists every entry and filters by the FOLDERS and NONFOLDERS bits. Other bits in options,
        /// such as SHCONTF_INCLUDEHIDDEN, are not consulted here. If the directory does not exist
        /// when enumeration starts, nothing is yielded.
        /// </summary>
        protected virtual IEnumerable<ShellItem> EnumFileSystemItems(SHCONTF options)
        {
            var fileSystemPath = this.FileSystemPath;
            if (fileSystemPath != null)
            {
                var directoryInfo = new DirectoryInfo(fileSystemPath);
                if (!directoryInfo.Exists)
                {
                    yield break;
                }

                foreach (var info in this.EnumerateFileSystemInfos(directoryInfo))
                {
                    ShellItem item = null;
                    if (info is DirectoryInfo subDirectoryInfo)
                    {
                        if ((options & SHCONTF.SHCONTF_FOLDERS) == SHCONTF.SHCONTF_FOLDERS)
                        {
                            item = this.CreateFileSystemFolder(subDirectoryInfo);
                        }
                    }
                    else
                    {
                        if ((options & SHCONTF.SHCONTF_NONFOLDERS) == SHCONTF.SHCONTF_NONFOLDERS)
                        {
                            item = this.CreateFileSystemItem((FileInfo)info);
                        }
                    }

                    if (item != null)
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Yields children only for path-backed folders in this class. Folders that are not on disk
        /// must override this to have any children.
        /// </summary>
        public virtual IEnumerable<ShellItem> EnumItems(SHCONTF options)
        {
            var fileSystemPath = this.FileSystemPath;
            if (fileSystemPath != null)
            {
                foreach (var item in this.EnumFileSystemItems(options))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Resolves the canonical name through the property system. The column is then keyed by
        /// PropertyKey, just like the other overloads.
        /// </summary>
        protected ShellFolderColumn AddColumn(string canonicalName, SHCOLSTATE state = SHCOLSTATE.SHCOLSTATE_DEFAULT)
        {
            if (canonicalName == null)
            {
                throw new ArgumentNullException(nameof(canonicalName));
            }

            var p = PropertySystem.GetPropertyDescription(canonicalName);
            return this.AddColumn(p.PropertyKey, state);
        }

        protected ShellFolderColumn AddColumn(PropertyDescription property, SHCOLSTATE state = SHCOLSTATE.SHCOLSTATE_DEFAULT)
        {
            if (property == null)
            {
                throw new ArgumentNullException(nameof(property));
            }

            return this.AddColumn(property.PropertyKey, state);
        }

        /// <summary>
        /// ORs the requested state into whatever state the new column starts with.
        /// </summary>
        protected ShellFolderColumn AddColumn(PropertyKey key, SHCOLSTATE state = SHCOLSTATE.SHCOLSTATE_DEFAULT)
        {
            var column = new ShellFolderColumn(key);
            column.State |= state;
            this.AddColumn(column);
            return column;
        }

        /// <summary>
        /// Removing before adding keeps the list free of duplicate keys. Example: adding
        /// System.Size again after Initialize moves it from the third position to the last.
        /// </summary>
        protected virtual void AddColumn(ShellFolderColumn column)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }

            this.RemoveColumn(column);
            _columns.Add(column);
        }

        protected bool RemoveColumn(string canonicalName)
        {
            if (canonicalName == null)
            {
                throw new ArgumentNullException(nameof(canonicalName));
            }

            var key = PropertySystem.GetPropertyDescription(canonicalName).PropertyKey;
            return this.RemoveColumn(key);
        }

        /// <summary>
        /// Passes the found column to the virtual RemoveColumn(column), so an override sees every
        /// removal, including removals by key.
        /// </summary>
        protected bool RemoveColumn(PropertyKey key)
        {
            var c = _columns.FirstOrDefault(c => key == c.PropertyKey);
            if (c == null)
            {
                return false;
            }

            return this.RemoveColumn(c);
        }

        /// <summary>
        /// Matches by key first, so a different instance with the same key removes the stored
        /// column. If no key matches, it falls back to List.Remove, which uses the column's
        /// equality.
        /// </summary>
        protected virtual bool RemoveColumn(ShellFolderColumn column)
        {
            if (column == null)
            {
                throw new ArgumentNullException(nameof(column));
            }

            var index = _columns.FindIndex(c => c.PropertyKey == column.PropertyKey);
            if (index >= 0)
            {
                _columns.RemoveAt(index);
                return true;
            }

            return _columns.Remove(column);
        }

        /// <summary>
        /// Also removes the six columns added by Initialize. A subclass can call it after
        /// base.Initialize to start from an empty set.
        /// </summary>
        protected virtual void RemoveAllColumns()
        {
            _columns.Clear();
        }

        /// <summary>
        /// Each of these raisers is virtual. An override can act before or after the subscribers,
        /// or suppress the event entirely by not calling the base method.
        /// </summary>
        protected internal virtual void OnMergingContextMenu(object sender, MergingContextMenuEventArgs e)
        {
            this.MergingContextMenu?.Invoke(sender, e);
        }

        protected internal virtual void OnFileDialogEvent(object sender, FileDialogEventArgs e)
        {
            this.FileDialogEvent?.Invoke(sender, e);
        }

        protected internal virtual void OnManageColumnsEvent(object sender, ManageColumnsEventArgs e)
        {
            this.ManageColumns?.Invoke(sender, e);
        }

        protected internal virtual void OnGetDynamicColumnDetailsEvent(object sender, GetDynamicColumnDetailsEventArgs e)
        {
            this.GetDynamicColumnDetails?.Invoke(sender, e);
        }

        protected internal virtual void OnSelectAndEditItemEvent(object sender, SelectAndEditItemEventArgs e)
        {
            this.SelectAndEditItem?.Invoke(sender, e);
        }

        protected internal virtual void OnGetDataObjectEvent(object sender, GetDataObjectEventArgs e)
        {
            this.GetDataObject?.Invoke(sender, e);
        }

        protected internal virtual void OnGetOnDemandDataObjectEvent(object sender, GetOnDemandDataObjectEventArgs e)
        {
            this.GetOnDemandDataObject?.Invoke(sender, e);
        }

        protected internal virtual void OnGetDragDropParametersEvent(object sender, GetDragDropParametersEventArgs e)
        {
            this.GetDragDropParameters?.Invoke(sender, e);
        }

        protected internal virtual void OnGetNameMaxLengthEvent(object sender, GetNameMaxLengthEventArgs e)
        {
            this.GetNameMaxLength?.Invoke(sender, e);
        }

        protected internal virtual void OnGetFileDialogPropertiesEvent(object sender, GetFileDialogPropertiesEventArgs e)
        {
            this.GetFileDialogProperties?.Invoke(sender, e);
        }

        protected internal virtual void OnRefresh(object sender, EventArgs e)
        {
            this.Refresh?.Invoke(sender, e);
        }

        protected internal virtual void OnCommandQueryStatus(object sender, CommandQueryStatusEventArgs e)
        {
            this.CommandQueryStatus?.Invoke(sender, e);
        }

        protected internal virtual void OnCommandExec(object sender, CommandExecEventArgs e)
        {
            this.CommandExec?.Invoke(sender, e);
        }

        protected internal virtual void OnGetNameValidCharactersEvent(object sender, GetNameValidCharactersEventArgs e)
        {
            this.GetNameValidCharacters?.Invoke(sender, e);
        }

        protected internal virtual void OnGetFolderSettingsEvent(object sender, GetFolderSettingsEventArgs e)
        {
            this.GetFolderSettings?.Invoke(sender, e);
        }

        /// <summary>
        /// Does nothing in this class. Overrides react to the operation described by e.
        /// </summary>
        protected internal virtual void OnOperate(ShellOperationEventArgs e)
        {
        }

        /// <summary>
        /// Returns null in this class. Overrides return the bar to show.
        /// </summary>
        protected internal virtual InformationBar GetInformationBar()
        {
            return null;
        }

        /// <summary>
        /// This hook and HandleInformationBarMenu do nothing in this class. They are overridden
        /// together with GetInformationBar.
        /// </summary>
        protected internal virtual void CreateInformationBarMenu(InformationBar bar, ShellMenu menu)
        {
        }

        protected internal virtual void HandleInformationBarMenu(InformationBar bar, IntPtr hwndOwner, int id)
        {
        }
    }
}
