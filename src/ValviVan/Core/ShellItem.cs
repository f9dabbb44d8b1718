namespace ValviVan.Core
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using ValviVan.Core.Ipc;
	using ValviVan.Core.Utilities;
	using ValviVan.Core.WindowsPropertySystem;
	using ValviVan.Core.WindowsShell;
	using static ValviVan.Core.PropertyStore;
	using static ValviVan.Core.WindowsShell.SFGAO;

	/// <summary>
	/// Defines a base shell extension item.
	/// </summary>
	public class ShellItem : IWithIdList
	{
		/// <summary>
		/// Default item attributes: <see cref="SFGAO_CANLINK"/>, <see cref="SFGAO_STORAGE"/>, <see cref="SFGAO_HASPROPSHEET"/> and <see cref="SFGAO_STREAM"/>.
		/// </summary>
		public const SFGAO DefaultItemAttributes = SFGAO_CANLINK | SFGAO_STORAGE | SFGAO_HASPROPSHEET | SFGAO_STREAM;

		private string _fileSystemPath;
		private ObservableSet<AssociationElement> _associationElementList;
		private string _parsingName;

		/// <summary>
		/// Creates a new <see cref="ShellItem"/> instance based on its <see cref="ShellFolder"/> parent and
		/// <see cref="ShellItemId"/>.
		/// </summary>
		/// <param name="parent">The parent folder of this instance.</param>
		/// <param name="id">The ID of this instance.</param>
		/// <exception cref="ArgumentNullException"><paramref name="parent"/> is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="id"/> is <see langword="null"/>.</exception>
		public ShellItem(ShellFolder parent, ShellItemId id)
		{
			if (parent == null)
			{
				throw new ArgumentNullException(nameof(parent));
			}
			if (id == null)
			{
				throw new ArgumentNullException(nameof(id));
			}

			Parent = parent;
			// The item's ID list is the parent's ID list with this item's ID appended, so Id (the
			// last element) is the given id.
			IdList = new ShellItemIdList(parent.IdList, id);

			// Initialize is virtual and runs from the constructor, so an override sees
			// derived-class fields before the derived constructor body has set them.
			Initialize();
		}

		/// <summary>
		/// Creates a new <see cref="ShellItem"/> instance based on its <see cref="ShellFolder"/> parent and
		/// a GUID that is used as a key for a day-to-day identification.
		/// </summary>
		/// <param name="parent">The parent folder of this instance.</param>
		/// <param name="uniqueGuid">A unique GUID that will be used as the item key.</param>
		/// <exception cref="ArgumentNullException"><paramref name="parent"/> is <see langword="null"/>.</exception>
		public ShellItem(ShellFolder parent, Guid uniqueGuid)
		{
			if (parent == null)
			{
				throw new ArgumentNullException(nameof(parent));
			}
			if (parent.Root == null)
			{
				throw new ArgumentException("Parent has no root.", nameof(parent));
			}

			Parent = parent;
			// The ID list hangs off the root's ID list rather than the parent's, so a GUID-keyed
			// item is addressed from the root whatever folder it is created under.
			IdList = new ShellItemIdList(parent.Root.IdList, new GuidKeyShellItemId(uniqueGuid));

			Initialize();
		}

		/// <summary>
		/// Creates a new <see cref="ShellItem"/> instance based on its <see cref="ShellFolder"/> parent and
		/// a <see cref="FileInfo"/> instance used to build the <see cref="Id">item ID</see>.
		/// </summary>
		/// <param name="parent">The parent folder of this instance.</param>
		/// <param name="info">A file informaton instance used to build the <see cref="Id">item ID</see>.</param>
		/// <exception cref="ArgumentNullException"><paramref name="parent"/> is <see langword="null"/>.</exception>
		public ShellItem(ShellFolder parent, FileInfo info) :
			this(parent, ShellItemId.FromFileSystem(info))
		{
			// Set after the chained constructor has run Initialize, so the path setter can add
			// SFGAO_FILESYSTEM on top of the default attributes instead of having them
			// overwritten.
			FileSystemPath = info.FullName;
		}

		/// <summary>
		/// Creates a new <see cref="ShellItem"/> instance based on its <see cref="ShellFolder"/> parent and
		/// <see cref="ShellItemId"/>. It also keeps a reference to a <paramref name="fileSystemPath"/> which belongs
		/// to the local file system.
		/// </summary>
		/// <param name="parent">The parent folder of this instance.</param>
		/// <param name="fileSystemId">The ID of this instance.</param>
		/// <param name="fileSystemPath">Store a reference to a file system path. The file system path becomes part of
		/// the item's properties.</param>
		/// <exception cref="ArgumentNullException"><paramref name="parent"/> is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="fileSystemId"/> is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="fileSystemPath"/> is <see langword="null"/>.</exception>
		public ShellItem(ShellFolder parent, ShellItemId fileSystemId, string fileSystemPath) :
			this(parent, fileSystemId)
		{
			if (fileSystemPath == null)
			{
				throw new ArgumentNullException(nameof(fileSystemPath));
			}
			// Setting the path also replaces DisplayName with the file name part of the path and
			// re-runs InitializeFileSystem.
			FileSystemPath = fileSystemPath;
		}

		/// <summary>
		/// Only ShellFolder may use this constructor; it sets no Parent, so Parent stays null for
		/// the item built here.
		/// </summary>
		internal ShellItem(ShellItemIdList idList)
		{
			if (!(this is ShellFolder))
			{
				throw new InvalidOperationException();
			}

			IdList = idList;

			Initialize();
		}

		/// <summary>
		/// Allows a derived class to initialize properties related to the file system.
		/// </summary>
		protected virtual void InitializeFileSystem()
		{
			if (FileSystemPath == null)
			{
				return;
			}

			// Only adds the flag; clearing the path later does not remove SFGAO_FILESYSTEM here.
			Attributes |= SFGAO.SFGAO_FILESYSTEM;
		}

		/// <summary>
		/// Allows a derived class to initialize properties and collections.
		/// </summary>
		protected virtual void Initialize()
		{
			// The set must exist before the Add calls below, and the handler is attached first so
			// those Adds also raise it.
			_associationElementList = new ObservableSet<AssociationElement>();
			_associationElementList.PropertyChanged += OnAssociationElementListChanged;

			CanBeCached = true;
			// Every property accessor goes through PropertyStore, so it must be created before any
			// attribute, date or name is set below.
			PropertyStore = CreatePropertyStore();
			if (PropertyStore == null)
			{
				throw new InvalidOperationException();
			}

			// Non-folders get the defaults; folders replace them entirely, so a folder has no
			// SFGAO_STREAM or SFGAO_STORAGE.
			Attributes = DefaultItemAttributes;
			var isFolder = this is ShellFolder;
			if (this is ShellFolder)
			{
				Attributes = SFGAO_CANLINK | SFGAO_HASPROPSHEET | SFGAO_FOLDER | SFGAO_HASSUBFOLDER | SFGAO_BROWSABLE | SFGAO_STORAGEANCESTOR;
			}

			// Star is always present, so AssociationElementList is never empty after
			// initialization; folders also get Folder.
			AssociationElementList.Add(AssociationElement.Star);
			if (isFolder)
			{
				AssociationElementList.Add(AssociationElement.Folder);
			}

			// These write DateTime.MinValue into the store, which is also the default the getters
			// return when no value is found.
			DateModified = DateTime.MinValue;
			DateCreated = DateTime.MinValue;
			DateAccessed = DateTime.MinValue;

			// The browse content view shows only the display name, with its label hidden.
			SetPropertyValue(System.LayoutPattern.ContentViewModeForBrowse, "delta");
			var propertyDescriptionList = new PropertyDescriptionList(
				PROPDESC_VIEW_FLAGS.PDVF_HIDELABEL,
				new[] { System.ItemNameDisplay });
			SetPropertyValue(System.PropList.ContentViewModeForBrowse, propertyDescriptionList);
		}

		/// <summary>
		/// Gets a parent <see cref="ShellFolder"/> for this <see cref="ShellItem"/>. The root folder may
		/// be the parent of another folder.
		/// </summary>
		public ShellFolder Parent { get; }

		/// <summary>
		/// Gets the ID list for this <see cref="ShellItem"/> instance.
		/// </summary>
		public ShellItemIdList IdList { get; }

		/// <summary>
		/// Gets the ID for this <see cref="ShellItem"/> instance.
		/// </summary>
		public ShellItemId Id => IdList?.Last;

		/// <summary>
		/// Gets a property store. Property values are identified by a <see cref="PropertyDescription"/>.
		/// </summary>
		protected internal PropertyStore PropertyStore { get; private set; }

		/// <summary>
		/// Specifies whether caching is allowed for this item when a view is refreshed.
		/// </summary>
		public virtual bool CanBeCached { get; protected set; }

		/// <summary>
		/// Specifies a thumbnail to use as an icon for the <see cref="ShellItem"/> based on its
		/// attributes.
		/// </summary>
		public virtual ShellThumbnail Thumbnail { get; protected set; }

		/// <summary>
		/// Specifies whether properties related to the file system identified by <see cref="FileSystemPath"/>
		/// are read from the Windows Shell.
		/// </summary>
		public virtual bool ReadPropertiesFromShell { get; protected set; } = false;

		/// <summary>
		/// Creates a property store. This method is called internally during initialization. If a derived class
		/// requires a different <see cref="PropertyStore"/>, this method can be overridden.
		/// </summary>
		/// <returns>A <see cref="PropertyStore"/> instance.</returns>
		protected virtual PropertyStore CreatePropertyStore()
		{
			return new PropertyStore();
		}

		/// <summary>
		/// Gets an URI related to the file system path.
		/// </summary>
		/// <param name="flags">URI parse rules and relative stuff.</param>
		/// <returns>An URI representation or <see langword="null"/> if <see cref="FileSystemPath"/> is
		/// <see langword="null"/>.</returns>
		public virtual Uri GetUri(out URI_CREATE_FLAGS flags)
		{
			var fileSystemPath = FileSystemPath;
			if (fileSystemPath == null)
			{
				flags = URI_CREATE_FLAGS.Uri_CREATE_NONE;
				return null;
			}

			flags = URI_CREATE_FLAGS.Uri_CREATE_NONE;
			// On failure TryCreate leaves the result null, so a rooted path that is not a valid
			// absolute URI also yields null.
			Uri.TryCreate(fileSystemPath, UriKind.Absolute, out var result2);
			return result2;
		}

		/// <summary>
		/// Gets a shell content based on the file system path. By default, this method returns a
		/// <see cref="FileShellContent"/> instance. If <see cref="FileSystemPath"/> returns <see langword="null"/>,
		/// this method returns <see langword="null"/>.
		/// </summary>
		/// <returns>A <see cref="ShellContent"/> instance or <see langword="null"/>.</returns>
		public virtual ShellContent GetContent()
		{
			var fileSystemPath = FileSystemPath;
			if (fileSystemPath == null)
			{
				return null;
			}

			return new FileShellContent(fileSystemPath);
		}

		/// <summary>
		/// Gets the shell content or <see langword="null"/> if there is no content.
		/// </summary>
		/// <param name="content">A <see cref="ShellContent"/> instance or <see langword="null"/>.</param>
		/// <returns>An HRESULT value indicating success or error.</returns>
		public virtual int TryGetContent(out ShellContent content)
		{
			content = GetContent();
			if (content == null)
			{
				// Returned when there is no content, which is always the case when FileSystemPath
				// is null and GetContent is not overridden.
				return unchecked((int)0x80070002);
			}

			return 0;
		}

		/// <summary>
		/// Gets the file system path of this item or <see langword="null"/> if this is a virtual item.
		/// </summary>
		public virtual string FileSystemPath
		{
			get => _fileSystemPath;
			protected set
			{
				// Nullify turns the value into null when it counts as empty, so an empty path is
				// stored as null and the item is treated as virtual.
				var sanitized = Conversions.Nullify(value);
				if (sanitized == _fileSystemPath)
				{
					// Setting the same path again does nothing: the display name is not reset and
					// InitializeFileSystem is not called again.
					return;
				}
				// Only rooted paths are accepted; a relative path such as "a\b.txt" throws, while
				// "C:\a\b.txt" is kept.
				if (sanitized != null && !Path.IsPathRooted(sanitized))
				{
					throw new ArgumentException(null, nameof(value));
				}

				_fileSystemPath = sanitized;

				// The display name must be updated.
				if (_fileSystemPath != null)
				{
					// For "C:\docs\report.txt" the display name becomes "report.txt"; setting the
					// path to null leaves the display name unchanged.
					DisplayName = Path.GetFileName(_fileSystemPath);
				}

				InitializeFileSystem();
			}
		}

		/// <summary>
		/// Gets the file name.
		/// </summary>
		public virtual string FileName
		{
			get => GetNullifiedPropertyValue(System.FileName);
			protected set => SetPropertyValue(System.FileName, value);
		}

		/// <summary>
		/// Gets a parsing name used to find a child item. If <see cref="FileSystemPath"/> is set, the file name is returned;
		/// otherwise the parsing name that was set or, ultimately, the display name.
		/// </summary>
		public virtual string ParsingName
		{
			get
			{
				var fileSystemPath = FileSystemPath;
				if (fileSystemPath != null)
				{
					// A file-system path wins over any parsing name that was set:
					// "C:\docs\report.txt" parses as "report.txt".
					return Path.GetFileName(fileSystemPath);
				}

				return _parsingName ?? DisplayName;
			}
			internal set => _parsingName = value;
		}

		/// <summary>
		/// Gets the full path for <see cref="ParsingName"/>.
		/// </summary>
		public virtual string FullParsingName => FileSystemPath ?? IOUtilities.PathCombineNoCheck(Parent?.FullParsingName, ParsingName);

		/// <summary>
		/// Gets the full path for <see cref="DisplayName"/>.
		/// </summary>
		public virtual string FullDisplayName => IOUtilities.PathCombineNoCheck(Parent?.FullDisplayName, DisplayName);

		/// <summary>
		/// Gets a display name to use with user interface.
		/// </summary>
		public virtual string DisplayName
		{
			get => GetNullifiedPropertyValue(System.ItemNameDisplay);
			protected internal set => SetPropertyValue(System.ItemNameDisplay, value);
		}

		/// <summary>
		/// Gets a value indicating how the user will perceive this <see cref="ShellItem"/>. The value is a PERCEIVED
		/// enumeration value. If <see cref="ItemType"/> is set, it makes use of it to lookup for a perceived value;
		/// otherwise it returns <see cref="WindowsShell.PERCEIVED.PERCEIVED_TYPE_FOLDER"/> for a folder and
		/// <see cref="WindowsShell.PERCEIVED.PERCEIVED_TYPE_DOCUMENT"/> for other items.
		/// </summary>
		public virtual PERCEIVED Perceived
		{
			get
			{
				// This is the fallback used only when ItemType is null, empty or whitespace.
				PERCEIVED result = IsFolder ? PERCEIVED.PERCEIVED_TYPE_FOLDER : PERCEIVED.PERCEIVED_TYPE_DOCUMENT;

				var itemType = ItemType;

				if (!string.IsNullOrWhiteSpace(itemType))
				{
					result = ShellUtilities.GetPerceivedType(itemType);
					return result;
				}

				return result;
			}
		}

		/// <summary>
		/// Gets the list of kinds for this item.
		/// </summary>
		public virtual IEnumerable<string> KindList
		{
			get
			{
				// Folders always report just "folder", whatever their ItemType.
				if (IsFolder)
				{
					yield return "folder";
				}
				else
				{
					var itemType = ItemType;

					if (!string.IsNullOrWhiteSpace(itemType))
					{
						var kindList = ShellUtilities.GetKinds(itemType);
						// An item type with no known kinds falls back to "document", as does an
						// empty item type.
						if (kindList.Count > 0)
						{
							foreach (var kind in kindList)
							{
								yield return kind;
							}
							yield break;
						}
					}

					yield return "document";
				}
			}
		}

		/// <summary>
		/// Gets a collection used to register a handler. The following strings can be used
		/// for a proper integration with the Windows Shell:
		/// <list type="bullet">
		/// <item><description><c>*</c> for default system behaviour.</description></item>
		/// <item><description><c>.extension</c> for any MIME item (e.g., <c>.jpg</c>, <c>.mp3</c>, etc).</description></item>
		/// <item><description><c>VIDEO</c> for video files.
		/// Other perceived types include: <c>UNSPECIFIED</c>, <c>FOLDER</c>, <c>TEXT</c>, <c>IMAGE</c>, <c>AUDIO</c> and <c>COMPRESSED</c>.
		/// </description></item>
		/// <item><description><c>DriveFixed</c> to identify fixed drives.</description></item>
		/// <item><description><c>Drive</c> to identify drives in general.</description></item>
		/// <item><description><c>Folder</c> to define this as a folder.</description></item>
		/// <item><description><c>Directory</c> to define this as a direcotry (e.g., a file system folder).</description></item>
		/// <item><description><c>AllFilesystemObjects</c> to define this as a file or folder.</description></item>
		/// </list>
		/// </summary>
		public virtual ISet<AssociationElement> AssociationElementList => _associationElementList;

		/// <summary>
		/// Gets the file size in bytes.
		/// </summary>
		public virtual long Size
		{
			get => GetPropertyValue(System.Size, 0L);
			protected set => SetPropertyValue(System.Size, value);
		}

		/// <summary>
		/// Gets the file name extension or general type description.
		/// </summary>
		public virtual string ItemType
		{
			// ItemType never returns null here, since string.Empty is the default; Perceived and
			// KindList rely on the whitespace test instead.
			get => GetPropertyValue(System.ItemType, string.Empty);
			protected set => SetPropertyValue(System.ItemType, value);
		}

		/// <summary>
		/// Gets when this item was last written to.
		/// </summary>
		public virtual DateTime DateModified
		{
			get => GetPropertyValue(System.DateModified, DateTime.MinValue);
			protected set => SetPropertyValue(System.DateModified, value);
		}

		/// <summary>
		/// Gets when this item was created.
		/// </summary>
		public virtual DateTime DateCreated
		{
			get => GetPropertyValue(System.DateCreated, DateTime.MinValue);
			protected set => SetPropertyValue(System.DateCreated, value);
		}

		/// <summary>
		/// Gets when this item was accessed (see <see cref="FileSystemInfo.LastAccessTime"/>).
		/// </summary>
		public virtual DateTime DateAccessed
		{
			get => GetPropertyValue(System.DateAccessed, DateTime.MinValue);
			protected set => SetPropertyValue(System.DateAccessed, value);
		}

		/// <summary>
		/// Gets or sets the item's attributes. The following properties can be set by default: <see cref="SFGAO_HIDDEN"/> for
		/// <see cref="IsHidden"/>, <see cref="SFGAO_PLACEHOLDER"/> for <see cref="IsPlaceholder"/>
		/// <see cref="SFGAO_CANRENAME"/> for <see cref="CanRename"/>, <see cref="SFGAO_CANCOPY"/> for
		/// <see cref="CanCopy"/>, <see cref="SFGAO_CANDELETE"/> for <see cref="CanDelete"/>,
		/// <see cref="SFGAO_CANLINK"/> for <see cref="CanLink"/>, <see cref="SFGAO_CANMOVE"/> for <see cref="CanMove"/>,
		/// <see cref="SFGAO_HASPROPSHEET"/> for <see cref="HasPropertySheet"/>, <see cref="SFGAO_FOLDER"/> for
		/// <see cref="IsFolder"/>, <see cref="SFGAO_DROPTARGET"/> for <see cref="IsDropTarget"/> and <see cref="SFGAO_CANPASTE"/> for
		/// <see cref="CanPaste"/>.
		/// If no attribute can be found, <see cref="SFGAO_NONE"/> is returned.
		/// </summary>
		public virtual SFGAO Attributes
		{
			// Returns SFGAO_NONE when no value is found. When FileSystemPath is set, the value
			// read comes from TryGetFileSystemValue, which adds file-system flags to what is
			// stored.
			get => GetPropertyValue(System.SFGAOFlags, SFGAO_NONE);
			protected set => SetPropertyValue(System.SFGAOFlags, value);
		}

		/// <summary>
		/// Gets a value indicating whether this item should be hidden in the user interface
		/// (removes <see cref="SFGAO_HIDDEN"/> from <see cref="Attributes"/>).
		/// </summary>
		public bool IsHidden
		{
			// Flag setters below read Attributes, change one bit and write it back. With a path,
			// the read value already holds the file-system flags, so those flags then end up in
			// the store.
			get => (Attributes & SFGAO_HIDDEN) == SFGAO_HIDDEN;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_HIDDEN;
				}
				else
				{
					Attributes &= ~SFGAO_HIDDEN;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether only details available on the <see cref="ShellItemIdList"/> are
		/// returned (removes <see cref="SFGAO_PLACEHOLDER"/>).
		/// </summary>
		public bool IsPlaceholder
		{
			get => (Attributes & SFGAO_PLACEHOLDER) == SFGAO_PLACEHOLDER;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_PLACEHOLDER;
				}
				else
				{
					Attributes &= ~SFGAO_PLACEHOLDER;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether renaming an item is possible
		/// (removes <see cref="SFGAO_CANRENAME"/>).
		/// </summary>
		public bool CanRename
		{
			get => (Attributes & SFGAO_CANRENAME) == SFGAO_CANRENAME;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_CANRENAME;
				}
				else
				{
					Attributes &= ~SFGAO_CANRENAME;
				}
			}
		}

		/// <summary>
		/// Sets a value indicating whether this item can be pasted (combines <see cref="CanMove"/>, <see cref="CanCopy"/> and
		/// <see cref="IsDropTarget"/>).
		/// </summary>
		public bool CanPaste
		{
			// True only when all three flags are set; setting it writes the same value to all
			// three.
			get => CanMove && CanCopy && IsDropTarget;
			set
			{
				CanMove = value;
				CanCopy = value;
				IsDropTarget = value;
			}
		}

		/// <summary>
		/// Sets a value indicating whether copy is allowed (removes <see cref="SFGAO_CANCOPY"/>).
		/// </summary>
		public bool CanCopy
		{
			get => (Attributes & SFGAO_CANCOPY) == SFGAO_CANCOPY;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_CANCOPY;
				}
				else
				{
					Attributes &= ~SFGAO_CANCOPY;
				}
			}
		}

		/// <summary>
		/// Sets a value indicating whether deletion is allowed (removes
		/// <see cref="SFGAO_CANDELETE"/>).
		/// </summary>
		public bool CanDelete
		{
			get => (Attributes & SFGAO_CANDELETE) == SFGAO_CANDELETE;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_CANDELETE;
				}
				else
				{
					Attributes &= ~SFGAO_CANDELETE;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the object can be linked (removes
		/// <see cref="SFGAO_CANLINK"/>).
		/// </summary>
		public bool CanLink
		{
			get => (Attributes & SFGAO_CANLINK) == SFGAO_CANLINK;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_CANLINK;
				}
				else
				{
					Attributes &= ~SFGAO_CANLINK;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether this item can be moved (removes
		/// <see cref="SFGAO_CANMOVE"/>).
		/// </summary>
		public bool CanMove
		{
			get => (Attributes & SFGAO_CANMOVE) == SFGAO_CANMOVE;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_CANMOVE;
				}
				else
				{
					Attributes &= ~SFGAO_CANMOVE;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether a property sheet (dialog box) can be displayed
		/// for the selected item (removes <see cref="SFGAO_HASPROPSHEET"/>).
		/// </summary>
		public bool HasPropertySheet
		{
			get => (Attributes & SFGAO_HASPROPSHEET) == SFGAO_HASPROPSHEET;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_HASPROPSHEET;
				}
				else
				{
					Attributes &= ~SFGAO_HASPROPSHEET;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the item is a drop target (removes <see cref="SFGAO_DROPTARGET"/>).
		/// </summary>
		public bool IsDropTarget
		{
			get => (Attributes & SFGAO_DROPTARGET) == SFGAO_DROPTARGET;
			protected set
			{
				if (value)
				{
					Attributes |= SFGAO_DROPTARGET;
				}
				else
				{
					Attributes &= ~SFGAO_DROPTARGET;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the item is a folder.
		/// </summary>
		public bool IsFolder => (Attributes & SFGAO_FOLDER) == SFGAO_FOLDER;

		/// <summary>
		/// Attempts to retrieve the <see cref="PropertyKey"/> from the item's <see cref="PropertyStore"/>.
		/// Keys are always available in the same order which they are created internally by derived
		/// classes.
		/// </summary>
		/// <param name="index">An index to the <see cref="PropertyKey"/>.</param>
		/// <param name="key">The property key to retrieve.</param>
		/// <returns><see langword="true"/> if the retrieval was successful, <see langword="false"/> otherwise.</returns>
		public virtual bool TryGetPropertyAt(int index, out PropertyKey key)
		{
			// Only reaches keys held in the store itself, not values computed in
			// TryGetPropertyValue.
			return PropertyStore.TryGetAt(index, out key);
		}

		/// <summary>
		/// Gets the index to a given property key into its <see cref="PropertyStore"/>. The index
		/// matches the position the given key was added by derived classes.
		/// </summary>
		/// <param name="key">The property key.</param>
		/// <returns>The index to the property key.</returns>
		public virtual int GetPropertyIndex(PropertyKey key)
		{
			return PropertyStore.GetIndex(key);
		}

		/// <summary>
		/// Specifies whether the property can be written.
		/// </summary>
		/// <param name="key">The property key.</param>
		/// <returns><see langword="true"/> if the property can be written, <see langword="false"/>
		/// otherwise.</returns>
		public virtual bool IsPropertyWritable(PropertyKey key)
		{
			return PropertyStore.IsWritable(key);
		}

		/// <summary>
		/// Sets the property value.
		/// </summary>
		/// <param name="key">The property key.</param>
		/// <param name="value">The property value.</param>
		public virtual void SetPropertyValue(PropertyKey key, object value)
		{
			// Only the store is written; a path-backed key such as DateModified is still read from
			// the file system first, so a value set here for it is hidden while the path gives a
			// value.
			PropertyStore.SetValue(key, value);
		}

		/// <summary>
		/// Sets the property value.
		/// </summary>
		/// <param name="property">The property.</param>
		/// <param name="value">The property value.</param>
		/// <exception cref="ArgumentNullException"><paramref name="property"/> is <see langword="null"/>.</exception>
		public void SetPropertyValue(PropertyDescription property, object value)
		{
			if (property == null)
			{
				throw new ArgumentNullException(nameof(property));
			}
			SetPropertyValue(property.PropertyKey, value);
		}

		/// <summary>
		/// Commits changes in the property store. It does not apply changes in the file system entry.
		/// </summary>
		public virtual void CommitProperties()
		{
			PropertyStore.Commit();
		}

		/// <summary>
		/// Handles SFGAO when <see cref="FileSystemPath"/> is not <see langword="null"/>. This method is called from
		/// <see cref="TryGetFileSystemValue(PropertyKey,out object)"/>.
		/// </summary>
		/// <param name="attributes">Attributes generated automatically from the derived <see cref="ShellItem"/> instance.</param>
		/// <returns>A set of SFGAO flags.</returns>
		protected virtual SFGAO HandleFileSystemSFGAO(SFGAO attributes)
		{
			return attributes;
		}

		/// <summary>
		/// Tries to get a value from the file system path, if any.
		/// </summary>
		/// <param name="key">The property key.</param>
		/// <param name="value">When this method returns, contains the property value or <see langword="null"/>.</param>
		/// <returns><see langword="true"/> if the value exists, <see langword="false"/> otherwise.</returns>
		protected virtual bool TryGetFileSystemValue(PropertyKey key, out object value)
		{
			value = null;

			var fileSystemPath = FileSystemPath;
			if (fileSystemPath == null)
			{
				return false;
			}

			if (key == System.SFGAOFlags)
			{
				// Starts from the attributes stored for the item, so flags set through the
				// properties above stay and file-system flags are added on top.
				var attributes = PropertyStore.GetValue(key, SFGAO_NONE);
				attributes |= SFGAO_FILESYSTEM;
				if (this is ShellFolder)
				{
					attributes |= SFGAO_FILESYSANCESTOR;
				}

				var fileAttributes = FileSystemEntry.GetAttributesByPath(fileSystemPath);
				// An attribute value of zero is treated as "nothing to add", and the stored flags
				// are returned unchanged.
				if (fileAttributes != 0)
				{
					var delta = ShellUtilities.FromAttributes(fileAttributes);
					attributes |= delta;
				}

				// This is the only call to HandleFileSystemSFGAO, and it happens only for
				// path-backed items.
				value = HandleFileSystemSFGAO(attributes);
				return true;
			}

			if (key == PropertyStore.Moniker)
			{
				if (IOUtilities.FileExists(fileSystemPath))
				{
					value = fileSystemPath;
				}
				else
				{
					// A missing file gives back an error code as an int instead of a path, so
					// callers must check the value's type.
					value = unchecked((int)0x80070002);
				}
				return true;
			}

			if (key == System.DateModified)
			{
				var result = IOUtilities.PathGetLastWriteTime(fileSystemPath);
				if (result.HasValue)
				{
					// When the date cannot be read the method returns false, so the store's value
					// (DateTime.MinValue after Initialize) is used instead.
					value = result;
					return true;
				}
				return false;
			}

			if (key == System.DateCreated)
			{
				var result = IOUtilities.PathGetCreationTime(fileSystemPath);
				if (result.HasValue)
				{
					value = result;
					return true;
				}
				return false;
			}

			if (key == System.DateAccessed)
			{
				var result = IOUtilities.PathGetLastAccessTime(fileSystemPath);
				if (result.HasValue)
				{
					value = result;
					return true;
				}
				return false;
			}

			if (key == System.Size)
			{
				// Folders never get a size from the file system; their Size falls through to the
				// store.
				if (!IsFolder)
				{
					var result = IOUtilities.PathGetSize(fileSystemPath);
					if (result.HasValue)
					{
						value = result.Value;
						return true;
					}
				}
				return false;
			}

			if (key == System.PerceivedType)
			{
				// For a file this uses the path's extension. An earlier branch handles
				// PerceivedType first, so the later PerceivedType check in this method is never
				// reached.
				value = IsFolder ? PERCEIVED.PERCEIVED_TYPE_FOLDER : ShellUtilities.GetPerceivedType(Path.GetExtension(fileSystemPath));
				return true;
			}

			if (key == System.ItemType)
			{
				// For a file the type is its extension with the dot, such as ".txt"; with no
				// extension it is an empty string, and that is still returned as found.
				value = IsFolder ? "Directory" : Path.GetExtension(fileSystemPath);
				return true;
			}

			if (key == System.FileName)
			{
				value = Path.GetFileName(fileSystemPath);
				return true;
			}

			if (key == System.FileAttributes)
			{
				var result = IOUtilities.PathGetAttributes(fileSystemPath);
				if (result != null)
				{
					value = result;
					return true;
				}
				return false;
			}

			if (key == System.FileExtension)
			{
				value = Path.GetExtension(fileSystemPath);
				return true;
			}

			if (key == System.PerceivedType)
			{
				value = Perceived;
				return true;
			}

			if (key == System.Kind)
			{
				value = KindList;
				return true;
			}

			if (key == PropertyStore.FileSystemPath)
			{
				value = fileSystemPath;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Allows a derived class to append menu items to the menu that is displayed when right-clicking an item.
		/// </summary>
		/// <param name="folder">The parent <see cref="ShellFolder"/> that has created this <see cref="ShellItem"/> instance.</param>
		/// <param name="items">A readonly list to zero or more items involved in the event.</param>
		/// <param name="existingMenu">A readonly <see cref="ShellMenu"/> instance that represents the menu (or windows context menu) with existing menu items.</param>
		/// <param name="appendMenu">The <see cref="ShellMenu"/> instance to append items to. A derived class will
		/// normally append items here.</param>
		protected internal virtual void MergeContextMenuTop(ShellFolder folder, IReadOnlyList<ShellItem> items, ShellMenu existingMenu, ShellMenu appendMenu)
		{
		}

		/// <summary>
		/// Allows a derived class to append item to the bottom part of the menu that is displayed for a specific item.
		/// </summary>
		/// <param name="folder">The parent <see cref="ShellFolder"/> that has created this <see cref="ShellItem"/> instance.</param>
		/// <param name="items">A readonly list to zero or more items involved in the event.</param>
		/// <param name="existingMenu">A readonly <see cref="ShellMenu"/> instance that represents the menu (or windows context menu) with existing menu items.</param>
		/// <param name="appendMenu">The <see cref="ShellMenu"/> instance to append items to. A derived class will
		/// normally append items here.</param>
		protected internal virtual void MergeContextMenuBottom(ShellFolder folder, IReadOnlyList<ShellItem> items, ShellMenu existingMenu, ShellMenu appendMenu)
		{
		}

		/// <summary>
		/// Merges a custom context menu.
		/// </summary>
		/// <param name="folder">The parent <see cref="ShellFolder"/> that has created this <see cref="ShellItem"/> instance.</param>
		/// <param name="items">A readonly list to zero or more items involved in the event.</param>
		/// <param name="existingMenu">A readonly <see cref="ShellMenu"/> instance that represents the menu (or windows context menu) with existing menu items.</param>
		/// <param name="appendMenu">The <see cref="ShellMenu"/> instance to append items to. A derived class will
		/// normally append items here.</param>
		protected internal virtual void MergeContextMenu(ShellFolder folder, IReadOnlyList<ShellItem> items, ShellMenu existingMenu, ShellMenu appendMenu)
		{
		}

		/// <summary>
		/// Allows a derived class to prevent showing the default context menu.
		/// </summary>
		/// <param name="hwndOwner">A window handle representing the owner of this window.</param>
		/// <param name="items">A readonly list to zero or more items involved in the event.</param>
		/// <returns><see langword="true"/> to show the default context menu; otherwise, <see langword="false"/> to skip it. The default is <see langword="true"/>.</returns>
		protected internal virtual bool ShowDefaultContextMenu(IntPtr hwndOwner, IReadOnlyList<ShellItem> items)
		{
			return true;
		}

		/// <summary>
		/// Allows a derived class to add or remove mask based on the user interface it is displaying. By default, this method returns
		/// the supplied <paramref name="flags"/> parameter.
		/// </summary>
		/// <param name="folder">The parent <see cref="ShellFolder"/> that has created this <see cref="ShellItem"/> instance.</param>
		/// <param name="hwndOwner">A window handle representing the owner of this window.</param>
		/// <param name="items">A readonly list to zero or more items involved in the event.</param>
		/// <param name="flags"><see cref="CMF"/> flags informing the current display of context menu items.</param>
		/// <returns>An aggregate of <see cref="CMF"/> informing about the displaying menu or command.</returns>
		protected internal virtual CMF ModifyContextMenuFlags(ShellFolder folder, IntPtr hwndOwner, IReadOnlyList<ShellItem> items, CMF flags)
		{
			return flags;
		}

		/// <summary>
		/// Merges a view menu.
		/// </summary>
		/// <param name="folder">The parent <see cref="ShellFolder"/> that has created this <see cref="ShellItem"/> instance.</param>
		/// <param name="existingMenu">The existing context menu.</param>
		/// <param name="appendMenu">A menu to be appended.</param>
		protected internal virtual void MergeViewMenu(ShellFolder folder, ShellMenu existingMenu, ShellMenu appendMenu)
		{
		}

		/// <summary>
		/// Unmerges a view menu after a <see cref="MergeViewMenu(ShellFolder, ShellMenu, ShellMenu)"/>.
		/// </summary>
		/// <param name="folder">The parent <see cref="ShellFolder"/> that has created this <see cref="ShellItem"/> instance.</param>
		/// <param name="existingMenu">The existing context menu.</param>
		/// <param name="appendMenu">A menu to be appended.</param>
		protected internal virtual void UnmergeViewMenu(ShellFolder folder, ShellMenu existingMenu, ShellMenu appendMenu)
		{
		}

		/// <summary>
		/// Maps a string command or menu ID.
		/// </summary>
		/// <param name="folder">The parent <see cref="ShellFolder"/> that has created this <see cref="ShellItem"/>
		/// instance.</param>
		/// <param name="hwndOwner">A window handle representing the owner of this window.</param>
		/// <param name="command">The command to map into a Windows Shell standard command.</param>
		/// <param name="inputId">The menu item ID.</param>
		/// <returns><see langword="true"/> if the command is mapped, <see langword="false"/> otherwise.</returns>
		protected internal virtual bool MapContextMenuCommand(ShellFolder folder, IntPtr hwndOwner, string command, ref int inputId)
		{
			return false;
		}

		/// <summary>
		/// Tries to get a property value converted into <typeparamref name="T"/>.
		/// </summary>
		/// <typeparam name="T">The type to convert the value into.</typeparam>
		/// <param name="key">The key.</param>
		/// <param name="value">When this method returns, contains the converted value.</param>
		/// <param name="provider">Provider to use as the formatting culture.</param>
		/// <returns><see langword="true"/> if the value exists and was converted, <see langword="false"/> otherwise.</returns>
		public bool TryGetPropertyValue<T>(PropertyKey key, out T value, IFormatProvider provider = null)
		{
			if (!TryGetPropertyValue(key, out var rawValue))
			{
				value = default(T);
				return false;
			}

			return Conversions.TryChangeType<T>(rawValue, provider, out value);
		}

		/// <summary>
		/// Tries to get a property value, first from the file system path, then from the property store,
		/// and finally from values computed for this item.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">When this method returns, contains the property value.</param>
		/// <returns><see langword="true"/> if the value exists, <see langword="false"/> otherwise.</returns>
		public virtual bool TryGetPropertyValue(PropertyKey key, out object value)
		{
			var fileSystemPath = FileSystemPath;
			// Precedence: file-system values first, then stored values, then the computed
			// fallbacks below. A value in the store never overrides a value read from the file
			// system.
			if (fileSystemPath != null && TryGetFileSystemValue(key, out value))
			{
				return true;
			}

			if (PropertyStore.TryGetValue(key, out value))
			{
				return true;
			}

			if (key == System.ItemNameDisplay && Id is KeyShellItemId keyId)
			{
				// A key-based ID with no stored display name shows its key value as text; an empty
				// result counts as not found.
				value = Conversions.Nullify(string.Format("{0}", keyId.Value));
				return value != null;
			}

			if (key == System.PerceivedType)
			{
				value = Perceived;
				return true;
			}

			if (key == System.Kind)
			{
				value = KindList;
				return true;
			}

			if (key == PropertyStore.SupportsIStream)
			{
				value = Attributes.HasFlag(SFGAO_STREAM);
				return true;
			}

			if (key == PropertyStore.AssociationElements)
			{
				var elements = AssociationElementList;
				// A non-folder with no ProgID element gets ProgID and system elements built from
				// its item type on a copy; the item's own set is not changed.
				if (!IsFolder && !elements.Any(element => element.Type == ASSOCCLASS.ASSOCCLASS_PROGID_STR))
				{
					var itemType = Conversions.Nullify(ItemType);
					if (itemType != null)
					{
						var extended = new HashSet<AssociationElement>(elements)
						{
							new AssociationElement(ASSOCCLASS.ASSOCCLASS_PROGID_STR, itemType),
							new AssociationElement(ASSOCCLASS.ASSOCCLASS_SYSTEM_STR, itemType)
						};

						// The perceived type name is added only when there is one, so both
						// elements are added for ".jpg" but only the first two for an unknown
						// type.
						ShellUtilities.GetPerceivedType(itemType, out string perceivedName);
						if (!string.IsNullOrWhiteSpace(perceivedName))
						{
							extended.Add(new AssociationElement(ASSOCCLASS.ASSOCCLASS_SYSTEM_STR, perceivedName));
						}
						elements = extended;
					}
				}

				// Elements can only be empty if a derived class removed Star, since Initialize
				// always adds it.
				if (elements.Count == 0)
				{
					return false;
				}

				value = elements;
				return true;
			}

			if (key == System.FileExtension)
			{
				value = ItemType;
				return true;
			}

			if (key == System.PropList.InfoTip)
			{
				value = new PropertyDescriptionList(PROPDESC_VIEW_FLAGS.PDVF_HIDELABEL, new[] { System.ItemNameDisplay });
				return true;
			}

			if (key == System.InfoTipText)
			{
				value = DisplayName;
				return true;
			}

			if (key == System.PropList.FileOperationPrompt)
			{
				value = new PropertyDescriptionList(new[] { System.ItemNameDisplay });
				return true;
			}

			if (key == System.PropList.PreviewTitle)
			{
				value = new PropertyDescriptionList(new[] { System.Title });
				return true;
			}

			if (key == System.PropList.PreviewDetails)
			{
				value = new PropertyDescriptionList(new[] { System.ItemNameDisplay, System.ItemTypeText });
				return true;
			}

			if (key == System.FileName)
			{
				// Reached only when the store and file system give no FileName, so a virtual
				// item's file name falls back to its display name.
				value = DisplayName;
				return true;
			}

			// Shell lookup happens only after all computed keys above have been tried, so those
			// keys are never read from the shell.
			if (fileSystemPath != null && ReadPropertiesFromShell)
			{
				if (!PropertySystem.TryGetPathProperty(fileSystemPath, false, key, out PropVariant shellValue))
				{
					return false;
				}

				// Empty and unknown variants count as no value, but the variant is disposed either
				// way.
				var hasValue = shellValue.VarType != PropertyType.VT_EMPTY && shellValue.VarType != PropertyType.VT_UNKNOWN;
				if (hasValue)
				{
					value = shellValue.Value;
				}
				// The value is read before the dispose, so it does not depend on the variant's
				// memory afterwards.
				shellValue.Dispose();
				return hasValue;
			}

			// Reached only when there is no path or ReadPropertiesFromShell is false; otherwise
			// the shell branch has already returned.
			if (key == System.PropList.FullDetails)
			{
				var folder = Parent;
				if (folder != null)
				{
					// Full details list the parent's visible columns in column order.
					var keys = folder.Columns.Where(c => !c.IsHidden).Select(c => c.PropertyKey);
					value = new PropertyDescriptionList(keys, PROPDESC_VIEW_FLAGS.PDVF_DEFAULT);
				}
				else
				{
					value = new PropertyDescriptionList(new[] { System.ItemNameDisplay, System.ItemTypeText });
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets a value from property store or null if the key is not found, or the value cannot
		/// be represented as a <see cref="string"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>The value. If the property is not found, returns null.</returns>
		public string GetNullifiedPropertyValue(PropertyKey key)
		{
			return GetNullifiedPropertyValue(key, null, null);
		}

		/// <summary>
		/// Gets a value from property store or <paramref name="defaultValue"/> if the key is not
		/// found, or the value cannot be represented as a <see cref="string"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="defaultValue">The default value to use in case of failure to get the proper value.</param>
		/// <returns>The value.</returns>
		public string GetNullifiedPropertyValue(PropertyKey key, string defaultValue)
		{
			return GetNullifiedPropertyValue(key, null, defaultValue);
		}

		/// <summary>
		/// Gets a value from property store or <paramref name="defaultValue"/> if the key is not
		/// found, or the value cannot be represented as a <see cref="string"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="provider">Provider to use as the formatting culture.</param>
		/// <param name="defaultValue">The default value to use in case of failure to get the proper value.</param>
		/// <returns>The value.</returns>
		public virtual string GetNullifiedPropertyValue(PropertyKey key, IFormatProvider provider, string defaultValue)
		{
			if (!TryGetPropertyValue(key, out var result))
			{
				return defaultValue;
			}

			if (result == null)
			{
				return null;
			}

			// Values that are not strings (numbers, dates) give back the default, not formatted
			// text, even though a format provider is passed.
			if (!(result is string))
			{
				return defaultValue;
			}

			// An empty string value becomes null, not the default value.
			return Conversions.Nullify(string.Format(provider, "{0}", result));
		}

		/// <summary>
		/// Gets a value from property store or <paramref name="defaultValue"/> if the key is not
		/// found.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="defaultValue">The default value to use in case of failure to get the proper value.</param>
		/// <returns>The value.</returns>
		public virtual object GetPropertyValue(PropertyKey key, object defaultValue)
		{
			if (!TryGetPropertyValue(key, out var result))
			{
				return defaultValue;
			}

			return result;
		}

		/// <summary>
		/// Gets a value from property store or <paramref name="defaultValue"/> if the key is not
		/// found, or the value cannot be represented as <typeparamref name="T"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="defaultValue">The default value to use in case of failure to get the proper value.</param>
		/// <returns>The value.</returns>
		public virtual T GetPropertyValue<T>(PropertyKey key, T defaultValue)
		{
			if (!TryGetPropertyValue(key, out var result))
			{
				return defaultValue;
			}

			// A value that is present but cannot be converted to T also falls back to the default.
			if (!Conversions.TryChangeType<T>(result, out T finalResult))
			{
				return defaultValue;
			}

			return finalResult;
		}

		/// <summary>
		/// Gets a value from property store or <paramref name="defaultValue"/> if the key is not
		/// found, or the value cannot be represented as <typeparamref name="T"/>.
		/// </summary>
		/// <typeparam name="T">The type to convert the value into.</typeparam>
		/// <param name="key">The key.</param>
		/// <param name="defaultValue">The default value callback to use in case of failure to get the proper value.</param>
		/// <returns>The value.</returns>
		public virtual T GetPropertyValue<T>(PropertyKey key, Func<T> defaultValue)
		{
			if (defaultValue == null)
			{
				throw new ArgumentNullException(nameof(defaultValue));
			}

			if (!TryGetPropertyValue(key, out var result))
			{
				// The callback is only called on a miss or a failed conversion, so a costly
				// default is not computed on a hit.
				return defaultValue();
			}

			if (!Conversions.TryChangeType<T>(result, out T finalResult))
			{
				return defaultValue();
			}

			return finalResult;
		}

		/// <summary>
		/// Gets a string representation for the current instance. By default, returns <see cref="DisplayName"/>.
		/// </summary>
		/// <returns>A string representation.</returns>
		public override string ToString()
		{
			return DisplayName;
		}

		/// <summary>
		/// Attempts to compare a single column between two <see cref="ShellItem"/> instances. If either
		/// item has no column value it sorts that item as "greater than" an item with a value.
		/// </summary>
		/// <param name="other">The item to compare.</param>
		/// <param name="column">The column used for comparision.</param>
		/// <param name="value">When this method returns, a value describing the result of the comparision.</param>
		/// <returns><see langword="true"/> if the value was retrieved. <see langword="false"/> otherwise.</returns>
		protected virtual bool TryCompare(ShellItem other, ShellFolderColumn column, out CompareIdReturnValue value)
		{
			if (other == null)
			{
				throw new ArgumentNullException(nameof(other));
			}

			if (column == null)
			{
				throw new ArgumentNullException(nameof(column));
			}

			var got = TryGetPropertyValue(column.PropertyKey, out var leftValue);
			var got2 = other.TryGetPropertyValue(column.PropertyKey, out var rightValue);
			// Missing values sort after present ones: if only the right one has a value, left
			// comes after right. Two missing values count as equal.
			if (!got)
			{
				if (!got2)
				{
					value = CompareIdReturnValue.LeftEqualsRight;
					return true;
				}
				value = CompareIdReturnValue.LeftFollowsRight;
				return true;
			}
			else if (!got2)
			{
				value = CompareIdReturnValue.LeftPrecedesRight;
				return true;
			}

			// Values that cannot be compared are ranked the same way as missing ones.
			var rightComparable = rightValue as IComparable;
			var leftComparable = leftValue as IComparable;
			if (leftComparable == null)
			{
				if (rightComparable == null)
				{
					value = CompareIdReturnValue.LeftEqualsRight;
					return true;
				}
				value = CompareIdReturnValue.LeftFollowsRight;
				return true;
			}
			else if (rightComparable == null)
			{
				value = CompareIdReturnValue.LeftPrecedesRight;
				return true;
			}

			int result;
			try
			{
				// CompareTo can throw, for example when the two values are of different types;
				// that gives Unspecified and false, so no order is decided.
				result = leftComparable.CompareTo(rightComparable);
			}
			catch
			{
				value = CompareIdReturnValue.Unspecified;
				return false;
			}
			if (result > 0)
			{
				value = CompareIdReturnValue.LeftFollowsRight;
				return true;
			}
			if (result < 0)
			{
				value = CompareIdReturnValue.LeftPrecedesRight;
				return true;
			}
			value = CompareIdReturnValue.LeftEqualsRight;
			return true;
		}

		/// <summary>
		/// Attempts to compare all the columns between two <see cref="ShellItem"/> instance.
		/// </summary>
		/// <param name="other">The item to compare.</param>
		/// <param name="value">When this method returns, a value describing the result of the comparision.</param>
		/// <returns><see langword="true"/> if the value was retrieved. <see langword="false"/> otherwise.</returns>
		protected virtual bool TryCompareAllFields(ShellItem other, out CompareIdReturnValue value)
		{
			if (other == null)
			{
				throw new ArgumentNullException(nameof(other));
			}

			var folder = Parent;
			if (folder == null)
			{
				value = CompareIdReturnValue.Unspecified;
				return false;
			}

			if (folder.Columns.Count == 0)
			{
				value = CompareIdReturnValue.Unspecified;
				return false;
			}

			// The first column sets the starting result; each later column is only checked against
			// it.
			if (!TryCompare(other, folder.Columns[0], out value))
			{
				return false;
			}

			foreach (var column in folder.Columns.Skip(1))
			{
				if (!TryCompare(other, column, out var nextValue))
				{
					return false;
				}

				// As soon as a column's result differs from the first column's, the result is
				// always LeftPrecedesRight, whatever the column's direction.
				if (value != nextValue)
				{
					value = CompareIdReturnValue.LeftPrecedesRight;
					return true;
				}
			}

			return true;
		}

		/// <summary>
		/// Attempts to compare the columns between two <see cref="ShellItem"/> instance. Folders sort before other items.
		/// </summary>
		/// <param name="other">The item to compare.</param>
		/// <param name="options">SHCIDS flags holding the column index, or <see cref="SHCIDS.SHCIDS_ALLFIELDS"/> to compare all columns.</param>
		/// <param name="value">When this method returns, a value describing the result of the comparision.</param>
		/// <returns><see langword="true"/> if the value was retrieved. <see langword="false"/> otherwise.</returns>
		public virtual bool TryCompare(ShellItem other, SHCIDS options, out CompareIdReturnValue value)
		{
			if (other == null)
			{
				throw new ArgumentNullException(nameof(other));
			}

			// Folders sort before other items in every mode, including all-fields, before any
			// column is looked at.
			if (IsFolder)
			{
				if (!other.IsFolder)
				{
					value = CompareIdReturnValue.LeftPrecedesRight;
					return true;
				}
			}
			else if (other.IsFolder)
			{
				value = CompareIdReturnValue.LeftFollowsRight;
				return true;
			}

			if ((options & SHCIDS.SHCIDS_ALLFIELDS) == SHCIDS.SHCIDS_ALLFIELDS)
			{
				return TryCompareAllFields(other, out value);
			}

			var folder = Parent;
			// The low 16 bits of the options hold the column index; the high bits hold flags. For
			// example 0x00000002 selects column 2.
			var column = (int)options & 0xffff;
			// An index past the parent's columns, or a missing parent, gives Unspecified and false
			// rather than throwing.
			if (folder == null || column >= folder.Columns.Count || column < 0)
			{
				value = CompareIdReturnValue.Unspecified;
				return false;
			}

			var folderColumn = folder.Columns[column];
			return TryCompare(other, folderColumn, out value);
		}

		/// <summary>
		/// Refreshes this item and its containing folder so that changes are displayed. This method calls
		/// <see cref="RefreshShellViews(RefreshViewsOptions)"/>. In case of a folder refreshes the item
		/// itself. In case of another item, refreshes the containing folder.
		/// </summary>
		public void RefreshShellViews()
		{
			RefreshShellViews(RefreshViewsOptions.None);
		}

		/// <summary>
		/// Refreshes this item and its containing folder so that changes are displayed, via the
		/// <see cref="IpcServer"/>. In the case of a folder, refreshes this item.
		/// In the case of another item, refreshes the parent folder containing this item.
		/// </summary>
		/// <param name="options">Refresh options.</param>
		public virtual void RefreshShellViews(RefreshViewsOptions options)
		{
			if (IsFolder)
			{
				// Folders refresh views of themselves; other items delegate to their parent, and
				// an item with no parent refreshes nothing.
				IpcServer.Default.RefreshShellViews(IdList.Data, options);
			}
			else
			{
				Parent?.RefreshShellViews(options);
			}
		}

		/// <summary>
		/// Resets the shell thumbnail of this item.
		/// See also <see cref="Thumbnail"/> if a custom cached thumbnail source is desired.
		/// </summary>
		public virtual void ResetShellThumbnail()
		{
			IpcServer.Default.ResetShellThumbnail(true, IdList.Data);
		}

		/// <summary>
		/// Allows a derived class to handle changes of <see cref="AssociationElementList"/>.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">The event argument.</param>
		protected virtual void OnAssociationElementListChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Called when a menu item is invoked. By default, does nothing.
		/// </summary>
		/// <param name="e">The <see cref="ShellMenuInvokeEventArgs"/> instance containing the event data.</param>
		protected internal virtual void OnMenuInvoke(ShellMenuInvokeEventArgs e)
		{
		}

		/// <summary>
		/// Called on a drag and drop operation targeting this item. By default, does nothing.
		/// </summary>
		/// <param name="e">The <see cref="DragDropTargetEventArgs"/> instance containing the event data.</param>
		protected internal virtual void OnDragDropTarget(DragDropTargetEventArgs e)
		{
		}

		/// <summary>
		/// Copies the item's main property values into a frozen property store.
		/// </summary>
		protected internal virtual void FreezePropertyStore(PropertyStore frozenStore)
		{
			if (frozenStore == null)
			{
				throw new ArgumentNullException(nameof(frozenStore));
			}

			// Parsing names are always written, even when null, unlike the copied values below,
			// which are written only when found.
			frozenStore.SetValue(System.ParsingName, ParsingName);
			frozenStore.SetValue(System.ParsingPath, FullParsingName);

			CopyPropertyValue(System.ItemNameDisplay, frozenStore);
			CopyPropertyValue(System.FileName, frozenStore);
			// Each value is read through TryGetPropertyValue, so the frozen store receives
			// file-system and computed values, not just stored ones.
			CopyPropertyValue(System.PerceivedType, frozenStore);
			CopyPropertyValue(System.Size, frozenStore);
			CopyPropertyValue(System.ItemType, frozenStore);
			CopyPropertyValue(System.DateModified, frozenStore);
			CopyPropertyValue(System.DateCreated, frozenStore);
			CopyPropertyValue(System.DateAccessed, frozenStore);
			CopyPropertyValue(System.SFGAOFlags, frozenStore);
			CopyPropertyValue(System.FileAttributes, frozenStore);
			CopyPropertyValue(System.FileExtension, frozenStore);
			CopyPropertyValue(System.Kind, frozenStore);

			CopyPropertyValue(System.PropList.InfoTip, frozenStore);
			CopyPropertyValue(System.InfoTipText, frozenStore);
			CopyPropertyValue(System.PropList.FileOperationPrompt, frozenStore);
			CopyPropertyValue(System.PropList.PreviewTitle, frozenStore);
			CopyPropertyValue(System.PropList.PreviewDetails, frozenStore);
			CopyPropertyValue(System.PropList.FullDetails, frozenStore);

			CopyPropertyValue(System.LayoutPattern.ContentViewModeForBrowse, frozenStore);
			CopyPropertyValue(System.PropList.ContentViewModeForBrowse, frozenStore);

			// The path key is copied only for path-backed items.
			if (!string.IsNullOrEmpty(FileSystemPath))
			{
				CopyPropertyValue(PropertyStore.FileSystemPath, frozenStore);
			}
		}

		private void CopyPropertyValue(PropertyKey key, PropertyStore store)
		{
			if (TryGetPropertyValue(key, out var value))
			{
				store.SetValue(key, value);
			}
		}

		/// <summary>
		/// Notifies to change <see cref="SFGAO"/> attributes for this item.
		/// </summary>
		public virtual void NotifyAttributes()
		{
			ShellUtilities.ChangeNotify(SHCNE.SHCNE_ATTRIBUTES, SHCNF.SHCNF_IDLIST, IdList);
		}

		/// <summary>
		/// Notifies to update the view for this item.
		/// </summary>
		public virtual void NotifyUpdate()
		{
			if (IsFolder)
			{
				ShellUtilities.ChangeNotify(SHCNE.SHCNE_UPDATEDIR, SHCNF.SHCNF_IDLIST, IdList);
			}
			else
			{
				ShellUtilities.ChangeNotify(SHCNE.SHCNE_UPDATEITEM, SHCNF.SHCNF_IDLIST, IdList);
			}
		}

		/// <summary>
		/// Notifies that a new item was created.
		/// </summary>
		public virtual void NotifyCreate()
		{
			if (IsFolder)
			{
				ShellUtilities.ChangeNotify(SHCNE.SHCNE_MKDIR, SHCNF.SHCNF_IDLIST, IdList);
			}
			else
			{
				ShellUtilities.ChangeNotify(SHCNE.SHCNE_CREATE, SHCNF.SHCNF_IDLIST, IdList);
			}
		}

		/// <summary>
		/// Notifies that a item was deleted.
		/// </summary>
		public virtual void NotifyDelete()
		{
			if (IsFolder)
			{
				ShellUtilities.ChangeNotify(SHCNE.SHCNE_RMDIR, SHCNF.SHCNF_IDLIST, IdList);
			}
			else
			{
				ShellUtilities.ChangeNotify(SHCNE.SHCNE_DELETE, SHCNF.SHCNF_IDLIST, IdList);
			}
		}

		/// <summary>
		/// Notifies that a item has be renamed.
		/// </summary>
		/// <param name="newId">Contains the new <see cref="ShellItemId"/>.</param>
		public void NotifyRename(ShellItemId newId)
		{
			if (newId == null)
			{
				throw new ArgumentNullException(nameof(newId));
			}

			// The new ID list keeps this item's parent part and swaps only the last ID, so the
			// rename stays within the same folder.
			var newIdList = new ShellItemIdList(IdList.Parent, newId);
			NotifyRename(newIdList);
		}

		/// <summary>
		/// Notifies that a item has be renamed.
		/// </summary>
		/// <param name="newIdList">Contains the new <see cref="ShellItem.IdList">IDLIST</see>.</param>
		public virtual void NotifyRename(ShellItemIdList newIdList)
		{
			if (newIdList == null)
			{
				throw new ArgumentNullException(nameof(newIdList));
			}

			if (IsFolder)
			{
				// The shell receives both the old and the new ID lists; this item's IdList still
				// holds the old one.
				ShellUtilities.ChangeNotify(SHCNE.SHCNE_RENAMEFOLDER, SHCNF.SHCNF_IDLIST, IdList, newIdList);
			}
			else
			{
				ShellUtilities.ChangeNotify(SHCNE.SHCNE_RENAMEITEM, SHCNF.SHCNF_IDLIST, IdList, newIdList);
			}
		}
	}
}
