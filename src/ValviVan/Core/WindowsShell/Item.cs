/*
 * Wraps a native shell item and exposes its attributes, display names, property stores, icons,
 * thumbnails, menus, streams and command targets. Each of these is read from the native object on
 * every access, except the id list, which is built once and on demand. Property reads use a
 * property store taken from IShellItem2 when the item supports it, or from a bound handler
 * otherwise, and typed reads convert the raw value afterwards. Static factories build items from
 * id lists, parsing names, known folders, class ids, data objects and shell folders, and most of
 * them end in FromItem, which picks a Folder or a plain Item. Most operations take a throwOnError
 * flag that is handed to each HRESULT check, and many return null when a call fails without
 * throwing.
 */
namespace ValviVan.Core.WindowsShell
{
	#region Using Directives

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Drawing;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;
	using System.Windows.Media;
	using WindowsPropertySystem;
	using Utilities;
	using Ipc;
	using ShellN;

	using static ShellN.Extensions;

	using ComTypes = System.Runtime.InteropServices.ComTypes;

	#endregion

	/// <summary>
	/// Holds one native IShellItem. All instance members read from it on demand, so values such as
	/// attributes, display names and properties are fetched again on every access.
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	public class Item : IWithIdList
	{
		#region Fields

		/// <summary>
		/// Built lazily and thread-safe, so GetIdList runs at most once per instance, with
		/// throwOnError false. A null here means the native item gave no id list.
		/// </summary>
		private readonly Lazy<ShellItemIdList> _idList;
		internal readonly IShellItem _item;

		#endregion

		#region Constructors

		internal Item(IShellItem item)
		{	
			_item = item;

			// The true argument makes the Lazy thread-safe. The id list is only requested the
			// first time IdList is read, not when the item is constructed.
			_idList = new Lazy<ShellItemIdList>(() => GetIdList(false), true);
		}

		#endregion

		#region Public Properties

		[Browsable(false)]
		public object NativeObject => _item;

		public ShellItemIdList IdList => _idList.Value;

		public int Index { get; internal set; }

		#region Properties

		/// <summary>
		/// Each read makes a native call. The mask int.MaxValue asks for every attribute bit except
		/// the top one, and the call's result code is not checked.
		/// </summary>
		public SFGAO Attributes
		{
			get
			{
				_item.GetAttributes((SFGAO)int.MaxValue, out var attr);
				return attr;
			}
		}

		/// <summary>
		/// Null when the placeholder status property is missing or cannot be converted to the enum.
		/// </summary>
		public PLACEHOLDER_STATES? PlaceholderStatus =>
			TryGetPropertyValue(WindowsPropertySystem.System.FilePlaceholderStatus, out PLACEHOLDER_STATES value) ? value : (PLACEHOLDER_STATES?)null;

		/// <summary>
		/// Uses only the volatile properties of the item, read as a dictionary, rather than the
		/// default store used by the other typed properties.
		/// </summary>
		[ShellBrowsable("ReadOnlyObjectEditor")]
		public SYNC_TRANSFER_STATUS? SyncTransferStatus
		{
			get
			{
				// Null is returned at each stage: no store, no such key, or a value that does not
				// convert to the enum.
				var properties = GetPropertiesAsDictionary(GETPROPERTYSTOREFLAGS.GPS_VOLATILEPROPERTIESONLY, false);
				if (properties == null)
					return null;
				if (!properties.TryGetValue(WindowsPropertySystem.System.SyncTransferStatus, out var value))
					return null;
				if (!Conversions.TryChangeType(value, out SYNC_TRANSFER_STATUS enumValue))
					return null;
				return enumValue;
			}
			set
			{
				// Asks for a read-write volatile store. A null value removes the key from that
				// dictionary instead of storing null.
				var properties = GetPropertiesAsDictionary(GETPROPERTYSTOREFLAGS.GPS_READWRITE | GETPROPERTYSTOREFLAGS.GPS_VOLATILEPROPERTIESONLY, false);
				if (properties == null)
					return;
				if (value != null)
					properties[WindowsPropertySystem.System.SyncTransferStatus] = value.Value;
				else
					properties.Remove(WindowsPropertySystem.System.SyncTransferStatus);
			}
		}

		public FileAttributes? FileAttributes =>
			TryGetPropertyValue(WindowsPropertySystem.System.FileAttributes, out FileAttributes value) ? value : (FileAttributes?)null;

		public long? Size => TryGetPropertyValue(WindowsPropertySystem.System.Size, out long value) ? value : (long?)null;

		public DateTime? DateAccessed =>
			TryGetPropertyValue(WindowsPropertySystem.System.DateAccessed, out DateTime value) ? value : (DateTime?)null;

		public DateTime? DateCreated =>
			TryGetPropertyValue(WindowsPropertySystem.System.DateCreated, out DateTime value) ? value : (DateTime?)null;

		public DateTime? DateModified =>
			TryGetPropertyValue(WindowsPropertySystem.System.DateModified, out DateTime value) ? value : (DateTime?)null;

		#endregion

		public bool IsFolder => Attributes.HasFlag(SFGAO.SFGAO_FOLDER);

		public bool IsHidden => Attributes.HasFlag(SFGAO.SFGAO_HIDDEN);

		public bool IsReadOnly => Attributes.HasFlag(SFGAO.SFGAO_READONLY);

		/// <summary>
		/// False both when the item has no file-system path (the display name is null) and when the
		/// path is not an existing directory on disk.
		/// </summary>
		public bool IsFileSystemFolder
		{
			get
			{
				var path = SIGDN_FILESYSPATH;
				return path != null && IOUtilities.PathIsDirectory(path);
			}
		}

		/// <summary>
		/// These SIGDN_* properties each ask the native item for that display-name form on every
		/// read. The result code is ignored, so a failing form yields whatever the out parameter
		/// holds.
		/// </summary>
		public string SIGDN_NORMALDISPLAY
		{
			get
			{
				_item.GetDisplayName(SIGDN.SIGDN_NORMALDISPLAY, out string value);
				return value;
			}
		}

		public string SIGDN_DESKTOPABSOLUTEEDITING
		{
			get
			{
				_item.GetDisplayName(SIGDN.SIGDN_DESKTOPABSOLUTEEDITING, out string value);
				return value;
			}
		}

		public string SIGDN_DESKTOPABSOLUTEPARSING
		{
			get
			{
				_item.GetDisplayName(SIGDN.SIGDN_DESKTOPABSOLUTEPARSING, out string value);
				return value;
			}
		}

		public string SIGDN_FILESYSPATH
		{
			get
			{
				_item.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out string value);
				return value;
			}
		}

		public string SIGDN_URL
		{
			get
			{
				_item.GetDisplayName(SIGDN.SIGDN_URL, out string value);
				return value;
			}
		}

		/// <summary>
		/// GetParent is outside the try, so only a failure in the Folder constructor is turned into
		/// null.
		/// </summary>
		[Browsable(false)]
		public Folder ParentItem
		{
			get
			{
				_item.GetParent(out var value);
				try
				{
					return value != null ? new Folder(value) : null;
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		#endregion

		#region Public Methods

		public string GetDisplayName(SIGDN type)
		{
			_item.GetDisplayName(type, out string value);
			return value;
		}

		/// <summary>
		/// Returns 0 at once when Equals reports a match. Otherwise it accepts either a raw
		/// IShellItem or another Item, and any other argument, null included, raises
		/// ArgumentException. The sign of the result comes from the native Compare using the chosen
		/// hint.
		/// </summary>
		public int Compares(object shellItem, SICHINTF comparison = SICHINTF.SICHINT_DISPLAY, bool throwOnError = true)
		{
			if (Equals(shellItem))
			{
				return 0;
			}
			var compareWith = shellItem as IShellItem ?? (shellItem as Item)?._item;
			if (compareWith == null)
			{
				throw new ArgumentException(null, nameof(shellItem));
			}
			_item.Compare(compareWith, comparison, out int value).ThrowOnError(throwOnError);
			return value;
		}

		public T GetPropertyValue<T>(PropertyKey key, T defaultValue = default)
		{
			if (TryGetPropertyValue(key, out T value))
			{
				return value;
			}
			return defaultValue;
		}

		/// <summary>
		/// Works in two stages: it fetches the raw value, then converts it to T. A missing value
		/// sets value to default and returns false, and a failed conversion returns false through
		/// TryChangeType.
		/// </summary>
		public bool TryGetPropertyValue<T>(PropertyKey key, out T value)
		{
			if (!TryGetPropertyValue(key, out var untypedValue))
			{
				value = default;
				return false;
			}
			return Conversions.TryChangeType(untypedValue, out value);
		}

		public bool TryGetPropertyValue(PropertyKey key, out object value) => TryGetPropertyValue(key, GETPROPERTYSTOREFLAGS.GPS_DEFAULT, out value);

		/// <summary>
		/// The store is fetched with throwOnError false. A missing store reaches the static helper
		/// as null, which makes it return false.
		/// </summary>
		public bool TryGetPropertyValue(PropertyKey key, GETPROPERTYSTOREFLAGS flags, out object value)
		{
			return TryGetPropertyValue(GetPropertyStore(_item, flags, false), key, false, out value);
		}

		public IReadOnlyList<Property> Properties => GetProperties(GETPROPERTYSTOREFLAGS.GPS_DEFAULT, false);

		public IDictionary<PropertyKey, object> PropertiesAsDictionary => GetPropertiesAsDictionary(GETPROPERTYSTOREFLAGS.GPS_DEFAULT, false);

		public IReadOnlyList<NamedProperty> NamedProperties => GetNamedProperties(false);

		public IDictionary<string, object> NamedPropertiesAsDictionary => GetNamedPropertiesAsDictionary(false);

		/// <summary>
		/// Here throwOnError only covers getting the store. Counting and reading entries always run
		/// with throwOnError false, and the result is sorted because sort defaults to true.
		/// </summary>
		public IReadOnlyList<Property> GetProperties(GETPROPERTYSTOREFLAGS flags = GETPROPERTYSTOREFLAGS.GPS_DEFAULT, bool throwOnError = true)
		{
			return GetProperties(GetPropertyStore(_item, flags, throwOnError), false);
		}

		public IDictionary<PropertyKey, object> GetPropertiesAsDictionary(GETPROPERTYSTOREFLAGS flags = GETPROPERTYSTOREFLAGS.GPS_DEFAULT, bool throwOnError = true)
		{
			return GetPropertyStore(_item, flags, throwOnError).GetProperties();
		}

		public IReadOnlyList<NamedProperty> GetNamedProperties(bool throwOnError = true)
		{
			return GetNamedProperties(GetNamedPropertyStore(_item, throwOnError), false);
		}

		public IDictionary<string, object> GetNamedPropertiesAsDictionary(bool throwOnError = true)
		{
			return GetNamedPropertyStore(_item, throwOnError).GetProperties();
		}

		public ImageSource GetIconAsImageSource(SHIL shil) => _item.GetItemIconAsImageSource(shil);

		/// <summary>
		/// Requests the thumbnail with its bitmap preloaded and without throwing. A null thumbnail
		/// yields a null image source.
		/// </summary>
		public ImageSource GetThumbnailAsImageSource(int size = 0, WTS_FLAGS flags = WTS_FLAGS.WTS_NONE)
		{
			var thumb = GetThumbnail(size, flags, true, false);
			return thumb?.GetImageSource(null);
		}

		public Icon GetIconAsIcon(SHIL shil) => _item.GetItemIconAsIcon(shil);

		public Thumbnail GetThumbnail(int size = 0, WTS_FLAGS flags = WTS_FLAGS.WTS_NONE, bool preloadBitmap = false, bool throwOnError = true)
		{
			return Thumbnail.Get(this, size, flags, preloadBitmap, throwOnError);
		}

		public Menu GetNewMenu(BuildMenuOptions options = BuildMenuOptions.None, CMF flags = CMF.CMF_NORMAL,
			IDataObject dataObject = null, bool throwOnError = true)
		{
			return Menu.NewFromIDList(this, options, flags, dataObject, throwOnError);
		}

		public Menu GetContextMenu(BuildMenuOptions options = BuildMenuOptions.None, IBindCtx context = null,
			CMF flags = CMF.CMF_NORMAL, bool throwOnError = true)
		{
			return Menu.ContextFromItem(this, options, context, flags, throwOnError);
		}

		public int OpenView(OFASI options = OFASI.OFASI_NONE, bool throwOnError = true) => Utilities.Extensions.OpenView(this, options, throwOnError);

		/// <summary>
		/// Binds the item's stream handler. The bind context can carry open options, as in the
		/// FileMode overload of OpenStream.
		/// </summary>
		public IStream OpenNativeStream(IBindCtx context = null, bool throwOnError = true)
		{
			_item.BindToHandler(context, BHID.BHID_Stream, typeof(IStream).GUID, out object value).ThrowOnError(throwOnError);
			return (IStream)value;
		}

		/// <summary>
		/// Wraps the native stream in a managed Stream adapter. Null is returned when no stream was
		/// obtained.
		/// </summary>
		public Stream OpenStream(IBindCtx context = null, bool throwOnError = true)
		{
			var stream = OpenNativeStream(context, throwOnError);
			if (stream == null)
			{
				return null;
			}
			return new StreamOnIStream(stream);
		}

		/// <summary>
		/// CreateNew is checked by hand for file-system items, raising IOException with the given
		/// HResult if the path exists. The other modes go into the bind context, and Append and
		/// Truncate are applied to the opened stream. For example, Truncate on a 100-byte file
		/// opens it and then sets its length to 0.
		/// </summary>
		public Stream OpenStream(FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read,
			bool throwOnError = true)
		{
			if (mode == FileMode.CreateNew && Attributes.HasFlag(SFGAO.SFGAO_FILESYSTEM))
			{
				var path = SIGDN_DESKTOPABSOLUTEPARSING;
				if (FileSystemEntry.ExistsByPath(path))
				{
					throw new IOException($"The file '{path}' already exists.", unchecked((int)0x800700B7));
				}
			}
			var bindContext = ShellUtilities.CreateBindCtx(mode, access, share, throwOnError);
			if (bindContext == null)
			{
				return null;
			}
			var result = OpenStream(bindContext, throwOnError);
			if (mode == FileMode.Append)
			{
				result?.Seek(0, SeekOrigin.End);
			}
			else if (mode == FileMode.Truncate)
			{
				result?.SetLength(0);
			}
			return result;
		}

		public Stream OpenRead(FileShare share = FileShare.Read, bool throwOnError = true)
		{
			return OpenStream(FileMode.Open, FileAccess.Read, share, throwOnError);
		}

		/// <summary>
		/// OpenOrCreate with write access and no sharing, so the stream is not positioned at the
		/// end and existing content is not truncated.
		/// </summary>
		public Stream OpenWrite(FileShare share = FileShare.None, bool throwOnError = true)
		{
			return OpenStream(FileMode.OpenOrCreate, FileAccess.Write, share, throwOnError);
		}

		public object BindToHandler(Guid bhid, Guid iid, IBindCtx context = null, bool throwOnError = true)
		{
			_item.BindToHandler(context, bhid, iid, out var value).ThrowOnError(throwOnError);
			return value;
		}

		/// <summary>
		/// The interface id comes from typeof(T).GUID, so T must be a COM interface type with a
		/// declared GUID.
		/// </summary>
		public T BindToHandler<T>(Guid bhid, IBindCtx context = null, bool throwOnError = true) => (T)BindToHandler(bhid, typeof(T).GUID, context, throwOnError);

		public IDataObject GetDataObject(IBindCtx context = null, bool throwOnError = true) => BindToHandler<IDataObject>(BHID.BHID_DataObject, context, throwOnError);

		/// <summary>
		/// The returned ComMemory owns the id list, and callers dispose it as the factories below
		/// do with theirs. A zero pointer gives null rather than an empty wrapper.
		/// </summary>
		internal ComMemory GetPidl(bool throwOnError)
		{
			_item.SHGetIDListFromObject(out nint value).ThrowOnError(throwOnError);
			if (value == IntPtr.Zero)
			{
				return null;
			}
			return new ComMemory(value);
		}

		#endregion

		#region Object Overrides

		/// <summary>
		/// Uses the normal display name, so printing an item makes a native call.
		/// </summary>
		public override string ToString() => SIGDN_NORMALDISPLAY;

		#endregion

		#region Non-Public Methods

		private ShellItemIdList GetIdList(bool throwOnError)
		{
			_item.SHGetIDListFromObject(out nint value).ThrowOnError(throwOnError);
			if (value == IntPtr.Zero)
			{
				return null;
			}
			return ShellItemIdList.FromPointer(value);
		}

		#endregion

		#region Non-Public Methods

		/// <summary>
		/// The PropVariant is disposed when the method leaves, after its Value has been copied into
		/// value. A null store returns false without any native call.
		/// </summary>
		internal static bool TryGetPropertyValue(IPropertyStore ps, PropertyKey key, bool throwOnError, out object value)
		{
			value = null;

			if (ps != null)
			{
				using var pv = new PropVariant();
				var result = ps.GetValue(ref key, pv);
				result.ThrowOnError(throwOnError);
				if (result.IsSuccess)
				{
					value = pv.Value;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Each key is added before its value is read. A key whose value read fails still appears
		/// in the list, with IsValueValid left unset and no Value.
		/// </summary>
		internal static IReadOnlyList<Property> GetProperties(IPropertyStore ps, bool throwOnError, bool sort = true)
		{
			var properties = new List<Property>();
			if (ps != null)
			{
				ps.GetCount(out var count).ThrowOnError(throwOnError);
				for (int i = 0; i < count; i++)
				{
					var result = ps.GetAt(i, out var key);
					result.ThrowOnError(throwOnError);
					if (result.IsSuccess)
					{
						var property = new Property(key);
						properties.Add(property);

						using var pv = new PropVariant();
						result = ps.GetValue(ref key, pv);
						result.ThrowOnError(throwOnError);
						if (result.IsSuccess)
						{
							property.Value = pv.Value;
							property.IsValueValid = true;
						}
					}
				}
			}
			if (sort)
			{
				properties.Sort();
			}
			return properties;
		}

		/// <summary>
		/// Follows the same pattern as GetProperties but enumerates by name. An entry whose named
		/// value cannot be read stays in the list, marked not valid.
		/// </summary>
		internal static IReadOnlyList<NamedProperty> GetNamedProperties(INamedPropertyStore ps, bool throwOnError, bool sort = true)
		{
			var properties = new List<NamedProperty>();
			if (ps != null)
			{
				ps.GetNameCount(out int count).ThrowOnError(throwOnError);
				for (int i = 0; i < count; i++)
				{
					var result = ps.GetNameAt(i, out var name);
					result.ThrowOnError(throwOnError);
					if (result.IsSuccess)
					{
						var property = new NamedProperty(name);
						properties.Add(property);

						using var pv = new PropVariant();
						result = ps.GetNamedValue(name, pv);
						result.ThrowOnError(throwOnError);
						if (result.IsSuccess)
						{
							property.Value = pv.Value;
							property.IsValueValid = true;
						}
					}
				}
			}
			if (sort)
			{
				properties.Sort();
			}
			return properties;
		}

		/// <summary>
		/// IShellItem2 gives direct access to a store that honours the flags. Plain IShellItem
		/// falls back to binding the property-store handler, and in that case flags are not used.
		/// </summary>
		internal static IPropertyStore GetPropertyStore(IShellItem item, GETPROPERTYSTOREFLAGS flags, bool throwOnError)
		{
			if (item is IShellItem2 item2)
			{
				item2.GetPropertyStore(flags, typeof(IPropertyStore).GUID, out var value).ThrowOnError(throwOnError);
				return (IPropertyStore)value;
			}
			else
			{
				item.BindToHandler(null, BHID.BHID_PropertyStore, typeof(IPropertyStore).GUID, out var value2).ThrowOnError(throwOnError);
				return (IPropertyStore)value2;
			}
		}

		/// <summary>
		/// The named store is reached by binding the item's shell-folder object handler and asking
		/// it for INamedPropertyStore.
		/// </summary>
		internal static INamedPropertyStore GetNamedPropertyStore(IShellItem item, bool throwOnError)
		{
			item.BindToHandler(null, BHID.BHID_SFObject, typeof(INamedPropertyStore).GUID, out var value).ThrowOnError(throwOnError);
			return (INamedPropertyStore)value;
		}

		/// <summary>
		/// Makes two passes. The first QueryStatus, with no text buffer, reports the command flags
		/// and how many characters of text exist (cwActual). If there is text, a second call
		/// through the pointer-based interface fills an unmanaged buffer sized for it. The result
		/// is the command's flags, the text type and the text, or null.
		/// </summary>
		public Tuple<OLECMDF, OLECMDTEXTF, string> QueryCommandStatus(Guid commandGroup, int commandId,
			OLECMDTEXTF textType = OLECMDTEXTF.OLECMDTEXTF_NONE, IBindCtx bindContext = null, bool throwOnError = true)
		{
			var target = BindToHandler<IOleCommandTarget>(BHID.BHID_SFObject, bindContext, throwOnError);
			if (target == null)
				return null;

			// Only one command is queried, so the count argument is 1 and the flags are read back
			// from commands[0].
			var commands = new[] { new OLECMD { cmdID = commandId } };
			OLECMDTEXT text = default;
			text.cmdtextf = textType;
			var result = target.QueryStatus(commandGroup, 1, commands, ref text);
			result.ThrowOnError(throwOnError);
			if (result.IsError)
			{
				return null;
			}
			string textValue = null;
			if (text.cwActual > 0)
			{
				var target2 = (IOleCommandTargetPtr)target;

				// The buffer holds the fixed header up to rgwz plus two bytes per UTF-16
				// character. For example, with rgwz at offset 12 and cwActual 10, the size is 12 +
				// 20 = 32 bytes.
				var textInit = Marshal.OffsetOf<OLECMDTEXT>(nameof(OLECMDTEXT.rgwz)).ToInt32()
					+ text.cwActual * 2;
				var textPtr = Marshal.AllocCoTaskMem(textInit);
				try
				{
					// The header fields are written at their marshalled offsets. cwBuf is set to
					// cwActual so the callee knows the buffer's capacity in characters.
					Marshal.WriteInt32(textPtr, Marshal.OffsetOf<OLECMDTEXT>(nameof(OLECMDTEXT.cmdtextf)).ToInt32(), unchecked((int)text.cmdtextf));
					Marshal.WriteInt32(textPtr, Marshal.OffsetOf<OLECMDTEXT>(nameof(OLECMDTEXT.cwActual)).ToInt32(), text.cwActual);
					Marshal.WriteInt32(textPtr, Marshal.OffsetOf<OLECMDTEXT>(nameof(OLECMDTEXT.cwBuf)).ToInt32(), text.cwActual);
					result = target2.QueryStatus(commandGroup, 1, commands, textPtr);
					result.ThrowOnError(throwOnError);
					if (result.IsError)
					{
						return null;
					}

					textValue = Marshal.PtrToStringUni(textPtr + Marshal.OffsetOf<OLECMDTEXT>(nameof(OLECMDTEXT.rgwz)).ToInt32());
				}
				finally
				{
					// Freed in finally, so the buffer is released even when ThrowOnError throws or
					// the second query fails.
					Marshal.FreeCoTaskMem(textPtr);
				}
			}

			return new Tuple<OLECMDF, OLECMDTEXTF, string>(commands[0].cmdf, text.cmdtextf, textValue);
		}

		/// <summary>
		/// Dictionary input is serialized through IpcDictionary before the call, so the receiving
		/// side gets its serialized form rather than a live dictionary. The output is unpacked by
		/// ExecRet.
		/// </summary>
		internal static object ExecCommand(IOleCommandTarget target, Guid commandGroup, int commandId, object input, OLECMDEXECOPT options, bool throwOnError = true)
		{
			if (target == null)
				return null;
			if (input is IDictionary dictionary)
				input = IpcDictionary.FromValue(dictionary).Serialize();

			var output = new object();
			var result = target.Exec(commandGroup, commandId, options, ref input, ref output);
			result.ThrowOnError(throwOnError);
			if (result.IsError)
				return null;
			return ExecRet(output);
		}

		/// <summary>
		/// Turns the returned IPC dictionary form into a managed dictionary, and does the same for
		/// a byte array that IpcDictionary can parse. Anything else, including bytes that do not
		/// parse, is returned unchanged.
		/// </summary>
		internal static object ExecRet(object ret)
		{
			if (ret is IpcDictionary.IValviVanDictionary internalDictionary)
				return new IpcDictionary(internalDictionary).ToManagedDictionary();

			if (ret is byte[] bytes)
			{
				var managed = IpcDictionary.FromValue(bytes);
				if (managed != null)
					return managed.ToManagedDictionary();
			}

			return ret;
		}

		/// <summary>
		/// Null input goes through the pointer-based interface with IntPtr.Zero as the input
		/// argument, so no input variant is passed. Non-null input goes through the static
		/// ExecCommand.
		/// </summary>
		public object ExecCommand(Guid commandGroup, int commandId, object input = null,
			OLECMDEXECOPT options = OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT, IBindCtx bindContext = null, bool throwOnError = true)
		{
			if (input == null)
			{
				var target = BindToHandler<IOleCommandTargetPtr>(BHID.BHID_SFObject, bindContext, throwOnError);
				if (target == null)
					return null;

				var output = new object();
				var result = target.Exec(commandGroup, commandId, options, IntPtr.Zero, ref output);
				result.ThrowOnError(throwOnError);
				if (result.IsError)
					return null;
				return ExecRet(output);
			}
			else
			{
				var target = BindToHandler<IOleCommandTarget>(BHID.BHID_SFObject, bindContext, throwOnError);
				return ExecCommand(target, commandGroup, commandId, input, options, throwOnError);
			}
		}

		/// <summary>
		/// Returns null for a missing wrapper or id list. The temporary id list is disposed when
		/// the method returns, after the pointer overload has built the item.
		/// </summary>
		public static Item FromIDList(IWithIdList idList, bool throwOnError = true)
		{
			if (idList == null) return null;
			if (idList.IdList == null) return null;
			using ComMemory pidl = idList.ToPIDL();
			return FromIDList(pidl.Pointer, throwOnError);
		}

		/// <summary>
		/// Same as FromIDList but always wraps the result as a plain Item, never as a Folder.
		/// </summary>
		public static Item FromIDListNoFolder(IWithIdList idList, bool throwOnError = true)
		{
			if (idList == null) return null;
			if (idList.IdList == null) return null;
			using ComMemory pidl = idList.ToPIDL();
			return FromIDListNoFolder(pidl.Pointer, throwOnError);
		}

		/// <summary>
		/// A zero pointer throws whatever the value of throwOnError.
		/// </summary>
		public static Item FromIDListNoFolder(IntPtr pidl, bool throwOnError = true)
		{
			if (pidl == IntPtr.Zero) throw new ArgumentException(null, nameof(pidl));
			SHCreateItemFromIDList(pidl, typeof(IShellItem).GUID, out object result).ThrowOnError(throwOnError);
			return FromNativeObject(result, true);
		}

		public static Item FromIDList(IntPtr pidl, bool throwOnError = true)
		{
			if (pidl == IntPtr.Zero) throw new ArgumentException(null, nameof(pidl));
			SHCreateItemFromIDList(pidl, typeof(IShellItem).GUID, out object result).ThrowOnError(throwOnError);
			return FromNativeObject(result, false);
		}

		public static object GetNativeItemFromIDList(IWithIdList idList, bool throwOnError = true)
		{
			if (idList == null) return null;
			if (idList.IdList == null) return null;
			using ComMemory pidl = idList.ToPIDL();
			return GetNativeItemFromIDList(pidl.Pointer, throwOnError);
		}

		/// <summary>
		/// Returns the raw native shell item without wrapping it in Item or Folder.
		/// </summary>
		public static object GetNativeItemFromIDList(IntPtr pidl, bool throwOnError = true)
		{
			if (pidl == IntPtr.Zero) throw new ArgumentException(null, nameof(pidl));
			SHCreateItemFromIDList(pidl, typeof(IShellItem).GUID, out object result).ThrowOnError(throwOnError);
			return result;
		}

		/// <summary>
		/// The NoFolder variants pass noFolder true, so even folders come back as plain Item
		/// instances.
		/// </summary>
		public static Item FromItemInKnownFolderNoFolder(Guid knownFolderId, string name = null,
			KNOWN_FOLDER_FLAG flags = KNOWN_FOLDER_FLAG.KF_FLAG_DEFAULT, bool throwOnError = true)
		{
			SHCreateItemInKnownFolder(knownFolderId, flags, name, typeof(IShellItem).GUID, out object result).ThrowOnError(throwOnError);
			return FromNativeObject(result, true);
		}

		public static Item FromItemInKnownFolder(Guid knownFolderId, string name = null,
			KNOWN_FOLDER_FLAG flags = KNOWN_FOLDER_FLAG.KF_FLAG_DEFAULT, bool throwOnError = true)
		{
			SHCreateItemInKnownFolder(knownFolderId, flags, name, typeof(IShellItem).GUID, out object result).ThrowOnError(throwOnError);
			return FromNativeObject(result, false);
		}

		public static Item FromParsingNameNoFolder(string name, IBindCtx context = null, bool throwOnError = true)
		{
			if (name == null) throw new ArgumentNullException(nameof(name));
			SHCreateItemFromParsingName(name, context, typeof(IShellItem).GUID, out object result).ThrowOnError(throwOnError);
			return FromNativeObject(result, true);
		}

		public static Item FromParsingName(string name, IBindCtx context = null, bool throwOnError = true)
		{
			if (name == null) throw new ArgumentNullException(nameof(name));
			SHCreateItemFromParsingName(name, context, typeof(IShellItem).GUID, out object result).ThrowOnError(throwOnError);
			return FromNativeObject(result, false);
		}

		/// <summary>
		/// Builds a bind context from the name and the optional file settings, lets the callback
		/// adjust it, then parses the name with it. The result can therefore be a Folder when the
		/// parsed item is one.
		/// </summary>
		public static Item Create(string name,
			STGM? mode = null,
			long? length = null,
			FileAttributes? attributes = null,
			DateTime? lastWriteTime = null,
			DateTime? creationTime = null,
			DateTime? lastAccessTime = null,
			Action<IBindCtx> bindContextConfig = null,
			bool throwOnError = true)
		{
			if (name == null) throw new ArgumentNullException(nameof(name));
			IBindCtx context = ShellUtilities.CreateBindCtx(name,
				mode, length, attributes, lastWriteTime, creationTime, lastAccessTime, throwOnError);
			if (bindContextConfig != null)
				bindContextConfig(context);
			return FromParsingName(name, context, throwOnError);
		}

		/// <summary>
		/// Uses default creation options and asks for IUnknown, so the caller receives an untyped
		/// object to cast.
		/// </summary>
		public object GetStorageItem(bool throwOnError = true)
		{
			var options = default(STORAGEITEM_FROM_SHELLITEM_CREATE_OPTIONS);
			ShellN.Extensions.CreateStorageItemFromShellItem(_item, ref options, ShellUtilities.IID_IUnknown, out object storageItem).ThrowOnError(throwOnError);
			return storageItem;
		}

		/// <summary>
		/// Null from CreateInstance gives null. Otherwise the object is classified by
		/// FromNativeObject.
		/// </summary>
		public static Item FromClsid(Guid clsid, bool noFolder = false, CLSCTX context = CLSCTX.CLSCTX_ALL, bool throwOnError = true)
		{
			var result = ShellUtilities.CreateInstance(clsid, typeof(IShellItem).GUID, context, throwOnError);
			if (result == null) return null;
			return FromNativeObject(result, noFolder);
		}

		/// <summary>
		/// Order matters: an existing Item is returned as is, and a COM object that is both a data
		/// object and a shell folder takes the data-object branch. Objects matching none of the
		/// branches reach FromItem as null and yield null.
		/// </summary>
		public static Item FromNativeObject(object obj, bool noFolder = false)
		{
			if (obj is Item item) return item;
			if (obj is ComTypes.IDataObject) return FromDataObject(obj);
			if (obj is IShellFolder folder) return FromShellFolder(folder, noFolder);
			return FromItem(obj as IShellItem, noFolder);
		}

		/// <summary>
		/// The HRESULT of SHGetItemFromDataObject is not checked. A failed lookup leaves result
		/// without an IShellItem, and FromItem then returns null.
		/// </summary>
		public static Item FromDataObject(object dataObject, DATAOBJ_GET_ITEM_FLAGS options = DATAOBJ_GET_ITEM_FLAGS.DOGIF_DEFAULT, bool noFolder = false)
		{
			var resolved = dataObject as ComTypes.IDataObject;
			if (resolved == null) return null;
			SHGetItemFromDataObject(resolved, options, typeof(IShellItem).GUID, out object result);
			return FromItem(result as IShellItem, noFolder);
		}

		public static Item FromShellFolder(object shellFolder, bool noFolder = false)
		{
			var resolved = shellFolder as IShellFolder;
			if (resolved == null) return null;
			// The folder's id list (the shell reads it from the folder's IPersistFolder2) gives the
			// shell item for the folder itself.
			if (resolved.SHGetIDListFromObject(out var pidl).IsError) return null;
			// The id list is built with throwOnError false, so a failure here returns through
			// FromItem instead of throwing.
			try
			{
				return noFolder ? FromIDListNoFolder(pidl, false) : FromIDList(pidl, false);
			}
			finally
			{
				// The id list came from the folder and is freed here once the item has been
				// created from it.
				Marshal.FreeCoTaskMem(pidl);
			}
		}

		/// <summary>
		/// Only the folder bit is queried. A folder whose Folder constructor throws yields null,
		/// not a plain Item.
		/// </summary>
		internal static Item FromItem(IShellItem item, bool noFolder)
		{
			if (item == null) return null;
			if (noFolder) return new Item(item);
			item.GetAttributes(SFGAO.SFGAO_FOLDER, out var attributes);
			if (!attributes.HasFlag(SFGAO.SFGAO_FOLDER))
				return new Item(item);
			try
			{
				return new Folder(item);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// A missing id list passes IntPtr.Zero as the child, so the folder and a zero child go to
		/// SHCreateItemWithParent.
		/// </summary>
		internal static Item FromParentAndItem(IShellFolder folder, IWithIdList idList, bool noFolder, bool throwOnError)
		{
			if (idList == null || idList.IdList == null)
				return FromParentAndItem(folder, IntPtr.Zero, noFolder, throwOnError);
			using ComMemory pidl = idList.ToPIDL();
			return FromParentAndItem(folder, pidl.Pointer, noFolder, throwOnError);
		}

		internal static Item FromParentAndItem(IShellFolder folder, IntPtr child, bool noFolder, bool throwOnError)
		{
			// The parent id list is IntPtr.Zero, so the parent is given only by the folder object
			// and the child id list is taken relative to it.
			var result = SHCreateItemWithParent(IntPtr.Zero, folder, child, typeof(IShellItem).GUID, out object item);
			result.ThrowOnError(throwOnError);
			return FromItem((IShellItem)item, noFolder);
		}

		#endregion
	}
}
