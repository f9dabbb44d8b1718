/*
 * Acts as the managed side of a Shell namespace folder: a native COM proxy forwards shell requests
 * through an IpcServer, and Start subscribes one handler per IpcServer event. Each handler
 * resolves the request's ID list to ShellItem or ShellFolder objects and fills the event args with
 * results and an HRESULT. GetFolder and GetItem walk up parent ID lists recursively to a root
 * supplied by GetFolderAsRoot or GetRootFolder, and store what they find in a concurrent cache
 * keyed by ID list. Requests that span several calls, such as enumerations, streams,
 * property-store snapshots, menus and data objects, are tied to cookies through IpcCookie so that
 * later calls from the same client process find the same object. Start must run before any handler
 * fires, because the handlers read NativeProxy from the server it stores, and Stop or Dispose
 * detach the handlers again.
 */
using ValviVan.Core.Client;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using ValviVan.Core.WindowsPropertySystem;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HRESULT = ShellN.HRESULT;
using HResults = ShellN.HRESULT;

namespace ValviVan.Core {
	/// <summary>
	/// Represents a Shell Folder that can be registered in Windows explorer.
	/// </summary>
	public abstract class ShellFolderServer : IDisposable {
		/// <summary>
		/// HRESULTs the handlers report when an item cannot be found inside its folder (file not
		/// found) or when the folder holding it cannot be resolved (path not found).
		/// </summary>
		const int ERROR_FILE_NOT_FOUND_HRESULT = unchecked((int)0x80070002);
		const int ERROR_PATH_NOT_FOUND_HRESULT = unchecked((int)0x80070003);

		/// <summary>
		/// Cache of resolved items keyed by full ID list, so lookups depend on ShellItemIdList
		/// equality and hashing. AddToCache fills it, and it is emptied whenever caching is
		/// switched off.
		/// </summary>
		readonly ConcurrentDictionary<ShellItemIdList, ShellItem> _cacheByIdList = new ConcurrentDictionary<ShellItemIdList, ShellItem>();
		/// <summary>
		/// Timeout last reported by the proxy in a FolderInit command (the low 16 bits of its
		/// value); ProxyCacheTimeout returns this, not the value a caller assigned.
		/// </summary>
		int _effectiveProxyCacheTimeout;
		/// <summary>
		/// Pending override set through ProxyCacheTimeout; the next FolderInit reply sends it once
		/// and resets it to null.
		/// </summary>
		int? _proxyCacheTimeout;
		/// <summary>
		/// Set by Start and never cleared, so it is null only before the first Start; NativeProxy
		/// and every handler depend on it.
		/// </summary>
		IpcServer _ipcServer;
		bool _isCacheEnabled;
		/// <summary>
		/// Flag set to 1 by ClearProxyCache and atomically swapped back to 0 by FolderInit, so one
		/// request adds the Clear option to exactly one reply.
		/// </summary>
		int _clearProxyCache;

		/// <summary>
		/// Gets the native COM dll path.
		/// </summary>
		public static string LoadedNativeDllPath => NativeProxy.Default.DllPath;

		/// <summary>
		/// Gets if client license data is valid.
		/// </summary>
		public static bool LicenseDataIsValid => IpcServer.Default.LicenseDataIsValid;

		/// <summary>
		/// Gets whether license has expired or not.
		/// </summary>
		public static bool LicenseHasExpired {
			get {
				// Each license property below checks LicenseDataIsValid first and throws
				// InvalidOperationException when it is false, so callers must test that flag
				// before reading them.
				if (!LicenseDataIsValid) throw new InvalidOperationException();
				return IpcServer.Default.LicenseHasExpired;
			}
		}

		/// <summary>
		/// Gets the license registered company.
		/// </summary>
		public static string LicenseRegisteredCompany {
			get {
				if (!LicenseDataIsValid) throw new InvalidOperationException();
				return IpcServer.Default.LicenseRegisteredCompany;
			}
		}

		/// <summary>
		/// Gets the date when the license expires.
		/// </summary>
		public static DateTime LicenseExpirationDate {
			get {
				if (!LicenseDataIsValid) throw new InvalidOperationException();
				return IpcServer.Default.LicenseExpirationDate;
			}
		}

		/// <summary>
		/// Gets the location as found in the registry.
		/// </summary>
		public static string Location => IpcServer.Default.Location;

		/// <summary>
		/// Gets the display name.
		/// </summary>
		public static string DisplayName => IpcServer.Default.DisplayName;

		/// <summary>
		/// Gets the Programmatic Identifier.
		/// </summary>
		public static string ProgId => IpcServer.Default.ProgId;

		/// <summary>
		/// Gets the Redresh button text as found in the registry.
		/// </summary>
		public static string RefreshButtonText => IpcServer.Default.RefreshButtonText;

		/// <summary>
		/// Gets the build configuration as found in the registry.
		/// </summary>
		public static string BuildConfiguration => IpcServer.Default.BuildConfiguration;

		/// <summary>
		/// Gets the IPC error text.
		/// </summary>
		public static string IpcErrorText => IpcServer.Default.IpcErrorText;

		/// <summary>
		/// Gets the options as found in the registry.
		/// </summary>
		public static int Options => IpcServer.Default.Options;

		/// <summary>
		/// Gets the attributes as found in the registry.
		/// </summary>
		public static SFGAO Attributes => IpcServer.Default.Attributes;

		/// <summary>
		/// Gets a proxy identification.
		/// </summary>
		public static Guid ProxyId => IpcServer.Default.ProxyId;

		/// <summary>
		/// Gets the folder identification.
		/// </summary>
		public static Guid FolderId => IpcServer.Default.FolderId;

		/// <summary>
		/// Both lazies are thread-safe and run their factory once; if the known location folder is
		/// not found, the null result is kept for the life of the process.
		/// </summary>
		static readonly Lazy<string> _rootPath = new Lazy<string>(GetRootPath, true);
		static readonly Lazy<ShellItemIdList> _rootIdl = new Lazy<ShellItemIdList>(GetRootIdl, true);

		/// <summary>
		/// Builds the root ID list from RootPath, so it is null whenever the location known folder
		/// cannot be found.
		/// </summary>
		static ShellItemIdList GetRootIdl() {
			string rootPath = RootPath;
			if (rootPath == null) return null;
			return ShellUtilities.GetIdList(rootPath);
		}

		static string GetRootPath()
		{
			var kf = KnownFolder.Get(LocationFolderId);
			if (kf == null) return null;
			// Appends "\::" and FolderId in "B" format (hyphenated hex digits in braces) to the
			// location folder's parsing name, which is the usual form for a namespace folder
			// nested under another shell folder.
			return kf.ParsingName + "\\::" + FolderId.ToString("B");
		}

		public static string LocationFolderParsingName {
			get {
				// Unlike RootPath, this is looked up again on every read rather than cached, so it
				// follows changes to the known folder.
				var kf = KnownFolder.Get(LocationFolderId);
				if (kf == null) return null;
				return kf.ParsingName;
			}
		}

		public static string FolderParsingName {
			get {
                // Builds the same string as GetRootPath, but fresh on each read instead of through
                // the cached lazy value.
                var lfpn = LocationFolderParsingName;
                if (lfpn == null) return null;
                return lfpn + "\\::" + FolderId.ToString("B");
			}
		}

		/// <summary>
		/// Gets the result of the ImpersonateClient option in the registry
		/// </summary>
		public static bool IsImpersonatingClient => IpcServer.Default.ImpersonateClient;

		/// <summary>
		/// Gets the location folder identification as found in the registry.
		/// </summary>
		public static Guid LocationFolderId => IpcServer.Default.LocationFolderId;

		/// <summary>
		/// Gets the interface identification as found in the registry.
		/// </summary>
		public static Guid InterfaceId => IpcServer.Default.InterfaceId;

		/// <summary>
		/// Gets the trace identification as found in the registry.
		/// </summary>
		public static Guid TraceId => IpcServer.Default.TraceId;

		public static Guid ContextMenuId => IpcServer.Default.GenericHandlerId;

		public static Guid GenericHandlerId => IpcServer.Default.GenericHandlerId;

		public static Guid LibId => IpcServer.Default.LibId;

		public static string RootPath => _rootPath.Value;

		public static ShellItemIdList RootIdList => _rootIdl.Value;

		/// <summary>
		/// Occurs if license is tested.
		/// </summary>
		public event EventHandler<LicensingEventArgs> Licensing;

		/// <summary>
		/// Default ShellFolder initialization options.
		/// </summary>
		public static ShellFolderInitializationOptions DefaultFolderInitializationOptions { get; set; }

		/// <summary>
		/// Occurs when a notification is triggered by the COM object.
		/// </summary>
		public event EventHandler<NotifyEventArgs> Notify;

		/// <summary>
		/// Occurs when a folder needs initialization.
		/// </summary>
		public event EventHandler<FolderInitEventArgs> FolderInit;

		protected ShellFolderServer() {
			// Turning caching on here only sets the field, since the setter clears the dictionary
			// only when caching is switched off.
			IsCacheEnabled = true;
			// CreatePropertyStore is virtual and is called from the base constructor, so an
			// override runs before the derived class's constructor body and must not rely on that
			// class's own fields.
			RootPropertyStore = CreatePropertyStore();
			if (RootPropertyStore == null) throw new InvalidOperationException();
		}

		/// <summary>
		/// Gets the native COM proxy.
		/// </summary>
		public NativeProxy NativeProxy {
			get {
				// Null until Start has run; the handlers dereference it without a check, which is
				// why Start must precede any incoming call.
				return _ipcServer?.Proxy;
			}
		}

		/// <summary>
		/// Gets the folder configuration.
		/// </summary>
		public virtual ShellFolderConfiguration Configuration { get; protected set; }

		/// <summary>
		/// Gets whether shell folder is disposed.
		/// </summary>
		public bool IsDisposed { get; private set; }

		protected bool IsCacheEnabled {
			get {
				return _isCacheEnabled;
			}
			set {
				// Setting the same value again is a no-op. Switching off clears every entry, and
				// while off GetFromCache, AddToCache and RemoveFromCache do nothing, so switching
				// back on starts from an empty cache.
				if (_isCacheEnabled == value) return;
				_isCacheEnabled = value;
				if (!_isCacheEnabled) {
					_cacheByIdList?.Clear();
				}
			}
		}

		/// <summary>
		/// Gets the shared part of the property store.
		/// </summary>
		protected PropertyStore RootPropertyStore { get; private set; }

		/// <summary>
		/// Gets or sets the proxy cache timeout.
		/// </summary>
		public int ProxyCacheTimeout {
			get {
				// Getter and setter use different fields: after an assignment this still returns
				// the proxy's last reported timeout until a FolderInit reply has sent the new
				// value and the proxy reports back.
				return _effectiveProxyCacheTimeout;
			}
			set {
				_proxyCacheTimeout = value;
			}
		}

		/// <summary>
		/// Gets the last proxy cache timestamp.
		/// </summary>
		public long LastProxyCacheCount { get; private set; }

		/// <summary>
		/// Gets or sets additional proxy cache options.
		/// </summary>
		public virtual ProxyCacheOptions ProxyCacheOptions { get; set; }

		/// <summary>
		/// Requests that the proxy cache be cleared on the next folder initialization.
		/// </summary>
		public virtual void ClearProxyCache() {
			// Interlocked keeps the flag consistent with the exchange performed in FolderInit when
			// both run on different threads.
			Interlocked.Exchange(ref _clearProxyCache, 1);
		}

		protected IDictionary<ShellItemIdList, ShellItem> Cache {
			get {
				// Exposes the live dictionary, so writes made through this property skip the
				// IsCacheEnabled and CanBeCached checks that AddToCache applies.
				return _cacheByIdList;
			}
		}

		protected virtual PropertyStore CreatePropertyStore() {
			// Called once, from the constructor; returning null from an override makes the
			// constructor throw InvalidOperationException.
			return new PropertyStore();
		}

		ShellFolder GetRootShellFolderInternal(ShellItemIdList idList) {
			// GetFolderAsRoot is asked first and GetRootFolder second; both return null in this
			// class, so a derived class must override one of them or no root, and therefore no
			// item, can be resolved.
			ShellFolder ShellFolder = GetFolderAsRoot(idList);
			if (ShellFolder == null) ShellFolder = GetRootFolder(idList);
			if (ShellFolder == null) {
				Log(TraceLevel.Warning, "GetRootShellFolder or GetRootFolder methods have returned a null instance.");
				return null;
			}
			// A root folder belongs to exactly one server: an unowned folder is bound to this
			// instance, one already bound here is reused, and one bound to another server throws
			// SHB0035.
			if (ShellFolder.FolderServer != null) {
				if (ShellFolder.FolderServer != this) {
					throw new ValviVanException("SHB0035: Folder is already attached as the root folder of another ShellFolderServer instance.");
				}
			} else {
				ShellFolder.FolderServer = this;
			}
			ShellFolder.IsRoot = true;
			// Defaults are filled only when the folder left them null: the parsing name becomes
			// "::" plus the proxy's FolderId in braces, upper-cased, and the display name comes
			// from the proxy, which needs Start to have run.
			if (ShellFolder.ParsingName == null) ShellFolder.ParsingName = "::" + NativeProxy.FolderId.ToString("B").ToUpperInvariant();
			if (ShellFolder.DisplayName == null) ShellFolder.DisplayName = NativeProxy.DisplayName;
			SFGAO attributes = ShellFolder.Attributes;
			// The OR keeps whatever attributes the folder set and adds the folder, subfolder, link
			// and storage-ancestor bits, so the root is always reported as a browsable folder; the
			// combined value is stored as the SFGAOFlags property.
			attributes |= SFGAO.SFGAO_CANLINK | SFGAO.SFGAO_FOLDER | SFGAO.SFGAO_HASSUBFOLDER | SFGAO.SFGAO_STORAGEANCESTOR;
			ShellFolder.SetPropertyValue(WindowsPropertySystem.System.SFGAOFlags, attributes);
			return ShellFolder;
		}

		protected virtual ShellFolder GetFolderAsRoot(ShellItemIdList idList) {
			// Override to return any ShellFolder as the root for the given ID list; a non-null
			// result wins over GetRootFolder.
			return null;
		}

		protected virtual RootShellFolder GetRootFolder(ShellItemIdList idList) {
			// Override to return a RootShellFolder; consulted only when GetFolderAsRoot returned
			// null.
			return null;
		}

		public virtual bool TryGetRootPropertyValue(PropertyKey key, out object value) {
			// Used when a property request arrives with no ID list: values stored in
			// RootPropertyStore take precedence, then a built-in default exists for PropSheetClsid
			// only, and any other key reports false.
			if (RootPropertyStore.TryGetValue(key, out value)) return true;
			// default unless specified otherwise
			if (key == PropertyStore.PropSheetClsid) {
				value = "{883373c3-bf89-11d1-be35-080036b11a03}";
				return true;
			}
			return false;
		}

		protected virtual void PreviewOnNotify(object sender, NotifyEventArgs e) {
			// Called for Notify commands before the Notify event; overriding it lets a derived
			// class inspect or filter a notification, and not calling the base method suppresses
			// the event.
			OnNotify(sender, e);
		}

		/// <summary>
		/// Invokes the Notify event. This method can be overridden in ShellFolderServer derived classes.
		/// </summary>
		protected virtual void OnNotify(object sender, NotifyEventArgs e) {
			Notify?.Invoke(sender, e);
		}

		/// <summary>
		/// Invokes the FolderInit event. This method can be overridden in ShellFolderServer derived classes.
		/// </summary>
		protected virtual void OnFolderInit(object sender, FolderInitEventArgs e) {
			FolderInit?.Invoke(sender, e);
		}

		/// <summary>
		/// Invokes the Licensing event. This method can be overridden in ShellFolderServer derived classes.
		/// </summary>
		protected virtual void OnLicensing(object sender, LicensingEventArgs e) {
			Licensing?.Invoke(sender, e);
		}

		/// <summary>
		/// Returns a ShellFolder instance given its PIDL.
		/// </summary>
		protected virtual ShellFolder GetFolder(ShellItemIdList idList) {
			// Unlike GetItem, a null ID list throws here. Resolution is recursive: for root/A/B
			// the cache is checked, then root/A is resolved, which resolves root, and each
			// parent's GetItem supplies the next child, caching every folder found on the way.
			if (idList == null) throw new ArgumentNullException(nameof(idList));
			var ShellFolder = GetFromCache(idList) as ShellFolder;
			if (ShellFolder == null) {
				// A last ID not marked IsKnown is taken as pointing at the root, which is built by
				// GetRootShellFolderInternal and cached instead of being looked up through a
				// parent.
				if (idList.Last != null && !idList.Last.IsKnown) {
					ShellFolder rootShellFolder = GetRootShellFolderInternal(idList);
					if (rootShellFolder == null) return null;
					rootShellFolder.FolderServer = this;
					ShellFolder = rootShellFolder;
					if (ShellFolder == null || ShellFolder is EmptyRootShellFolder) {
						var rootPath = idList.GetPath();
						if (rootPath == null) idList.ToString();
						ShellFolder = ShellFolder ?? new EmptyRootShellFolder(idList);
					}
					AddToCache(ShellFolder);
					return ShellFolder;
				}
				
				var parentIdList = idList.Parent;
				if (parentIdList == null) {
					// A list with no parent ends the walk: a terminator list resolves to no
					// folder, while any other parentless list is treated as an invalid state and
					// throws.
					if (idList.IsTerminator) return null;
					throw new InvalidOperationException();
				}
				var parentFolder = GetFolder(parentIdList);
				if (parentFolder == null) return null;
				var childId = idList.Last;
				if (childId == null) throw new InvalidOperationException();
				// The parent returns any ShellItem for the child ID; a non-folder child yields
				// null here and is not cached by this method.
				ShellFolder = parentFolder.GetItem(childId) as ShellFolder;
				if (ShellFolder != null) AddToCache(ShellFolder);
			}
			return ShellFolder;
		}

		/// <summary>
		/// Returns a ShellItem instance given its PIDL.
		/// </summary>
		protected virtual ShellItem GetItem(ShellItemIdList idList) {
			// Null input returns null rather than throwing. Folders are tried first through
			// GetFolder, and only when that fails is the item looked up in its parent folder by
			// its last ID.
			if (idList == null) return null;
			var item = GetFromCache(idList);
			if (item != null) return item;
			item = GetFolder(idList);
			if (item != null) {
				// AddOrUpdate replaces any existing entry, so caching an item again after
				// GetFolder has already cached it is harmless.
				AddToCache(item);
				return item;
			}
			var childId = idList.Last;
			if (childId == null) return null;
			var parentIdList = idList.Parent;
			if (parentIdList == null) return null;
			var parentFolder = GetFolder(parentIdList);
			if (parentFolder == null) return null;
			item = parentFolder.GetItem(childId);
			if (item != null) AddToCache(item);
			return item;
		}

		protected virtual void AddToCache(ShellItem item) {
			// Null throws even when caching is off. Items whose CanBeCached is false are never
			// stored, so they are rebuilt through their parent on each lookup.
			if (item == null) throw new ArgumentNullException(nameof(item));
			if (!IsCacheEnabled) return;
			if (!item.CanBeCached) return;
			// When an entry already exists for the ID list, the newest instance replaces it
			// instead of the first one being kept.
			_cacheByIdList.AddOrUpdate(item.IdList, item, (k, old) => item);
		}

		protected virtual ShellItem GetFromCache(ShellItemIdList idList) {
			if (idList == null) throw new ArgumentNullException(nameof(idList));
			// With caching off this always reports a miss, which forces callers back to the parent
			// lookup path.
			if (!IsCacheEnabled) return null;
			_cacheByIdList.TryGetValue(idList, out var item);
			return item;
		}

		protected virtual ShellItem RemoveFromCache(ShellItemIdList idList) {
			if (idList == null) throw new ArgumentNullException(nameof(idList));
			// Returns the removed item, or null when nothing was stored or caching is off.
			if (!IsCacheEnabled) return null;
			_cacheByIdList.TryRemove(idList, out var item);
			return item;
		}

		protected void LogInfo(object value, [CallerMemberName] string methodName = null) {
			// CallerMemberName fills methodName with the calling member's name, so Log sees which
			// handler produced the message.
			Log(TraceLevel.Info, value, methodName);
		}

		/// <summary>
		/// Does nothing in this class; a derived class overrides it to capture the warnings and
		/// info messages raised while resolving items.
		/// </summary>
		protected virtual void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null) {
		}

		/// <summary>
		/// Traces the specified message.
		/// </summary>
		public static void Trace(TraceLevel level, string value) {
			// Static, so it always traces through IpcServer.Default, not through the server chosen
			// by a particular instance's Start.
			IpcServer.Default.Trace(level, value);
		}

		/// <summary>
		/// Starts the Folder server.
		/// </summary>
		public void Start() {
			Start(null);
		}

		/// <summary>
		/// Starts the Folder server.
		/// </summary>
		public virtual void Start(ShellFolderConfiguration configuration) {
			// A null configuration is replaced by a default one, which is then kept in
			// Configuration for the rest of the server's life.
			if (configuration == null) configuration = new ShellFolderConfiguration();
			Configuration = configuration;
			Installer installer = new Installer();
			installer.Configuration = configuration;
			installer.Logger = configuration.Logger;
			var nativeProxy = configuration.NativeProxy;
			// Proxy choice in order: a proxy already set in the configuration, a new proxy built
			// from NativeDllPath (stored back so the configuration and later callers share it), or
			// the default proxy.
			if (nativeProxy == null) {
				if (configuration.NativeDllPath != null) {
					nativeProxy = NativeProxy.AddProxy(configuration);
					configuration.NativeProxy = nativeProxy;
				} else {
					nativeProxy = NativeProxy.Default;
				}
			}
			var ipcServer = nativeProxy.IpcServer;
			_ipcServer = ipcServer;
			ipcServer.Logger = configuration.Logger;
			// Logger and impersonation settings are copied onto the IPC server before any handler
			// is subscribed or the server starts listening.
			ipcServer.ImpersonateClient = configuration.ImpersonateClient;

			// Every handler is subscribed before ipcServer.Start, so the first request that
			// arrives already finds its handler. Calling Start twice without Stop in between
			// subscribes each handler twice.
			ipcServer.Licensing += IpcServer_Licensing;

			ipcServer.FolderGetPaneState += IpcServer_FolderGetPaneState;
			ipcServer.FolderGetColumn += IpcServer_FolderGetColumn;
			ipcServer.FolderGetDefaultColumnState += IpcServer_FolderGetDefaultColumnState;
			ipcServer.FolderParseDisplayName += IpcServer_FolderParseDisplayName;
			ipcServer.Command += IpcServer_Command;
			ipcServer.DictionaryCommand += IpcServer_DictionaryCommand;
			ipcServer.FolderEnumInit += IpcServer_FolderEnumInit;
			ipcServer.FolderEnumNext += IpcServer_FolderEnumNext;
			ipcServer.ItemGetDisplayName += IpcServer_ItemGetDisplayName;
			ipcServer.ItemGetAttributes += IpcServer_ItemGetAttributes;
			ipcServer.ItemGetProperty += IpcServer_ItemGetProperty;
			ipcServer.ItemGetPropertyValue += IpcServer_ItemGetPropertyValue;
			ipcServer.ItemSetPropertyValue += IpcServer_ItemSetPropertyValue;
			ipcServer.ItemIsPropertyWritable += IpcServer_ItemIsPropertyWritable;
			ipcServer.ItemCompare += IpcServer_ItemCompare;
			ipcServer.ItemStreamInit += IpcServer_ItemStreamInit;
			ipcServer.ItemStreamStat += IpcServer_ItemStreamStat;
			ipcServer.ItemStreamRead += IpcServer_ItemStreamRead;
			ipcServer.ItemStreamSeek += IpcServer_ItemStreamSeek;
			ipcServer.IconGetLocation += IpcServer_IconGetLocation;
			ipcServer.ImageGetLocation += IpcServer_ImageGetLocation;
			// The server starts listening only after all subscriptions; the native registration
			// follows, built from the configuration's NativeDllRegistration.
			ipcServer.Start(configuration.IpcFormat, configuration.ThrowOnDuplicateEndPoint);
			nativeProxy.Register(new ShellFolderRegistration(configuration.NativeDllRegistration));
		}

		/// <summary>
		/// Stop listening to incoming calls.
		/// </summary>
		public static void StopListening() {
			// Static and bound to IpcServer.Default: it stops accepting calls but does not detach
			// any instance's handlers, and uses the same timeout value as Stop.
			IpcServer.Default.Stop(IpcServer.SERVER_STOP_FLAGS.SERVER_STOP_STOP_LISTENING, 30000);
		}

		/// <summary>
		/// Stops the folder server.
		/// </summary>
		public void Stop() {
			// The parameterless overload waits for calls already in progress to finish.
			Stop(ServerStopOptions.WaitForCallsToComplete);
		}

		/// <summary>
		/// Stops the folder server.
		/// </summary>
		public virtual void Stop(ServerStopOptions options) {
			var ipcServer = _ipcServer;
			if (ipcServer != null) {
				// The options value is cast directly to SERVER_STOP_FLAGS, so both enums must
				// share numeric values. The server is stopped first and the handlers detached
				// afterwards; _ipcServer is kept, so a repeated Stop just removes handlers that
				// are no longer attached.
				ipcServer.Stop((IpcServer.SERVER_STOP_FLAGS)options, 30000);
				ipcServer.FolderGetPaneState -= IpcServer_FolderGetPaneState;
				ipcServer.FolderGetColumn -= IpcServer_FolderGetColumn;
				ipcServer.FolderGetDefaultColumnState -= IpcServer_FolderGetDefaultColumnState;
				ipcServer.FolderParseDisplayName -= IpcServer_FolderParseDisplayName;
				ipcServer.Command -= IpcServer_Command;
				ipcServer.DictionaryCommand -= IpcServer_DictionaryCommand;
				ipcServer.FolderEnumInit -= IpcServer_FolderEnumInit;
				ipcServer.FolderEnumNext -= IpcServer_FolderEnumNext;
				ipcServer.ItemGetDisplayName -= IpcServer_ItemGetDisplayName;
				ipcServer.ItemGetAttributes -= IpcServer_ItemGetAttributes;
				ipcServer.ItemGetProperty -= IpcServer_ItemGetProperty;
				ipcServer.ItemGetPropertyValue -= IpcServer_ItemGetPropertyValue;
				ipcServer.ItemSetPropertyValue -= IpcServer_ItemSetPropertyValue;
				ipcServer.ItemIsPropertyWritable -= IpcServer_ItemIsPropertyWritable;
				ipcServer.ItemCompare -= IpcServer_ItemCompare;
				ipcServer.ItemStreamInit -= IpcServer_ItemStreamInit;
				ipcServer.ItemStreamStat -= IpcServer_ItemStreamStat;
				ipcServer.ItemStreamRead -= IpcServer_ItemStreamRead;
				ipcServer.ItemStreamSeek -= IpcServer_ItemStreamSeek;
				ipcServer.IconGetLocation -= IpcServer_IconGetLocation;
				ipcServer.ImageGetLocation -= IpcServer_ImageGetLocation;
				ipcServer.Licensing -= IpcServer_Licensing;
			}
		}

		/// <summary>
		/// Registers the native COM dll.
		/// </summary>
		public static void RegisterNativeDll(ShellFolderRegistration registration) {
			if (registration == null) throw new ArgumentNullException(nameof(registration));
			// None registers nothing, Machine registers per machine with no user scope, and every
			// other mode registers per user under the "user" scope.
			if (registration.Mode == RegistrationMode.None) return;
			if (registration.Mode == RegistrationMode.Machine) {
				IpcServer.Default.RegisterServer(false, null, registration);
			} else {
				IpcServer.Default.RegisterServer(true, "user", registration);
			}
		}

		/// <summary>
		/// Registers the native COM dll.
		/// </summary>
		public static void RegisterNativeDll(RegistrationMode mode) {
			RegisterNativeDll(new ShellFolderRegistration(mode));
		}

		/// <summary>
		/// Unregisters the Native dll.
		/// </summary>
		public static void UnregisterNativeDll(RegistrationMode mode) {
			// Mirrors RegisterNativeDll: None does nothing, Machine unregisters per machine, and
			// every other mode unregisters the per-user registration.
			if (mode == RegistrationMode.None) return;
			if (mode == RegistrationMode.Machine) {
				IpcServer.Default.UnregisterServer(false, null);
			} else {
				IpcServer.Default.UnregisterServer(true, "user");
			}
		}

		void IpcServer_Licensing(object sender, LicensingEventArgs e) {
			// Re-raises the IPC licensing event with this server as sender, so subscribers and
			// overrides of OnLicensing see the folder server rather than the IPC object.
			OnLicensing(this, e);
		}

		void IpcServer_ImageGetLocation(object sender, IpcServerImageGetLocationEventArgs e) {
			// Every handler first impersonates the calling client when the proxy is configured to
			// do so, so item lookups run under the client's identity.
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var item = GetItem(e.IdList);
			if (item != null) {
				var thumbnail = item.Thumbnail;
				if (thumbnail != null) {
					// The thumbnail's image at the requested size is preferred; a successful
					// result sets priority 1 << 28 (268435456) and HResult 0.
					var ctt = thumbnail.GetAsImage(e.Width, e.Height);
					if (ctt != null) {
						e.ImageFilePath = ctt.Location;
						e.Options = ctt.Options;
						e.Priority = 1 << 28;
						e.HResult = 0;
					}
				}
				// Falls back to the item's own file when it has a file system path that is not a
				// directory. This relies on e.HResult still holding a non-zero incoming value when
				// the thumbnail gave nothing.
				if (e.HResult != 0) {
					var path = item.FileSystemPath;
					if (path != null && !IOUtilities.PathIsDirectory(path)) {
						e.ImageFilePath = path;
						e.Priority = 1 << 28;
						e.HResult = 0;
					}
				}
			} else {
				LogNotFound(e.IdList);
			}
		}

		/// <summary>
		/// Always adds GIL_FORSHELL to the caller's flags. A valid icon location from the thumbnail
		/// wins, then the location of the thumbnail image converted to an icon (with default
		/// index); otherwise null, which the handler reports as 1.
		/// </summary>
		protected virtual IconLocation GetItemIconLocation(ShellItem item, GILIN options) {
			if (item == null) throw new ArgumentNullException(nameof(item));
			options |= GILIN.GIL_FORSHELL;
			var thumbnail = item.Thumbnail;
			if (thumbnail != null) {
				var tacor = thumbnail.GetAsIcon(options);
				if (tacor != null && tacor.IsValid) return tacor;
				var tacti = thumbnail.GetImageAsIcon(options);
				if (tacti != null && !string.IsNullOrWhiteSpace(tacti.Location)) return new IconLocation { Location = tacti.Location };
			}
			return null;
		}

		void IpcServer_IconGetLocation(object sender, IpcServerIconGetLocationEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var item = GetItem(e.IdList);
			if (item != null) {
				// A null result, or one without a Location, sets HResult 1 (S_FALSE). An unknown
				// item only logs and leaves the incoming HResult unchanged.
				var cti = GetItemIconLocation(item, e.InOptions);
				if (cti != null && cti.Location != null) {
					// Normalize runs before the location, index and flags are copied, so the proxy
					// receives the adjusted values.
					cti.Normalize();
					e.IconFilePath = cti.Location;
					e.IconIndex = cti.Index;
					e.OutOptions = cti.Options;
					e.HResult = 0;
				}
				else {
					e.HResult = 1;
				}
			} else {
				LogNotFound(e.IdList);
			}
		}

		void IpcServer_ItemStreamInit(object sender, IpcServerItemStreamInitEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var item = GetItem(e.IdList);
			if (item != null) {
				// The item's TryGetContent HRESULT is returned as is, even when it produced no
				// content. Any content is stored under the client's cookie and process ID so that
				// later Stat, Read and Seek calls find the same stream.
				var hr = item.TryGetContent(out var content);
				if (content != null) {
					IpcCookie.AssociateShellContent(e.Cookie, e.ClientProcessId, content);
				}
				e.HResult = hr;
			}
		}

		void IpcServer_ItemStreamSeek(object sender, IpcServerItemStreamSeekEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			// A missing stream leaves HResult unchanged; an exception from Seek is converted into
			// its HResult instead of crossing the IPC boundary.
			var content = GetShellContent(e.Cookie, e.ClientProcessId, true);
			if (content != null) {
				try {
					e.NewPosition = content.Seek(e.Offset, e.Origin);
					e.HResult = 0;
				}
				catch (Exception ex) {
					e.HResult = ex.HResult;
				}
			}
		}

		void IpcServer_ItemStreamStat(object sender, IpcServerItemStreamStatEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var content = GetShellContent(e.Cookie, e.ClientProcessId, true);
			if (content != null) {
				try {
					// The STATSTG is filled from the content's own properties; the three
					// timestamps go through ToPositiveFileTime before being placed into the
					// FILETIME fields.
					STATSTG stg = new STATSTG();
					stg.cbSize = content.Length;
					stg.clsid = content.Clsid;
					stg.grfLocksSupported = content.LocksSupported;
					stg.grfMode = content.Mode;
					stg.grfStateBits = content.StateBits;
					stg.pwcsName = content.Name;
					stg.type = content.Type;
					stg.atime = content.LastAccessTime.ToPositiveFileTime();
					stg.ctime = content.CreationTime.ToPositiveFileTime();
					stg.mtime = content.LastWriteTime.ToPositiveFileTime();
					e.Stat = stg;
					e.HResult = 0;
				}
				catch (Exception ex) {
					e.HResult = ex.HResult;
				}
			}
		}

		ShellContent GetShellContent(long nativeCookie, int processId, bool allowNull) {
			// Content associated per client process is tried first, then an IPC stream registered
			// under the same cookie alone; allowNull is passed to both lookups.
			var content = IpcCookie.GetShellContent(nativeCookie, processId, allowNull);
			if (content != null) return content;
			return IpcCookie.GetIpcStream(nativeCookie, allowNull);
		}

		void IpcServer_ItemStreamRead(object sender, IpcServerItemStreamReadEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var content = GetShellContent(e.Cookie, e.ClientProcessId, true);
			if (content != null) {
				// The buffer always has the full requested length while ReadCount holds what was
				// actually read: for 4096 requested with 100 bytes left, Output has 4096 bytes of
				// which only the first 100 are valid.
				e.Output = new byte[e.RequestedCount];
				try {
					e.ReadCount = content.Read(e.Output, e.Output.Length);
					e.HResult = 0;
				}
				catch (Exception ex) {
					e.HResult = ex.HResult;
				}
			}
		}

		public static IEnumerable<ShellItem> EnumerateItems(ShellFolder folder, ShellItemEnumerationOptions options) {
			// Folders that implement IShellItemEnumerator receive the whole options object,
			// including the window handle; all other folders receive only the item types.
			if (folder == null) throw new ArgumentNullException(nameof(folder));
			if (options == null) throw new ArgumentNullException(nameof(options));
			if (folder is IShellItemEnumerator ise) {
				return ise.EnumItems(options);
			} else {
				return folder.EnumItems(options.Types);
			}
		}

		void IpcServer_FolderEnumInit(object sender, IpcServerFolderEnumInitEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var ShellFolder = GetFolder(e.IdList);
			if (ShellFolder != null) {
				// A null enumerable, or a folder that cannot be resolved, leaves HResult unchanged
				// so the proxy sees a failure; otherwise the enumerator is stored under the
				// client's cookie for the FolderEnumNext, Reset and Skip commands.
				var enumerator = EnumerateItems(ShellFolder, new ShellItemEnumerationOptions { Hwnd = e.Hwnd, Types = e.Options })?.GetEnumerator();
				if (enumerator != null) {
					IpcCookie.AssociateShellItemEnumerator(e.Cookie, e.ClientProcessId, enumerator);
					e.HResult = 0;
				}
			}
		}

		void IpcServer_FolderEnumNext(object sender, IpcServerFolderEnumNextEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var enumerator = IpcCookie.GetShellItemIEnumerator(e.Cookie, e.ClientProcessId, true);
			if (enumerator != null) {
				// A request for one item avoids building a list. In both paths each returned item
				// is cached, so later requests for its full ID list hit the cache instead of going
				// through the parent, and a null item throws SHB0003.
				if (e.RequestedCount == 1) {
					if (enumerator.MoveNext()) {
						var item = enumerator.Current;
						if (item == null) throw new ValviVanException("SHB0003: Shell folder enumerator cannot return a null ShellItem instance.");
						e.ChildIds = new ShellItemId[] { item.Id };
						AddToCache(item);
					}
				} else {
					List<ShellItemId> idLists = new List<ShellItemId>();
					for (int i = 0; i < e.RequestedCount; i++) {
						if (!enumerator.MoveNext()) break;
						var item = enumerator.Current;
						if (item == null) throw new ValviVanException("SHB0003: Shell folder enumerator cannot return a null ShellItem instance.");
						idLists.Add(item.Id);
						AddToCache(item);
					}
					// When the enumerator is exhausted ChildIds stays unset rather than being an
					// empty array.
					if (idLists.Count > 0) e.ChildIds = idLists.ToArray();
				}
				// 0 (S_OK) only when the fetched count equals the requested count, otherwise 1
				// (S_FALSE): asking for 10 with 3 items left fetches 3 and returns S_FALSE, as an
				// IEnumIDList caller expects.
				e.HResult = e.FetchedCount == e.RequestedCount ? 0 : 1;
			}
		}

		void IpcServer_FolderParseDisplayName(object sender, IpcServerFolderParseDisplayNameEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var folder = GetFolder(e.IdList);
			if (folder != null) {
				// ParseItem is tried first; on success the whole name counts as consumed except a
				// trailing directory separator, so "Docs\" of length 5 gives Eaten 4.
				var item = folder.ParseItem(e.DisplayName, out var relativeIdl);
				if (item != null) {
					e.RelativeIdList = relativeIdl;
					if (e.DisplayName != null && e.DisplayName.Length > 0 && e.DisplayName[e.DisplayName.Length - 1] == Path.DirectorySeparatorChar) {
						e.Eaten = e.DisplayName.Length - 1;
					} else {
						e.Eaten = e.DisplayName.Length;
					}
					e.Attributes = item.Attributes;
					e.HResult = 0;
				} else if (folder.TryParseItem(e.BindContext, e.DisplayName, out var eat, out var atts, out relativeIdl)) {
					e.RelativeIdList = relativeIdl;
					e.Eaten = eat;
					e.Attributes = atts;
					e.HResult = 0;
				} else {
					LogNotFound(e.IdList);
					e.HResult = ERROR_FILE_NOT_FOUND_HRESULT;
				}
			} else {
				// A failure to resolve the parent folder is reported as path-not-found, while a
				// name the folder cannot parse is file-not-found.
				e.HResult = ERROR_PATH_NOT_FOUND_HRESULT;
			}
		}

		protected virtual bool TryCompareIdLists(ShellItemIdList idList1, ShellItemIdList idList2, SHCIDS options, out CompareIdReturnValue value) {
			// Returns false in this class, so comparison falls back to the items' own TryCompare;
			// override it to compare ID lists without resolving any items.
			value = CompareIdReturnValue.Unspecified;
			return false;
		}

		void IpcServer_ItemCompare(object sender, IpcServerItemCompareEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			// Comparison results are carried in the low 16 bits: equal gives 0, follows gives 1
			// and precedes gives ushort.MaxValue (0xFFFF), which read as a signed 16-bit value is
			// -1. An Unspecified result leaves HResult unchanged.
			if (TryCompareIdLists(e.IdList1, e.IdList2, e.Options, out var result)) {
				switch (result) {
					case CompareIdReturnValue.LeftEqualsRight:
						e.HResult = 0;
						break;

					case CompareIdReturnValue.LeftFollowsRight:
						e.HResult = 1;
						break;

					case CompareIdReturnValue.LeftPrecedesRight:
						e.HResult = ushort.MaxValue;
						break;
				}
			} else {
				// Used only when TryCompareIdLists declines; both items must resolve and the first
				// item must accept the comparison, otherwise the incoming HResult is kept.
				var item1 = GetItem(e.IdList1);
				var item2 = GetItem(e.IdList2);
				if (item1 != null && item2 != null && item1.TryCompare(item2, e.Options, out result)) {
					switch (result) {
						case CompareIdReturnValue.LeftEqualsRight:
							e.HResult = 0;
							break;

						case CompareIdReturnValue.LeftFollowsRight:
							e.HResult = 1;
							break;

						case CompareIdReturnValue.LeftPrecedesRight:
							e.HResult = ushort.MaxValue;
							break;
					}
				}
			}
		}

		void IpcServer_ItemGetAttributes(object sender, IpcServerItemGetAttributesEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var item = GetItem(e.IdList);
			if (item != null) {
				// The item's full attribute set is returned; the requested mask is only written to
				// the log.
				e.Attributes = item.Attributes;
				LogInfo($"item: '{item.FullDisplayName}' Mask: {e.AttributesMask} Attributes: {e.Attributes}");
				e.HResult = 0;
			} else {
				LogInfo($"No item. Mask: {e.AttributesMask} Attributes: {e.Attributes}");
				var parentIdList = e.IdList.Parent;
				if (parentIdList != null) {
					var parentFolder = GetFolder(parentIdList);
					if (parentFolder != null) {
						// For an item that cannot be resolved, its parent folder may still report
						// attributes for the relative ID list, which lets a folder answer without
						// building a ShellItem.
						var relativeIdList = e.IdList.RelativeFromParent;
						if (relativeIdList != null && parentFolder.TryGetAttributes(relativeIdList, out var attributes)) {
							e.Attributes = attributes;
							e.HResult = 0;
						} else {
							e.HResult = ERROR_FILE_NOT_FOUND_HRESULT;
							LogNotFound(e.IdList, hr: e.HResult);
						}
					} else {
						e.HResult = ERROR_PATH_NOT_FOUND_HRESULT;
						LogNotFound(e.IdList, hr: e.HResult);
					}
				} else {
					LogNotFound(e.IdList);
				}
			}
		}

		void IpcServer_ItemGetDisplayName(object sender, IpcServerItemGetDisplayNameEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var item = GetItem(e.IdList);
			if (item != null) {
				// Mapping of SHGDN flags: FORPARSING without INFOLDER gives a full name
				// (FullDisplayName when FORADDRESSBAR is set, otherwise FullParsingName),
				// FORPARSING with INFOLDER gives ParsingName, and anything else gives DisplayName.
				if (e.DesignName.HasFlag(SHGDNF.SHGDN_FORPARSING) && !e.DesignName.HasFlag(SHGDNF.SHGDN_INFOLDER)) {
					if (e.DesignName.HasFlag(SHGDNF.SHGDN_FORADDRESSBAR)) {
						e.Name = item.FullDisplayName;
					} else {
						e.Name = item.FullParsingName;
					}
				} else if (e.DesignName.HasFlag(SHGDNF.SHGDN_FORPARSING)) {
					e.Name = item.ParsingName;
				} else {
					e.Name = item.DisplayName;
				}
				e.HResult = 0;
			} else {
				var parentIdList = e.IdList.Parent;
				if (parentIdList != null) {
					var folder = GetFolder(parentIdList);
					if (folder != null) {
						var relativeIdList = e.IdList.RelativeFromParent;
						if (relativeIdList != null) {
							// Without an item, the parent folder is asked first for a name
							// honoring the flags; if it declines, a flag-free name is fetched and
							// the same SHGDN rules are applied by combining it with the folder's
							// full names.
							if (folder.TryGetDisplayName(relativeIdList, e.DesignName, out var name)) {
								e.Name = name;
								e.HResult = 0;
								return;
							} else {
								if (folder.TryGetDisplayName(relativeIdList,  out var difName)) {
									if (e.DesignName.HasFlag(SHGDNF.SHGDN_FORPARSING) && !e.DesignName.HasFlag(SHGDNF.SHGDN_INFOLDER)) {
										if (e.DesignName.HasFlag(SHGDNF.SHGDN_FORADDRESSBAR)) {
											// For full names the relative name is appended to the
											// folder's full display or parsing name through
											// PathCombineNoCheck, matching the shape of the names
											// returned for resolved items.
											e.Name = IOUtilities.PathCombineNoCheck(folder.FullDisplayName, difName);
										} else {
											e.Name = IOUtilities.PathCombineNoCheck(folder.FullParsingName, difName);
										}
									} else {
										e.Name = difName;
									}
									e.HResult = 0;
									return;
								}
							}
						}
						// Reached when the relative ID list is null or both name lookups fail, so
						// the item counts as missing from a folder that does exist.
						e.HResult = ERROR_FILE_NOT_FOUND_HRESULT;
						LogNotFound(e.IdList, hr: e.HResult);
					} else {
						e.HResult = ERROR_PATH_NOT_FOUND_HRESULT;
						LogNotFound(e.IdList, hr: e.HResult);
					}
				} else {
					LogNotFound(e.IdList);
				}
			}
		}

		void IpcServer_DictionaryCommand(object sender, IpcServerDictionaryCommandEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			// An ID list that was given but does not resolve stops here with the HResult
			// untouched. A null ID list lets item be null, and commands that do not need an item
			// carry on; those that do need one log and stop.
			var item = GetItem(e.IdList);
			if (item == null && e.IdList != null) {
				LogNotFound(e.IdList);
				return;
			}
			switch (e.Command) {
				// Dispatch by command: menu commands go to the context-menu helpers, item
				// operations go through the parent folder, and the commands below that need a
				// ShellFolder silently do nothing when the item is not a folder.
				case IcpServerDictionaryCommand.QueryContextMenu:
					OnQueryContextMenu(e, item);
					break;

				case IcpServerDictionaryCommand.MergeContextMenu:
					OnMergeContextMenu(e, item);
					break;

				case IcpServerDictionaryCommand.MergeMenu:
					// With the early return above, item can only be null here when the request
					// carried no ID list.
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnMergeMenu(e, item);
					break;

				case IcpServerDictionaryCommand.UnmergeMenu:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnUnmergeMenu(e, item);
					break;

				case IcpServerDictionaryCommand.InvokeCommand:
					OnInvokeCommand(e, item);
					break;

				case IcpServerDictionaryCommand.MapCommandName:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnMapCommandName(e, item);
					break;

				case IcpServerDictionaryCommand.ModifyContextMenuFlags:
					OnModifyContextMenuFlags(e, item);
					break;

				case IcpServerDictionaryCommand.GetVerb:
					OnGetVerb(e);
					break;

				case IcpServerDictionaryCommand.RemoveItem:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnRemoveItem(e, item);
					// The file system path is read from the same item object after the operation
					// has run and added to the output when the item has one.
					AddFileSystemInfo(e, item);
					break;

				case IcpServerDictionaryCommand.RecycleItem:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnRecycleItem(e, item);
					AddFileSystemInfo(e, item);
					break;

				case IcpServerDictionaryCommand.SetNameOf:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnSetNameOf(e, item);
					AddFileSystemInfo(e, item);
					break;

				case IcpServerDictionaryCommand.RenameItem:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnRenameItem(e, item);
					AddFileSystemInfo(e, item);
					break;

				case IcpServerDictionaryCommand.MoveItem:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnMoveItem(e, item);
					AddFileSystemInfo(e, item);
					break;

				case IcpServerDictionaryCommand.QueryStatus:
					if (item is ShellFolder sqs) {
						OnQueryStatus(e, sqs);
						break;
					}
					break;
				
				case IcpServerDictionaryCommand.Exec:
					if (item is ShellFolder sq) {
						OnExec(e, sq);
						break;
					}
					break;
				
				case IcpServerDictionaryCommand.ApplyPropertiesToItemGet:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnApplyPropertiesToItemGet(e, item);
					AddFileSystemInfo(e, item);
					break;

				case IcpServerDictionaryCommand.ApplyPropertiesToItemSet:
					if (item == null) {
						LogNotFound(e.IdList);
						break;
					}
					OnApplyPropertiesToItemSet(e, item);
					AddFileSystemInfo(e, item);
					break;

				case IcpServerDictionaryCommand.GetInfoBar:
					if (item is ShellFolder xf) {
						OnGetInfoBar(e, xf);
						break;
					}
					break;

				case IcpServerDictionaryCommand.GetInfoBarMenu:
					if (item is ShellFolder xm) {
						OnGetInfoBarMenu(e, xm);
						break;
					}
					break;

				case IcpServerDictionaryCommand.HandleInfoBarMenu:
					if (item is ShellFolder xmm) {
						HandleInfoBarMenu(e, xmm);
						break;
					}
					break;

				case IcpServerDictionaryCommand.Refresh:
					if (item is ShellFolder xme) {
						// Refresh passes the input as a read-only managed dictionary to the folder
						// and reports 0 whether or not the item was a folder.
						var xmeea = new DictionaryEventArgs(e.Input.ToReadOnlyManagedDictionary(), false);
						OnRefreshEvent(xme, xmeea);
					}
					e.HResult = 0;
					break;

				case IcpServerDictionaryCommand.FileDialogEvent:
					if (item is ShellFolder fdf) {
						OnFileDialogEvent(e, fdf);
						break;
					}
					break;

				case IcpServerDictionaryCommand.GetFolderSettings:
					if (item is ShellFolder fdg) {
						OnGetFolderSettings(e, fdg);
						break;
					}
					break;
				
				case IcpServerDictionaryCommand.ManageColumns:
					if (item is ShellFolder fdc) {
						OnManageColumns(e, fdc);
						break;
					}
					break;

				case IcpServerDictionaryCommand.GetUri:
					if (item is ShellFolder gu) {
						OnGetUri(e, gu);
						break;
					}
					break;

				case IcpServerDictionaryCommand.GetCustomColumnDetailsOf:
					if (item is ShellFolder gci) {
						OnGetDynamicColumnDetails(e, gci);
						break;
					}
					break;

				case IcpServerDictionaryCommand.SelectAndEditItem:
					if (item is ShellFolder sted) {
						OnSelectAndEditItem(e, sted);
						break;
					}
					break;
				
				case IcpServerDictionaryCommand.GetDataObject:
					if (item is ShellFolder dg) {
						OnGetDataObject(e, dg);
						break;
					}
					break;
				
				case IcpServerDictionaryCommand.DragDropGetParams:
					if (item is ShellFolder dlp) {
						OnDragDropGetParams(e, dlp);
						break;
					}
					break;

				case IcpServerDictionaryCommand.GetMaxLength:
					if (item is ShellFolder gml) {
						OnNameGetMaxLength(e, gml);
						break;
					}
					break;

				case IcpServerDictionaryCommand.GetFileDialogProperties:
					if (item is ShellFolder fdlg) {
						OnGetFileDialogProperties(e, fdlg);
						break;
					}
					break;
				
				case IcpServerDictionaryCommand.GetValidCharacters:
					if (item is ShellFolder gvch) {
						OnGetNameValidCharacters(e, gvch);
						break;
					}
					break;

				case IcpServerDictionaryCommand.DataObjectEnumFormatEtc:
					// The four data-object commands locate an OnDemandDataObject by the
					// "IpcCookie" value in the input; without one the command does nothing and the
					// HResult stays as received.
					GetOnDemandDataObject(e)?.OnDataObjectEnumFormatEtc(e);
					break;

				case IcpServerDictionaryCommand.DataObjectGetData:
					GetOnDemandDataObject(e)?.OnDataObjectGetData(e);
					break;
				
				case IcpServerDictionaryCommand.DataObjectQueryData:
					GetOnDemandDataObject(e)?.OnDataObjectQueryData(e);
					break;
				
				case IcpServerDictionaryCommand.DataObjectSetData:
					GetOnDemandDataObject(e)?.OnDataObjectSetData(e);
					break;

				case IcpServerDictionaryCommand.DragEnter:
					OnDragDropTargetEvent(DragDropTargetEventType.DragEnter, e, item);
					break;

				case IcpServerDictionaryCommand.DragLeave:
					OnDragDropTargetEvent(DragDropTargetEventType.DragLeave, e, item);
					break;

				case IcpServerDictionaryCommand.DragOver:
					OnDragDropTargetEvent(DragDropTargetEventType.DragOver, e, item);
					break;

				case IcpServerDictionaryCommand.Drop:
					OnDragDropTargetEvent(DragDropTargetEventType.DragDrop, e, item);
					break;

				case IcpServerDictionaryCommand.DidDragDrop:
					OnDragDropTargetEvent(DragDropTargetEventType.Prepare, e, item);
					break;

				case IcpServerDictionaryCommand.BeginDragDrop:
					OnDragDropTargetEvent(DragDropTargetEventType.Begin, e, item);
					break;
			}
		}

		static OnDemandDataObject GetOnDemandDataObject(IpcServerDictionaryCommandEventArgs e) {
			// A missing "IpcCookie" key yields 0, which is passed on to IpcCookie like any other
			// cookie.
			var cookie = e.Input.GetValue<long>("IpcCookie", 0);
			return IpcCookie.GetOnDemandDataObject(cookie, true);
		}

		static void AddFileSystemInfo(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			// Items without a file system path add nothing, so the output omits the key rather
			// than carrying null.
			string path = item.FileSystemPath;
			if (path == null) return;
			e.Output.SetValue("FileSystemPath", path);
		}

		void OnRefreshEvent(ShellFolder folder, EventArgs e) {
			folder.OnRefresh(this, e);
		}

		protected virtual void OnDragDropTarget(DragDropTargetEventArgs e) {
			// Default dispatch hands the event to the target item; a null item, or null args,
			// makes it a no-op.
			e?.Item?.OnDragDropTarget(e);
		}

		void OnDragDropTargetEvent(DragDropTargetEventType type, IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			DragDropTargetEventArgs dde = new DragDropTargetEventArgs(type, item);
			// The buffer options are read for every event type; the default BufferSize here
			// matches the default used by OnDragDropGetParams.
			dde.StreamsAreRealized = e.Input.GetValue<bool>("StreamsAreRealized", false);
			dde.BufferSize = e.Input.GetValue<int>("BufferSize", 1040384);
			// DragLeave carries no window, key state, position, allowed effect or data formats,
			// and sends no Effect back.
			if (type != DragDropTargetEventType.DragLeave) {
				dde.Hwnd = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
				dde.KeyState = e.Input.GetValue<int>("KeyState", 0);
				dde.X = e.Input.GetValue<int>("X", 0);
				dde.Y = e.Input.GetValue<int>("Y", 0);
				// A request without an "Effect" value allows all drop effects.
				dde.AllowedEffect = e.Input.GetValue<DragDropEffects>("Effect", DragDropEffects.All);
				// Formats come from a registered on-demand data object when the input names one;
				// otherwise they are rebuilt from the serialized "Formats" list.
				var onDemandDataObject = GetOnDemandDataObject(e);
				if (onDemandDataObject != null) {
					dde.OnDemandDataObject = onDemandDataObject;
					foreach (var format in onDemandDataObject.AllFormats) {
						var sdof = new ShellDataObjectFormat(format);
						dde.DataObject.Add(sdof);
					}
				} else {
					var formats = e.Input.GetValue<object[]>("Formats", null);
					if (formats != null) {
						foreach (var obj in formats) {
							// Each serialized format is an IpcDictionary disposed once read; a
							// missing name falls back to the numeric format as text.
							using (var dic = IpcDictionary.FromValue(obj)) {
								if (dic != null) {
									var format = new ShellDataObjectFormat();
									format.Format = dic.GetValue("Format", 0);
									format.Name = dic.GetValue("Name", null as string);
									if (string.IsNullOrWhiteSpace(format.Name)) format.Name = format.Format.ToString();
									format.Data = dic.GetValue("Data", null as byte[]);
									// if data is null, just check for other data enumeration instead
									if (format.Data == null) {
										// Numbered keys are read until the first gap: "Data0" and
										// "Data1" present with "Data2" missing give two converted
										// blobs, and a later "Data3" is ignored.
										var converteds = new List<byte[]>();
										while (true) {
											var converted = dic.GetValue<byte[]>("Data" + converteds.Count.ToString(), null);
											if (converted == null) break;
											converteds.Add(converted);
										}
										if (converteds.Count > 0) format._convertedDatas = converteds;
									}
									// if data is still null
									if (format.Data == null && format._convertedDatas == null) {
										// File names are tried only when neither "Data" nor any
										// numbered "DataN" was present, and are read with the same
										// rule of stopping at the first missing "FileN".
										var files = new List<string>();
										while (true) {
											var file = dic.GetValue<string>("File" + files.Count.ToString(), null);
											if (file == null) break;
											files.Add(file);
										}
										if (files.Count > 0) format._convertedFiles = files;
									}
									dde.DataObject.Add(format);
								}
							}
						}
					}
				}
			}
			OnDragDropTarget(dde);
			// The handler's HResult and chosen Effect go back to the proxy; only the entering,
			// beginning and preparing events also return the formats the handler added.
			e.HResult = dde.HResult;
			if (type != DragDropTargetEventType.DragLeave) {
				e.Output.SetValue("Effect", dde.Effect);
			}
			switch (type) {
				case DragDropTargetEventType.DragEnter:
				case DragDropTargetEventType.Begin:
				case DragDropTargetEventType.Prepare:
					if (dde._formats.Count > 0) {
						var shellFormats = new List<object>();
						foreach (var shellFormat in dde._formats) {
							var dic = new IpcDictionary();
							// Each format the handler added is sent as a small dictionary of its
							// format key and data.
							dic.SetValue("Format", shellFormat.Key);
							dic.SetValue("Data", shellFormat.Value);
							shellFormats.Add(dic);
						}
						e.Output.SetValue("Formats", shellFormats);
					}
					break;
			}
		}

		void OnSetNameOf(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var args = new ShellOperationEventArgs();
			args.Item = item;
			args.Operation = ShellOperation.SetNameOf;
			args.DesignName = e.Input.GetValue<SHGDNF>("Flags", SHGDNF.SHGDN_NORMAL);
			args.HwndOwner = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			args.NewName = e.Input.GetValue<string>("Name", null);
			// Item operations are dispatched to the item's parent folder, so the item must have a
			// Parent. The new ID list is reduced to its last ID, so SetNameOf returns a
			// single-level child ID list.
			item.Parent.OnOperate(args);
			e.HResult = args.HResult;
			if (args.NewIdList != null) {
				var childId = args.NewIdList.Last;
				if (childId != null) {
					e.Output.SetValue("Pidl", new ShellItemIdList(childId).Data);
				}
			}
		}

		void OnRemoveItem(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var args = new ShellOperationEventArgs();
			args.Operation = ShellOperation.RemoveItem;
			// A missing "Flags" value means TSF_NORMAL. No ID list is returned because removal
			// leaves nothing to point at.
			args.Flags = e.Input.GetValue<TRANSFER_SOURCE_FLAGS>("Flags", TRANSFER_SOURCE_FLAGS.TSF_NORMAL);
			args.Item = item;
			item.Parent.OnOperate(args);
			e.HResult = args.HResult;
		}

		void OnRenameItem(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var args = new ShellOperationEventArgs();
			args.Operation = ShellOperation.RenameItem;
			args.Flags = e.Input.GetValue<TRANSFER_SOURCE_FLAGS>("Flags", TRANSFER_SOURCE_FLAGS.TSF_NORMAL);
			args.NewName = e.Input.GetValue<string>("Name", null);
			args.Item = item;
			// Unlike SetNameOf, RenameItem returns the full new ID list data, not just its last
			// ID.
			item.Parent.OnOperate(args);
			if (args.NewIdList != null) {
				e.Output.SetValue("Pidl", args.NewIdList.Data);
			}
			e.HResult = args.HResult;
		}

		void OnMoveItem(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var args = new ShellOperationEventArgs();
			args.Operation = ShellOperation.MoveItem;
			args.Flags = e.Input.GetValue<TRANSFER_SOURCE_FLAGS>("Flags", TRANSFER_SOURCE_FLAGS.TSF_NORMAL);
			args.NewName = e.Input.GetValue<string>("Name", null);
			args.Item = item;
			byte[] parent = e.Input.GetValue<byte[]>("Parent", null);
			// An empty or missing "Parent" leaves ParentIdList unset, so the folder has no
			// destination from the request.
			if (parent != null && parent.Length > 0) args.ParentIdList = new ShellItemIdList(parent);
			item.Parent.OnOperate(args);
			if (args.NewIdList != null) {
				e.Output.SetValue("Pidl", args.NewIdList.Data);
			}
			e.HResult = args.HResult;
		}

		void OnQueryStatus(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			var args = new CommandQueryStatusEventArgs();
			args.Folder = folder;
			args.Group = e.Input.GetValue<Guid>("CommandGroup", default(Guid));
			if (e.Input.ContainsKey("CommandTextType")) {
				args.RequiredCommandTextType = e.Input.GetValue<OLECMDTEXTF>("CommandTextType", OLECMDTEXTF.OLECMDTEXTF_NONE);
			}
			// Command IDs are read from "CommandId0", "CommandId1" and so on until the first
			// missing key; each starts as OLECMDF_NOTSUPPORTED until the folder marks it
			// otherwise.
			int i = 0;
			while (true) {
				var key = "CommandId" + i;
				if (!e.Input.ContainsKey(key)) break;
				args._identifiers.Add(e.Input.GetValue<int>(key, 0));
				args._flags.Add(OLECMDF.OLECMDF_NOTSUPPORTED);
				i++;
			}
			folder.OnCommandQueryStatus(this, args);
			// Flags and text are returned only for a non-negative HResult. Text is sent only when
			// non-empty, with the type defaulting to OLECMDTEXTF_NAME when the handler left it at
			// NONE.
			if (args.HResult >= 0) {
				for (i = 0; i < args.Flags.Count; i++) {
					e.Output.SetValue("CommandType" + i, args.Flags[i]);
				}
				if (args.CommandText.Nullify() != null) {
					e.Output.SetValue("CommandText", args.CommandText);
					OLECMDTEXTF textType = args.CommandTextType == OLECMDTEXTF.OLECMDTEXTF_NONE ? OLECMDTEXTF.OLECMDTEXTF_NAME : args.CommandTextType;
					e.Output.SetValue("CommandTextType", textType);
				}
			}
			e.HResult = args.HResult;
		}

		void OnApplyPropertiesToItemGet(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			// Only input keys that parse as property keys are answered; a missing value is sent as
			// null, unparsable keys are skipped, and the reply is always 0.
			foreach (var key in e.Input.Keys) {
				var pk = PropertyKey.FromString(key, false);
				if (pk.HasValue) {
					if (item.TryGetPropertyValue(pk.Value, out var value)) {
						e.Output[key] = value;
					} else {
						e.Output[key] = null;
					}
				}
			}
			e.HResult = 0;

		}

		void OnApplyPropertiesToItemSet(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var args = new ShellOperationEventArgs();
			args.Operation = ShellOperation.SetProperties;
			args.Item = item;
			// Values are collected by PropertyKey, so two input strings naming the same key leave
			// only the later value.
			foreach (var x in e.Input) {
				var pk = PropertyKey.FromString(x.Key, false);
				if (pk.HasValue) {
					args._propertyValues[pk.Value] = x.Value;
				}
			}
			item.Parent.OnOperate(args);
			if (args.NewIdList != null) {
				e.Output.SetValue("Pidl", args.NewIdList.Data);
			}
			e.HResult = args.HResult;
		}

		void OnExec(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			var args = new CommandExecEventArgs();
			args.Folder = folder;
			args.Group = e.Input.GetValue<Guid>("CommandGroup", default(Guid));
			args.Options = e.Input.GetValue<OLECMDEXECOPT>("CommandOptions", OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT);
			args.Id = e.Input.GetValue<int>("CommandId", 0);
			args.AuthNLevel = e.Input.GetValue<int>("AuthnLevel", 0);
			args.AuthNSvc = e.Input.GetValue<int>("AuthnSvc", 0);
			args.AuthZSvc = e.Input.GetValue<int>("AuthzSvc", 0);
			args.CallerPrincipalName = e.Input.GetNullifiedValue("PrincipalName");
			args.CallerProcessId = e.Input.GetValue("CallerProcessId", 0);
			object input;
			// A dictionary-shaped "CommandInput" is converted to a managed dictionary; any other
			// value is passed to the folder unchanged.
			if (e.Input.TryGetValue("CommandInput", out input)) {
				var dicInput = IpcDictionary.FromValue(input);
				if (dicInput != null) {
					args.Input = dicInput.ToManagedDictionary();
				} else {
					args.Input = input;
				}
			}

			folder.OnCommandExec(this, args);
			// Output is returned only when the handler marked it as set and succeeded; dictionary
			// results are serialized through IpcDictionary, other values are sent as they are.
			if (args.HResult >= 0 && args._outputSet) {
				object value;
				if (args.Output is IDictionary) {
					value = IpcDictionary.FromValue(args.Output).Serialize();
				} else {
					value = args.Output;
				}
				e.Output.SetValue("CommandOutput", value);
			}
			e.HResult = args.HResult;
		}

		void OnGetInfoBar(IpcServerDictionaryCommandEventArgs e, ShellFolder folder)
		{
			var ctx = folder.GetInformationBar();
			// A bar is reported only with a non-empty GUID and a message that is not blank; the
			// message is trimmed before being sent.
			if (ctx != null && ctx.Guid != Guid.Empty && !string.IsNullOrWhiteSpace(ctx.Message)) {
				e.Output.SetValue("Guid", ctx.Guid);
				e.Output.SetValue("Message", ctx.Message.Trim());
				e.HResult = 0;
			}
		}

		void OnGetInfoBarMenu(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			var menu = new ShellMenu(this, ShellMenuMergeType.InformationBar);
			Guid guid = e.Input.GetValue<Guid>("Guid", Guid.Empty);
			string message = e.Input.GetValue<string>("Message", null);
			// The bar is rebuilt from the GUID and message sent back by the proxy, and the menu is
			// returned only when the folder added at least one item.
			InformationBar.RoInformationBar bar = new InformationBar.RoInformationBar(guid, message);
			folder.CreateInformationBarMenu(bar, menu);
			if (menu.Items.Count > 0) {
				e.Output.SetValue("Items", menu.Items);
				e.HResult = 0;
			}
		}

		void OnGetDataObject(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			// The on-demand route is tried first; when the folder supplies no on-demand data
			// object, the default data-object route runs instead.
			var dataObjects = GetDataObjects(e);
			var hwnd = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			var evt = new GetOnDemandDataObjectEventArgs(folder, dataObjects, hwnd);
			folder.OnGetOnDemandDataObjectEvent(this, evt);
			var odt = evt.DataObject;
			if (odt != null) {
				odt.Folder = folder;
				odt.Items = dataObjects;
				odt.Hwnd = hwnd;
				// When asked, the file-drop and shell ID list formats are added so that shell
				// targets can use the data object.
				if (odt.AddDefaultFormats) {
					odt.AddFormat(OnDemandDataFormat.CF_HDROP);
					odt.AddFormat(OnDemandDataFormat.CFSTR_SHELLIDLIST);
				}
				e.Output.SetValue("IpcCookie", odt._ipcCookie);
				e.HResult = 0;
			} else {
				var dof = new GetDataObjectEventArgs(folder, dataObjects, hwnd);
				folder.OnGetDataObjectEvent(this, dof);
				// The folder can refuse default data objects, giving E_NOINTERFACE. Otherwise the
				// first object's parent is sent as the common folder together with each object's
				// relative ID list, and objects without one are skipped.
				if (dof.DontUseDefaultDataObjects) {
					e.HResult = HResults.E_NOINTERFACE;
				} else {
					if (dof.DataObjects.Count > 0 && dof.DataObjects[0].Parent != null) {
						e.Output.SetValue("DataObjectsFolder", dof.DataObjects[0].Parent.Data);
						e.Output.SetValue("DataObjects", dof.DataObjects.Where(o => o.RelativeFromParent != null).Select(o => o.RelativeFromParent.Data));
						e.HResult = 0;
						if (dof.Formats.Count > 0) {
							var dfs = new List<object>();
							foreach (var df in dof.Formats) {
								var dic = new IpcDictionary();
								dic.SetValue("Format", df.Key);
								dic.SetValue("Data", df.Value);
								dfs.Add(dic);
							}
							e.Output.SetValue("Formats", dfs);
						}
					}
				}
			}
		}

		void OnGetFileDialogProperties(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			// A missing type reads as 0 and produces no reply; a reply is sent only when the
			// folder's handler changed the properties.
			var type = e.Input.GetValue<FileDialogEventType>("Type", 0);
			if (type == 0) return;
			GetFileDialogPropertiesEventArgs args = new GetFileDialogPropertiesEventArgs(folder, type);
			folder.OnGetFileDialogPropertiesEvent(this, args);
			if (args._changed) {
				e.Output.SetValue("Properties", (int)args.Properties);
				e.HResult = 0;
			}
		}

		void OnNameGetMaxLength(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			// A missing or empty name (after Nullify) gives no reply, as does a handler that
			// changes nothing.
			var name = e.Input.GetValue<string>("Name", null).Nullify();
			if (name == null) return;
			GetNameMaxLengthEventArgs args = new GetNameMaxLengthEventArgs(folder, name);
			folder.OnGetNameMaxLengthEvent(this, args);
			if (args._changed) {
				e.Output.SetValue("MaxLength", args.MaxLength);
				e.HResult = 0;
			}
		}

		void OnGetNameValidCharacters(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			GetNameValidCharactersEventArgs args = new GetNameValidCharactersEventArgs(folder);
			folder.OnGetNameValidCharactersEvent(this, args);
			if (args._changed) {
				e.Output.SetValue("ValidChars", args.ValidCharacters);
				e.Output.SetValue("InvalidChars", args.InvalidCharacters);
				e.HResult = 0;
			}
		}

		void OnDragDropGetParams(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			// Only the five drag and drop commands map to an event type; any other command returns
			// with the HResult unchanged.
			var Message = e.Input.GetValue<IcpServerDictionaryCommand>("Command", IcpServerDictionaryCommand.Unused);
			DragDropTargetEventType type;
			switch (Message) {
				case IcpServerDictionaryCommand.DragEnter:
					type = DragDropTargetEventType.DragEnter;
					break;
				
				case IcpServerDictionaryCommand.DragLeave:
					type = DragDropTargetEventType.DragLeave;
					break;

				case IcpServerDictionaryCommand.DragOver:
					type = DragDropTargetEventType.DragOver;
					break;

				case IcpServerDictionaryCommand.Drop:
					type = DragDropTargetEventType.DragDrop;
					break;
				
				case IcpServerDictionaryCommand.DidDragDrop:
					type = DragDropTargetEventType.Prepare;
					break;
				
				default:
					return;
			}
			GetDragDropParametersEventArgs args = new GetDragDropParametersEventArgs(folder, type);
			args.StreamsAreRealized = e.Input.GetValue<bool>("StreamsAreRealized", false);
			args.BufferSize = e.Input.GetValue<int>("BufferSize", 1040384);
			// _changed is cleared after the incoming values are assigned, so whether a reply is
			// sent depends on what the folder handler does with the args.
			args._changed = false;
			folder.OnGetDragDropParametersEvent(this, args);
			if (args._changed) {
				e.Output.SetValue("StreamsAreRealized", args.StreamsAreRealized);
				e.Output.SetValue("BufferSize", args.BufferSize);
				e.HResult = 0;
			}
		}

		protected virtual int SelectAndEditItem(FolderView folderView, NMCSAEI_FLAGS flags, string path) {
			if (folderView == null) throw new ArgumentNullException(nameof(folderView));
			if (path == null) throw new ArgumentNullException(nameof(path));
			// Selection always includes SVSI_SELECT; SVSI_EDIT is added when the caller asked for
			// in-place editing.
			var svsif = SVSIF.SVSI_SELECT;
			if (flags.HasFlag(NMCSAEI_FLAGS.NMCSAEI_EDIT)) svsif |= SVSIF.SVSI_EDIT;
			int index = -1;
			int attempt = 0;
			while (true) {
				// Items are matched by file system path, ignoring case, across the whole view in
				// view order.
				index = folderView.GetItemIndex((i) => Conversions.EqualsIgnoreCase(i.GetPropertyValue<string>(PropertyStore.FileSystemPath, null), path, false),
					SVGIO.SVGIO_ALLVIEW | SVGIO.SVGIO_FLAG_VIEWORDER);
				// The view is polled because the item may not be listed yet: there are up to 52
				// lookups with 100 ms sleeps between them, about 5.1 seconds in all, before E_FAIL
				// is returned.
				if (index >= 0 || attempt > 50) break;
				Thread.Sleep(100);
				attempt++;
			}
			if (index < 0) return HResults.E_FAIL;
			// All items are deselected first so the new item ends up as the only selection.
			folderView.DeselectAllItems(false);
			var hr = folderView.SelectItem(index, svsif);
			return hr;
		}

		void OnSelectAndEditItem(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			var idBytes = e.Input.GetValue<byte[]>("Item", null);
			if (idBytes == null || idBytes.Length <= 0) return;
			var item = new ShellItemIdList(idBytes);
			var flags = e.Input.GetValue<NMCSAEI_FLAGS>("Flags", NMCSAEI_FLAGS.NMCSAEI_SELECT);
			SelectAndEditItemEventArgs args = new SelectAndEditItemEventArgs(folder, item, flags);
			// The folder's own handler is called first; the view-based selection runs only when it
			// did not set Handled and the ID list has a file system path.
			folder.OnSelectAndEditItemEvent(this, args);
			if (!args.Handled) {
				var path = item.GetFileSystemPath();
				if (path != null) {
					// The shell context is cloned on the calling thread so that the STA task uses
					// the caller's context.
					var ctx = ShellContext.Current.Clone();
					var st = TaskUtilities.StartSTAThreadTask<Task>(async () => {
						// The directory change is flushed first so the view lists the item before
						// the selection loop looks for it.
						ShellUtilities.ChangeNotify(SHCNE.SHCNE_UPDATEDIR, SHCNF.SHCNF_FLUSH, folder.IdList);
						var svb = await ctx.GetValviVanViewAsync(folder).ConfigureAwait(false);
						var view = svb?.FolderView;
						if (view != null) SelectAndEditItem(view, flags, path);
					});
					// The task is not awaited and its exceptions are ignored, so the reply below
					// is sent before selection completes.
					st.Forget(typeof(Exception));
				}
			}
			e.HResult = 0;
		}

		void OnGetDynamicColumnDetails(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			// An unparsable key gives no reply; otherwise the handler's HResult is always
			// returned, and the name, flags and default width are sent only on 0.
			var pk = PropertyKey.FromString(e.Input.GetValue<string>("Key", null), true);
			if (pk == null) return;
			GetDynamicColumnDetailsEventArgs args = new GetDynamicColumnDetailsEventArgs(folder, pk.Value);
			folder.OnGetDynamicColumnDetailsEvent(this, args);
			e.HResult = args.HResult;
			if (args.HResult == 0) {
				e.Output.SetValue("Name", args.Name);
				e.Output.SetValue("Flags", args.Flags);
				e.Output.SetValue("DefaultWidth", args.DefaultWidth);
			}
		}

		void OnGetUri(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			var dataObjects = GetDataObjects(e);
			Uri uri;
			URI_CREATE_FLAGS flags;
			// With no selected data objects the folder's own URI is used; otherwise only the first
			// selected item's URI is returned.
			if (dataObjects.Count == 0) {
				uri = folder.GetUri(out flags);
			} else {
				uri = dataObjects[0].GetUri(out flags);
			}
			if (uri != null) {
				e.Output.SetValue("Uri", uri.ToString());
				e.Output.SetValue("Flags", flags);
				e.HResult = 0;
			}
		}

		void OnManageColumns(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			var type = e.Input.GetValue("Type", IpcServer.MANAGE_COLUMNS_EVENT_TYPE.MCET_Min);
			// A type of zero or less, or a missing "Columns" value, gives no reply.
			if (type <= 0) return;
			object columnsValue;
			if (!e.Input.TryGetValue("Columns", out columnsValue)) return;
			var columns = columnsValue as object[];
			if (columns != null) {
				var shellColumns = new List<ShellColumn>();
				foreach (var column in columns) {
					using (var dic = IpcDictionary.FromValue(column)) {
						if (dic != null) {
							// Entries without a parsable key are dropped. HasChanged is cleared
							// after the incoming values are copied, so only the handler's edits
							// mark a column as changed.
							var pk = PropertyKey.FromString(dic.GetValue("Key", null as string), false);
							if (pk != null) {
								var newColumn = new ShellColumn(pk.Value);
								newColumn.State = (CM_STATE)dic.GetValue("State", 0);
								newColumn.Width = dic.GetValue("Width", 0);
								newColumn.DefaultWidth = dic.GetValue("DefaultWidth", 0);
								newColumn.IdealWidth = dic.GetValue("IdealWidth", 0);
								newColumn.Name = dic.GetValue("Name", null as string);
								newColumn.HasChanged = false;
								shellColumns.Add(newColumn);
							}
						}
					}
				}
				var args = new ManageColumnsEventArgs((ManageColumnsEventType)type, folder, shellColumns);
				folder.OnManageColumnsEvent(this, args);
				if (args.HasChanged) {
					if (args.Columns.Count > 0) {
						var reset = args.Reset;
						// With Reset every remaining column is sent; otherwise only changed ones.
						// Deleted columns are never sent, and zero or empty fields are left out: a
						// changed column with width 120 and no name sends Key and Width, plus
						// State when it is not zero.
						if (reset) e.Output.SetValue("Reset", true);
						var columnsOut = new List<object>();
						foreach (var column in args.Columns) {
							if (!column.IsDeleted) {
								if (reset || column.HasChanged) {
									var dic = new IpcDictionary();
									dic.SetValue("Key", column.PropertyKey.ToValueString());
									if (!string.IsNullOrEmpty(column.Name)) {
										dic.SetValue("Name", column.Name);
									}
									if (column.State != 0) {
										dic.SetValue("State", (int)column.State);
									}
									if (column.Width != 0) {
										dic.SetValue("Width", column.Width);
									}
									if (column.IdealWidth != 0) {
										dic.SetValue("IdealWidth", column.IdealWidth);
									}
									if (column.DefaultWidth != 0) {
										dic.SetValue("DefaultWidth", column.DefaultWidth);
									}
									columnsOut.Add(dic);
								}
							}
						}
						e.Output.SetValue("Columns", columnsOut);
					}
					e.HResult = args.HResult;
				} else if (args.HResult != 0) {
					e.HResult = args.HResult;
				}
			}
		}

		void OnGetFolderSettings(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			var type = e.Input.GetValue("Type", IpcServer.GET_FOLDER_SETTINGS_EVENT_TYPE.GFSET_Min);
			// Settings are returned only when the handler changed something; a non-zero HResult is
			// forwarded either way.
			if (type <= 0) return;
			var args = new GetFolderSettingsEventArgs((GetFolderSettingsEventType)type, folder,
				e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero));
			folder.OnGetFolderSettingsEvent(this, args);
			if (args.HasChanged) {
				e.Output.SetValue("ViewMode", (int)args.ViewMode);
				e.Output.SetValue("IconSize", args.IconSize);
				if (args.EmptyText != null) {
					// EmptyText is capped at 512 characters: a 600-character text is cut to its
					// first 512.
					if (args.EmptyText.Length > 512) args.EmptyText = args.EmptyText.Substring(0, 512);
					e.Output.SetValue("EmptyText", args.EmptyText);
				}
				e.Output.SetValue("FolderFlags", (int)args.Flags);
				e.Output.SetValue("GroupSubsetCount", args.GroupSubsetCount);
				// Grouping is sent only for a non-null key.
				if (!args.GroupByKey.IsNull) {
					e.Output.SetValue("GroupByKey", args.GroupByKey.ToValueString());
					if (args.GroupByDirection != ListSortDirection.Ascending) {
						e.Output.SetValue("GroupByDirection", args.GroupByDirection == ListSortDirection.Ascending);
					}
				}
				e.HResult = args.HResult;
			} else {
				if (args.HResult != 0) {
					e.HResult = args.HResult;
				}
			}
		}

		void OnFileDialogEvent(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			var type = e.Input.GetValue("Type", IpcServer.FILE_DIALOG_EVENT_TYPE.FDET_Min);
			if (type <= 0) return;
			FileDialogEventArgs args;
			// Share violation and overwrite events get subclasses that carry a Response; every
			// other type uses the base args.
			switch (type) {
				case IpcServer.FILE_DIALOG_EVENT_TYPE.FDET_OnShareViolation:
					args = new ShareViolationFileDialogEventArgs((FileDialogEventType)type, folder);
					break;

				case IpcServer.FILE_DIALOG_EVENT_TYPE.FDET_OnOverwrite:
					args = new OverwriteFileDialogEventArgs((FileDialogEventType)type, folder);
					break;

				default:
					args = new FileDialogEventArgs((FileDialogEventType)type, folder);
					break;
			}
			args.LParam = e.Input.GetValue<long>("lParam", 0);
			args.ViewFlags = e.Input.GetValue<CDB2GVF>("ViewFlags", (CDB2GVF)0);
			args.Options = e.Input.GetValue<FILEOPENDIALOGOPTIONS>("Options", (FILEOPENDIALOGOPTIONS)0);
			// An Options value of -1 marks a request that does not come from a common dialog: it
			// becomes 0 with IsCommonDialog false; any other value, including a missing one,
			// counts as a common dialog.
			if (args.Options == (FILEOPENDIALOGOPTIONS)(-1)) {
				args.Options = (FILEOPENDIALOGOPTIONS)0;
				args.IsCommonDialog = false;
			} else {
				args.IsCommonDialog = true;
			}
			args.FileTypeIndex = e.Input.GetValue<int>("FileTypeIndex", -1);
			args.FileName = e.Input.GetNullifiedValue("FileName");
			args.Hwnd = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			object items;
			// "Items" and "Results" may each hold an array of ID list blobs or one single blob;
			// non-blob array entries are skipped, and an empty result leaves the property null.
			if (e.Input.TryGetValue("Items", out items)) {
				var asArray = items as object[];
				if (asArray != null) {
					var t = new List<ShellItemIdList>();
					foreach (var o in asArray) {
						var b = o as byte[];
						if (b != null) t.Add(new ShellItemIdList(b));
					}
					args.ItemsIdLists = t.Count > 0 ? t.ToArray() : null;
				} else {
					var t = items as byte[];
					if (t != null && t.Length > 0) args.ItemsIdLists = new ShellItemIdList[] { new ShellItemIdList(t) };
				}
			}
			if (e.Input.TryGetValue("Results", out items)) {
				var asArray = items as object[];
				if (asArray != null) {
					var t = new List<ShellItemIdList>();
					foreach (var o in asArray) {
						var b = o as byte[];
						if (b != null) t.Add(new ShellItemIdList(b));
					}
					args.ResultsIdLists = t.Count > 0 ? t.ToArray() : null;
				} else {
					var t = items as byte[];
					if (t != null && t.Length > 0) args.ResultsIdLists = new ShellItemIdList[] { new ShellItemIdList(t) };
				}
			}
			var folderIdl = e.Input.GetValue<byte[]>("Folder", null);
			if (folderIdl != null && folderIdl.Length > 0) {
				args.FolderIdList = new ShellItemIdList(folderIdl);
			}
			folderIdl = e.Input.GetValue<byte[]>("CurrentSelection", null);
			if (folderIdl != null && folderIdl.Length > 0) {
				args.CurrentSelectionIdList = new ShellItemIdList(folderIdl);
			}
			// The args are published per client process before the handler runs, and cleared again
			// after an OnClosed event even when the handler throws, thanks to the finally block.
			ShellContext.SetLastFileDialogEventArgs(e.ClientProcessId, args);
			try {
				folder.OnFileDialogEvent(this, args);
			} finally {
				if (args.Type == FileDialogEventType.OnClosed) {
					ShellContext.SetLastFileDialogEventArgs(e.ClientProcessId, null);
				}
			}
			e.HResult = args.HResult;
			switch (type) {
				case IpcServer.FILE_DIALOG_EVENT_TYPE.FDET_OnShareViolation:
					var sveargs = (ShareViolationFileDialogEventArgs)args;
					// A response is returned only when the handler set one; otherwise the output
					// carries no "Response".
					if (sveargs.Response != null) {
						e.Output.SetValue("Response", (int)sveargs.Response.Value);
					}
					break;

				case IpcServer.FILE_DIALOG_EVENT_TYPE.FDET_OnOverwrite:
					var owfdea = (OverwriteFileDialogEventArgs)args;
					if (owfdea.Response != null) {
						e.Output.SetValue("Response", (int)owfdea.Response.Value);
					}
					break;
			}
		}

		void HandleInfoBarMenu(IpcServerDictionaryCommandEventArgs e, ShellFolder folder) {
			// Rebuilds the bar from the GUID and message and forwards the chosen menu ID to the
			// folder; no HResult is set here, so the incoming value is returned.
			var guid = e.Input.GetValue<Guid>("Guid", Guid.Empty);
			var message = e.Input.GetValue<string>("Message", null);
			var hwnd = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			var id = e.Input.GetValue("Id", 0);
			var roBar = new InformationBar.RoInformationBar(guid, message);
			folder.HandleInformationBarMenu(roBar, hwnd, id);
		}

		void OnRecycleItem(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var args = new ShellOperationEventArgs();
			args.Operation = ShellOperation.RecycleItem;
			args.Flags = e.Input.GetValue<TRANSFER_SOURCE_FLAGS>("Flags", TRANSFER_SOURCE_FLAGS.TSF_NORMAL);
			args.Item = item;
			// As for MoveItem, an empty or missing "Parent" leaves the operation without a parent
			// ID list.
			byte[] parent = e.Input.GetValue<byte[]>("Parent", null);
			if (parent != null && parent.Length != 0) {
				args.ParentIdList = new ShellItemIdList(parent);
			}
			item.Parent.OnOperate(args);
			if (args.NewIdList != null) {
				e.Output.SetValue("Pidl", args.NewIdList.Data);
			}
			e.HResult = args.HResult;
		}

		void OnMergeMenu(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			// The view menu is merged only when the "Folder" ID list resolves to a folder;
			// otherwise the HResult stays unchanged.
			var folder = e.Input.GetValue<byte[]>("Folder", null);
			if (folder != null && folder.Length > 0) {
				var idl = new ShellItemIdList(folder);
				var xFolder = GetFolder(idl);
				if (xFolder != null) {
					var appendMenu = ShellMenu.FromIpcValue(this, CMF.CMF_NORMAL, e.Input.GetValue<object>("Items", null), ShellMenuMergeType.Menu);
					var mergedMenu = new ShellMenu(this, ShellMenuMergeType.Menu);
					// The cookie lets the matching UnmergeMenu request, and the GetVerb and
					// InvokeCommand requests of its commands, find this merged menu again.
					var cookie = IpcCookie.AssociateShellMenu(mergedMenu);
					e.Output.SetValue("IpcCookie", cookie);
					// The item fills mergedMenu from the decoded window menu, and the merged items
					// plus the IDs it removed or restated are returned together.
					item.MergeViewMenu(xFolder, appendMenu, mergedMenu);
					e.Output.SetValue("Items", mergedMenu);
					AddRemovedAndChangesIds(e.Output, appendMenu, mergedMenu);
					e.HResult = 0;
				}
			}
		}

		void OnUnmergeMenu(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var folder = e.Input.GetValue<byte[]>("Folder", null);
			// The merged menu is looked up by the cookie issued by MergeMenu; without it, without
			// a folder, or without a resolvable folder, nothing is done.
			var mergedMenu = IpcCookie.GetShellMenu(e.Input.GetValue<long>("IpcCookie", 0), true);
			if (mergedMenu != null && folder != null && folder.Length > 0) {
				var idl = new ShellItemIdList(folder);
				var xFolder = GetFolder(idl);
				if (xFolder != null) {
					var existingMenu = ShellMenu.FromIpcValue(this, CMF.CMF_NORMAL, e.Input.GetValue<object>("Items", null), ShellMenuMergeType.Menu);
					if (existingMenu != null) {
						// Success is reported once the folder resolves, even when the existing
						// menu could not be decoded and no unmerge took place.
						item.UnmergeViewMenu(xFolder, existingMenu, mergedMenu);
						AddRemovedAndChangesIds(e.Output, existingMenu, mergedMenu);
					}
					e.HResult = 0;
				}
			}
		}

		static void AddRemovedAndChangesIds(IpcDictionary dic, ShellMenu existingMenu, ShellMenu menu) {
			// Removed and changed entries are recorded with IDs of the merged menu; each is
			// translated through existingMenu into the MenuId the client uses, and entries not
			// found there are dropped.
			var outIds = new List<int>();
			foreach (var id in menu.RemovedIds) {
				var item = existingMenu.GetById(id);
				if (item != null) {
					outIds.Add(item.MenuId);
				}
			}
			if (outIds.Count > 0) {
				dic.SetValue("RemoveIds", outIds.ToArray());
			}
			var outStates = new List<object>();
			foreach (var x in menu.ChangedStates) {
				var item = existingMenu.GetById(x.Key);
				if (item != null) {
					var outState = new IpcDictionary();
					outState.SetValue("Id", item.MenuId);
					outState.SetValue("State", x.Value);
					outStates.Add(outState);
				}
			}
			if (outStates.Count > 0) {
				dic.SetValue("ChangedStates", outStates);
			}
			// The lists are cleared once reported, so the next merge on the same menu reports only
			// new removals and state changes.
			menu.RemovedIds.Clear();
			menu.ChangedStates.Clear();
			var outMenu = dic.GetValue("Items", null as object[]);
			if (outMenu != null) {
				// fix ids from 'Before' to ensure item is added before the existing one, not the merged one
				foreach (var x in outMenu.OfType<IpcDictionary>()) {
					var before = x.GetValue("Before", -1);
					if (before >= 0) {
						var xito = existingMenu.GetById(before);
						if (xito != null) {
							x.SetValue("Before", xito.MenuId);
						}
					}
				}
			}
		}

		void OnModifyContextMenuFlags(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var hwnd = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			var flags = e.Input.GetValue<CMF>("Flags", CMF.CMF_NORMAL);
			var items = GetDataObjects(e);
			// A folder is needed: taken from the "Folder" ID list, or, with no item, from the
			// first folder in the selection. The flags are returned only when the item or folder
			// actually changed them.
			var xFolder = GetFolder(e, item, items);
			if (xFolder != null) {
				CMF newFlags;
				if (item == null) {
					newFlags = xFolder.ModifyContextMenuFlags(xFolder, hwnd, items, flags);
				} else {
					newFlags = item.ModifyContextMenuFlags(xFolder, hwnd, items, flags);
				}
				if (newFlags != flags) {
					e.Output.SetValue("Flags", newFlags);
					e.HResult = 0;
				}
			}
		}

		void OnQueryContextMenu(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var hwnd = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			var items = GetDataObjects(e);
			// Without an item the folder is used instead; a false result from
			// ShowDefaultContextMenu sets 0, while true leaves the incoming HResult unchanged.
			if (item == null) {
				item = GetFolder(e, item, items);
			}
			if (item == null) return;
			if (!item.ShowDefaultContextMenu(hwnd, items)) {
				e.HResult = 0;
			}
		}

		void SetContextMenu(IpcServerDictionaryCommandEventArgs e, IpcServer.DFM_MESSAGE msg, ShellMenu appendMenu) {
			// TOP and BOTTOM attach their menu to the composite found through the request's
			// cookie; any other message starts a new composite and returns its cookie. The main
			// merge must therefore come first, and its cookie must accompany the TOP and BOTTOM
			// requests.
			switch (msg) {
				case IpcServer.DFM_MESSAGE.DFM_MERGECONTEXTMENU_TOP: {
					var composite = GetCompositeMenu(e);
					if (composite != null) {
						composite.Top = appendMenu;
					}
					break;
				}

				case IpcServer.DFM_MESSAGE.DFM_MERGECONTEXTMENU_BOTTOM: {
					var composite = GetCompositeMenu(e);
					if (composite != null) {
						composite.Bottom = appendMenu;
					}
					break;
				}

				default: {
					var composite = new CompositeMenu();
					composite.Menu = appendMenu;
					e.Output.SetValue("IpcCookie", composite._ipcCookie);
					break;
				}

			}
		}

		/// <summary>
		/// Groups the main, top and bottom context menus of one menu session under a single cookie,
		/// so GetVerb and InvokeCommand can search all three.
		/// </summary>
		internal sealed class CompositeMenu : IDisposable {
			internal readonly IpcCookie _ipcCookie;
			public ShellMenu Menu;
			public ShellMenu Bottom;
			public ShellMenu Top;

			public CompositeMenu() {
				// Registers itself with IpcCookie on construction; Dispose removes that cookie
				// again.
				_ipcCookie = IpcCookie.Create(this);
			}

			public void Dispose() {
				IpcCookie.Remove(_ipcCookie);
			}
		}

		/// <summary>
		/// Collects the arguments of a not-found event for the overridable LogNotFound.
		/// </summary>
		protected sealed class NotFoundParameters {
			public ShellItemIdList IdList { get; internal set; }
			public int HResult { get; internal set; }
			public string Extra { get; internal set; }
		}

		/// <summary>
		/// Values match the uType values of the Shell's GetCommandString; GCS_INVALID marks a
		/// request without a type.
		/// </summary>
		enum GCS {
			GCS_INVALID = -1,
			GCS_VERBA = 0,
			GCS_HELPTEXTA = 1,
			GCS_VALIDATEA = 2,
			GCS_VERBW = 4,
			GCS_HELPTEXTW = 5,
			GCS_VALIDATEW = 6,
			GCS_VERBICONW = 20,
		}

		enum INNER_MENU_TYPE {
			INNER_MENU_TYPE_NONE = 0,
			INNER_MENU_TYPE_NEW = 1,
			INNER_MENU_TYPE_SENDTO = 2,
		}

		CompositeMenu GetCompositeMenu(IpcServerDictionaryCommandEventArgs e) {
			var cookieValue = e.Input.GetValue<long>("IpcCookie", 0);
			// A zero cookie means the request does not belong to a composite menu session.
			if (cookieValue == 0) return null;
			return IpcCookie.GetCompositeMenu(cookieValue, true);
		}

		IEnumerable<ShellMenu> GetContextMenus(IpcServerDictionaryCommandEventArgs e) {
			var composite = GetCompositeMenu(e);
			// Without a composite, a menu merged by MergeMenu is found through the same
			// "IpcCookie" key; with one, the menus are searched top, bottom, then main.
			if (composite == null) {
				// A view menu merged into the window's menu (MergeMenu) is found by its own cookie.
				var merged = IpcCookie.GetShellMenu(e.Input.GetValue<long>("IpcCookie", 0), true);
				if (merged != null) yield return merged;
				yield break;
			}
			if (composite.Top != null) yield return composite.Top;
			if (composite.Bottom != null) yield return composite.Bottom;
			if (composite.Menu != null) yield return composite.Menu;
		}

		ShellFolder GetFolder(IpcServerDictionaryCommandEventArgs e, ShellItem item, IEnumerable<ShellItem> items)
		{
			ShellFolder folder = null;
			// An explicit "Folder" ID list wins; only when there is no item is the first folder
			// among the selected items used, so an item without a "Folder" value yields null.
			byte[] xFolder = e.Input.GetValue<byte[]>("Folder", null);
			if (xFolder != null && xFolder.Length > 0) {
				folder = GetFolder(new ShellItemIdList(xFolder));
			}
			if (folder == null && item == null && items != null) {
				folder = items.OfType<ShellFolder>().FirstOrDefault();
			}
			return folder;
		}

		void OnMergeContextMenu(IpcServerDictionaryCommandEventArgs e, ShellItem item)
		{
			// A missing "Message" means the main merge.
			var msg = e.Input.GetValue<IpcServer.DFM_MESSAGE>("Message", IpcServer.DFM_MESSAGE.DFM_MERGECONTEXTMENU);
			var hwnd = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			var flags = e.Input.GetValue<CMF>("Flags", CMF.CMF_NORMAL);
			var lastId = e.Input.GetValue<int>("LastId", 0);
			var items = GetDataObjects(e);
			var xFolder = GetFolder(e, item, items);
			if (xFolder != null) {
				ShellMenuMergeType mmt;
				switch (msg) {
					case IpcServer.DFM_MESSAGE.DFM_MERGECONTEXTMENU_TOP:
						mmt = ShellMenuMergeType.ContextMenuTop;
						break;

					case IpcServer.DFM_MESSAGE.DFM_MERGECONTEXTMENU_BOTTOM:
						mmt = ShellMenuMergeType.ContextMenuBottom;
						break;

					default:
						mmt = ShellMenuMergeType.ContextMenu;
						break;
				}
				var existingMenu = ShellMenu.FromIpcValue(this, flags, e.Input.GetValue<object>("Items", null), mmt);
				var mergedMenu = new ShellMenu(this, mmt);
				// New commands are numbered after the client's last ID: with LastId 40 the first
				// command added gets 41.
				mergedMenu.CurrentId = lastId + 1;
				var args = new MergingContextMenuEventArgs(mmt, xFolder, items, existingMenu, mergedMenu);
				args.Hwnd = hwnd;
				args.Options = flags;
				switch (msg) {
					case IpcServer.DFM_MESSAGE.DFM_MERGECONTEXTMENU_TOP:
						// For each message the menu is registered in the composite first, then the
						// folder's OnMergingContextMenu event runs, then the item (or the folder
						// when there is no item) merges its entries.
						SetContextMenu(e, msg, mergedMenu);
						xFolder.OnMergingContextMenu(this, args);
						if (item == null) {
							xFolder.MergeContextMenuTop(xFolder, items, existingMenu, mergedMenu);
						} else {
							item.MergeContextMenuTop(xFolder, items, existingMenu, mergedMenu);
						}
						break;

					case IpcServer.DFM_MESSAGE.DFM_MERGECONTEXTMENU_BOTTOM:
						SetContextMenu(e, msg, mergedMenu);
						xFolder.OnMergingContextMenu(this, args);
						if (item == null) {
							xFolder.MergeContextMenuBottom(xFolder, items, existingMenu, mergedMenu);
						} else {
							item.MergeContextMenuBottom(xFolder, items, existingMenu, mergedMenu);
						}
						break;

					default:
						SetContextMenu(e, msg, mergedMenu);
						xFolder.OnMergingContextMenu(this, args);
						if (item == null) {
							xFolder.MergeContextMenu(xFolder, items, existingMenu, mergedMenu);
						} else {
							item.MergeContextMenu(xFolder, items, existingMenu, mergedMenu);
						}
						// Only the main menu with no selection, the folder background menu, gets
						// the New submenu; a non-folder item turns into null here, so nothing is
						// added for it.
						if (items.Count == 0) {
							if (item == null) AddNewMenuToMenu(xFolder, mergedMenu);
							else AddNewMenuToMenu(item as ShellFolder, mergedMenu);
						}
						break;

				}
				e.Output.SetValue("Items", mergedMenu);
				// The merged items are set before AddRemovedAndChangesIds runs, since that method
				// reads them back to translate "Before" IDs.
				AddRemovedAndChangesIds(e.Output, existingMenu, mergedMenu);
				e.HResult = 0;
			}
		}

		static void AddNewMenuToMenu(ShellFolder folder, ShellMenu appendMenu)
		{
			if (folder == null || appendMenu == null) return;
			folder.AddNewMenuToMenu(appendMenu);
		}

		void OnGetVerb(IpcServerDictionaryCommandEventArgs e) {
			var t = e.Input.GetValue<GCS>("Type", GCS.GCS_INVALID);
			// A missing type ends the request. The ID defaults to int.MaxValue, which matches no
			// real command.
			if (t == GCS.GCS_INVALID) return;
			var id = e.Input.GetValue<int>("Id", int.MaxValue);
			// Called for its effect of resolving the selection, which may register it under its
			// cookie for later calls; the result itself is not used.
			GetDataObjects(e);
			var imt = e.Input.GetValue<INNER_MENU_TYPE>("InnerMenuType", INNER_MENU_TYPE.INNER_MENU_TYPE_NONE);
			var ims = e.Input.GetValue<int>("InnerMenuOffset", -1);
			// The first menu with an item of this ID and a non-blank verb or help text answers;
			// for validation, any item of this ID is enough.
			foreach (var menu in GetContextMenus(e)) {
				var item = menu.GetById(id);
				if (item != null) {
					switch (t) {
						case GCS.GCS_VERBA:
						case GCS.GCS_VERBW:
							if (!string.IsNullOrWhiteSpace(item.Verb)) {
								e.Output.SetValue("Verb", item.Verb);
								e.HResult = 0;
								return;
							}
							break;

						case GCS.GCS_HELPTEXTA:
						case GCS.GCS_HELPTEXTW:
							if (!string.IsNullOrWhiteSpace(item.Help)) {
								e.Output.SetValue("Help", item.Help);
								e.HResult = 0;
								return;
							}
							break;

						case GCS.GCS_VALIDATEA:
						case GCS.GCS_VALIDATEW:
							e.HResult = 0;
							return;
					}
				}
			}
			// A validation request with no matching item turns any non-zero HResult into 1
			// (S_FALSE).
			if ((t == GCS.GCS_VALIDATEW || t == GCS.GCS_VALIDATEA)) {
				if (e.HResult != 0) {
					e.HResult = 1;
				}
			}
		}

		void OnMapCommandName(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var commandIndex = e.Input.GetValue<int>("Id", -1);
			var hwnd = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			byte[] xFolder = e.Input.GetValue<byte[]>("Folder", null);
			// A mapping is attempted only when "Folder" resolves; the item may rewrite the command
			// index, which is returned only on success.
			if (xFolder != null && xFolder.Length > 0) {
				var folder = GetFolder(new ShellItemIdList(xFolder));
				if (folder != null) {
					var verb = e.Input.GetValue<string>("Verb", null);
					if (item.MapContextMenuCommand(folder, hwnd, verb, ref commandIndex)) {
						e.Output.SetValue("Id", commandIndex);
						e.HResult = 0;
					}
				}
			}
		}

		void OnInvokeCommand(IpcServerDictionaryCommandEventArgs e, ShellItem item) {
			var id = e.Input.GetValue<int>("Id", int.MaxValue);
			var invoke = new ShellMenuInvokeEventArgs();
			invoke.Mask = e.Input.GetValue<CMIC_MASK>("Mask", CMIC_MASK.CMIC_MASK_NONE);
			// The command ID is also exposed as a DFM_CMD value, so handlers can treat standard
			// folder commands and menu IDs alike.
			invoke.Command = (DFM_CMD)id;
			invoke.HwndOwner = e.Input.GetValue<IntPtr>("Hwnd", IntPtr.Zero);
			invoke.IconHandle = e.Input.GetValue<IntPtr>("Icon", IntPtr.Zero);
			invoke.Title = e.Input.GetValue<string>("Title", null);
			invoke.Verb = e.Input.GetValue<string>("Verb", null);
			invoke.Parameters = e.Input.GetValue<string>("Parameters", null);
			invoke.Directory = e.Input.GetValue<string>("Directory", null);
			var point = Point.Empty;
			// The point is filled only when the mask says the invocation carries a position.
			if ((invoke.Mask & CMIC_MASK.CMIC_MASK_PTINVOKE) == CMIC_MASK.CMIC_MASK_PTINVOKE) {
				point.X = e.Input.GetValue<int>("X", 0);
				point.Y = e.Input.GetValue<int>("Y", 0);
				invoke.InvokeLocation = point;
			}
			invoke.Items = GetDataObjects(e);
			invoke.Folder = GetFolder(e, item, invoke.Items);
			// Without an item the resolved folder acts as the invoke target.
			if (item == null) item = invoke.Folder;
			var otherMenus = new List<ShellMenu>();
			var found = false;
			ShellMenu foundMenu = null;
			// Menus containing the ID are invoked with MenuItem set, cleared again in the finally
			// block; menus without it are kept and tried afterwards without a menu item.
			foreach (var menu in GetContextMenus(e)) {
				var itemMenu = menu.GetById(id);
				if (itemMenu == null) {
					otherMenus.Add(menu);
					continue;
				}
				invoke.MenuItem = itemMenu;
				try {
					found = menu.Invoke(invoke);
					if (found) {
						foundMenu = menu;
						break;
					}
				} finally {
					invoke.MenuItem = null;
				}
			}
			if (!found) {
				foreach (var menu in otherMenus) {
					found = menu.Invoke(invoke);
					if (found) {
						foundMenu = menu;
						break;
					}
				}
			}
			// If no menu claimed the command, the target item gets OnMenuInvoke and succeeds only
			// with S_OK; otherwise each selected item gets the same args, and the last HResult is
			// returned.
			if (!found) {
				if (foundMenu == null && item != null) {
					item.OnMenuInvoke(invoke);
					found = invoke.HResult == HResults.S_OK;
				}
				if (!found) {
					foreach (var xItem in invoke.Items) {
						xItem.OnMenuInvoke(invoke);
					}
				}
			}
			e.HResult = invoke.HResult;
		}

		List<ShellItem> GetDataObjects(IpcServerDictionaryCommandEventArgs e) {
			var dic = e.Input;
			if (dic != null) {
				// A list cached under "DataObjects$Cookie" for this client process is reused
				// first, which avoids resolving the selection again.
				var cookie = dic.GetValue<long>("DataObjects$Cookie", 0);
				if (cookie != 0) {
					var list = IpcCookie.GetShellItemList(cookie, e.ClientProcessId, true);
					if (list != null) return list;
				}
				object value;
				if (dic.TryGetValue("DataObjects", out value)) {
					// An array of ID list blobs is resolved one by one; blobs that do not resolve
					// to an item are dropped.
					if (value is object[] av) {
						var r = new List<ShellItem>();
						foreach (var byteIdList in av.OfType<byte[]>()) {
							var asIdList = new ShellItemIdList(byteIdList);
							var item = GetItem(asIdList);
							if (item != null) r.Add(item);
						}
						return r;
					}
					if (value is byte[] ab) {
						// A packed pointer-list blob is used only when longer than 4 bytes, and
						// its resolved list is cached under the cookie for later commands;
						// otherwise the result is an empty list, never null.
						if (ab.Length > 4) {
							var r = new List<ShellItem>();
							foreach (var idl in ShellItemIdList.FromPointerList(ab)) {
								var item = GetItem(idl);
								if (item != null) {
									r.Add(item);
								}
							}
							if (cookie != 0) {
								IpcCookie.AssociateShellItemList(cookie, e.ClientProcessId, r);
							}
							return r;
						}
					}
				}
			}
			return new List<ShellItem>();
		}

		void IpcServer_Command(object sender, IpcServerCommandEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			switch (e.Command) {
				case IcpServerCommand.Ping:
					// Ping returns this process's ID so the proxy can check that the server is
					// alive.
					e.Value = IpcCookie.CurrentProcessId;
					e.HResult = 0;
					break;

				case IcpServerCommand.Reset:
					// Reset and Skip act on the enumerator stored by FolderEnumInit; both report 0
					// even when the cookie has no enumerator, and Skip stops early at the end.
					var resetEnumerator = IpcCookie.GetShellItemIEnumerator(e.Cookie, e.ClientProcessId, true);
					if (resetEnumerator != null)
						resetEnumerator.Reset();
					e.HResult = 0;
					break;
				
				case IcpServerCommand.Skip:
					var skipEnumerator = IpcCookie.GetShellItemIEnumerator(e.Cookie, e.ClientProcessId, true);
					if (skipEnumerator != null) {
						var skipCount = (int)e.Value;
						for (int i = 0; i < skipCount; i++) {
							if (!skipEnumerator.MoveNext()) break;
						}
					}
					e.HResult = 0;
					break;

				case IcpServerCommand.Notify:
					// The value is cast to an SHCNE event; HResult is left as received.
					var notifyArgs = new NotifyEventArgs(e.IdList, (SHCNE)(int)e.Value);
					PreviewOnNotify(this, notifyArgs);
					break;

				case IcpServerCommand.FolderInit:
					// The proxy's cache count and the low 16 bits of its value, the timeout, are
					// recorded before the folder is resolved.
					LastProxyCacheCount = e.Cookie;
					_effectiveProxyCacheTimeout = (int)(e.Value & 0xFFFF);
					var folder = GetFolder(e.IdList);
					FolderInitEventArgs folderInitArgs = new FolderInitEventArgs(e.IdList, folder, e.HResult);
					// FolderInit subscribers may replace the folder, the init options or the cache
					// options before the reply is built.
					OnFolderInit(this, folderInitArgs);
					folder = folderInitArgs.Folder;
					if (folder != null) {
						e.HResult = 0;
						// The reply packs the timeout into the low 16 bits, preferring a pending
						// override which is consumed once; init and cache options are both shifted
						// by 16 and ORed into the same upper bits.
						uint value = (uint)(_effectiveProxyCacheTimeout & 0xFFFF);
						if (_proxyCacheTimeout != null) {
							value = (uint)(_proxyCacheTimeout.Value & 0xFFFF);
							_proxyCacheTimeout = null;
						}
						// Example: timeout 300, no override, init options 2 and cache options 0
						// give 300 | (2 << 16) = 131372.
						value |= ((uint)(folderInitArgs.InitializeOptions ?? folder.InitializeOptions)) << 16;
						var pco = folderInitArgs.ProxyCacheOptions ?? ProxyCacheOptions;
						if (Interlocked.Exchange(ref _clearProxyCache, 0) != 0) pco |= ProxyCacheOptions.Clear;
						value |= (uint)pco << 16;
						e.Value = value;
					} else if (folderInitArgs.HResult < 0) {
						e.HResult = folderInitArgs.HResult;
					}
					break;

				case IcpServerCommand.Dispose:
					// Drops everything the client registered under this cookie.
					IpcCookie.RemoveNative(e.Cookie, e.ClientProcessId);
					e.HResult = 0;
					break;

				case IcpServerCommand.PropertyStoreInit:
					OnPropertyStoreInit(e);
					break;

				case IcpServerCommand.GetDefaultColumn:
					var columnsFolder = GetFolder(e.IdList);
					if (columnsFolder != null) {
						var sort = columnsFolder.GetDefaultSortedColumn();
						var display = columnsFolder.GetDefaultDisplayColumn();
						if (sort >= 0 || display >= 0) {
							// Sort goes in the high 32 bits and display in the low 32 as unsigned:
							// sort 1 and display 0 give 4294967296. A reply is sent only when at
							// least one index is non-negative.
							e.Value = ((long)sort << 32) | (uint)display;
							e.HResult = 0;
						}
					}
					break;

				case IcpServerCommand.PropertyStoreCommit:
					// Commit writes back the snapshot made by PropertyStoreInit, and GetCount
					// reports its size or 0; both report 0 even without a snapshot.
					var ps1 = IpcCookie.GetPropertyStore(e.Cookie, e.ClientProcessId, true);
					if (ps1 != null)
						ps1.Commit();
					e.HResult = 0;
					break;

				case IcpServerCommand.PropertyStoreGetCount:
					var ps2 = IpcCookie.GetPropertyStore(e.Cookie, e.ClientProcessId, true);
					e.Value = ps2?.Count ?? 0;
					e.HResult = 0;
					break;

				case IcpServerCommand.CheckListItemCookie:
					var lic = IpcCookie.GetShellItemList(e.Cookie, e.ClientProcessId, true);
					// Reports 1 when a selection list is cached under the cookie, else 0.
					e.Value = lic != null ? 1 : 0;
					e.HResult = 0;
					break;

				case IcpServerCommand.Flags:
					break;
			}
		}

		void IpcServer_FolderGetColumn(object sender, IpcServerFolderGetColumnEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var folder = GetFolder(e.IdList);
			// A negative index leaves the HResult as received; an index past the last column gives
			// E_FAIL.
			if (folder != null && e.ColumnIndex >= 0) {
				if (e.ColumnIndex >= folder.Columns.Count) {
					e.HResult = HResults.E_FAIL;
				} else {
					e.Property = folder.Columns[e.ColumnIndex].PropertyKey;
					e.HResult = 0;
				}
			}
		}

		void IpcServer_FolderGetDefaultColumnState(object sender, IpcServerFolderGetDefaultColumnStateEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var folder = GetFolder(e.IdList);
			// Out-of-range indexes give no answer rather than E_FAIL.
			if (folder != null && e.ColumnIndex >= 0 && e.ColumnIndex < folder.Columns.Count) {
				e.State = folder.Columns[e.ColumnIndex].State;
				e.HResult = 0;
			}
		}

		void IpcServer_FolderGetPaneState(object sender, IpcServerFolderGetPaneStateEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var folder = GetFolder(e.IdList);
			if (folder != null) {
				e.State = folder.GetPaneState(e.Pane);
				e.HResult = 0;
			}
		}

		void IpcServer_ItemIsPropertyWritable(object sender, IpcServerItemIsPropertyWritableEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var item = GetItem(e.IdList);
			if (item != null) {
				// The column-index key is translated to the real key of the parent folder's column
				// before asking the item.
				var realkey = GetRealPropertyKey(item.Parent, e.Property);
				e.IsWritable = item.IsPropertyWritable(realkey);
				e.HResult = 0;
			} else {
				LogNotFound(e.IdList);
			}
		}

		void IpcServer_ItemSetPropertyValue(object sender, IpcServerItemSetPropertyValueEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var item = GetItem(e.IdList);
			if (item != null) {
				var realkey = GetRealPropertyKey(item.Parent, e.Property);
				// The PropVariant wrapper is unwrapped, and the item receives the plain value
				// under the real key.
				item.SetPropertyValue(realkey, e.Value.Value);
				e.HResult = 0;
			} else {
				LogNotFound(e.IdList);
			}
		}

		protected virtual bool TryConvertForPropVariantWrapping(object input, out object output) {
			// we need to communicate a list of AssociationElement items through the pipe
			// convert to referent IList<string> type and change specific code at the other end
			var asArray = input as IEnumerable<AssociationElement>;
			if (asArray != null) {
				var values = new List<string>();
				foreach (var item in asArray) {
					char c = (char)('0' + (byte)item.Type);
					string value = c + item.Class;
					values.Add(value);
				}
				output = values;
				return true;
			}
			var asPropDetailsList = input as PropertyDescriptionList;
			if (asPropDetailsList != null) {
				// A PropertyDescriptionList is sent as its string form; any other type reports
				// false and is wrapped unchanged by the caller.
				output = asPropDetailsList.ToString();
				return true;
			}
			output = null;
			return false;
		}

		/// <summary>
		/// When a folder adds its columns to the shell view, the PropertyKeys of its columns will be different,
		/// the PKEY will be set to PSGUID_FOLDER_COLUMNID and PID to the index of the column.
		/// This method returns the PropertyKey in case its necessary to get or set the value of a column.
		/// Assuming the RootPropertyStore has not been modified, folder.Columns[pk.PropID].PropertyKey is equal to pk.
		/// </summary>
		static PropertyKey GetRealPropertyKey(ShellFolder folder, PropertyKey pk) {
			// Example: with five columns, a key in the folder-column format with ID 2 maps to
			// Columns[2].PropertyKey, while ID 7, a negative ID, another format or a null folder
			// return the key unchanged.
			if (folder == null) return pk;
			if (pk.FormatId != PropertyKey.PSGUID_FOLDER_COLUMNID) return pk;
			if (pk.Id < 0 || pk.Id >= folder.Columns.Count) return pk;
			return folder.Columns[pk.Id].PropertyKey;
		}

		void IpcServer_ItemGetPropertyValue(object sender, IpcServerItemGetPropertyValueEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			// Wraps a value in a PropVariant after giving TryConvertForPropVariantWrapping the
			// chance to replace types that cannot cross the IPC pipe.
			PropVariant ConvertToPropVariant(object obj)
			{
				if (TryConvertForPropVariantWrapping(obj, out var oconv)) {
					return new PropVariant(oconv);
				}
				return new PropVariant(obj);
			}
			object value, toWrap;
			// A request without an ID list reads root properties without building the root folder;
			// an unknown key still succeeds with an empty value.
			if (e.IdList == null) {
				// allow shell folder server to set properties directly on its root without having to create root shell folder
				if (TryGetRootPropertyValue(e.Property, out value)) {
					e.Value = ConvertToPropVariant(value);
				} else {
					e.Value = PropVariant.Empty;
				}
				e.HResult = 0;
			} else {
				var item = GetItem(e.IdList);
				if (item != null) {
					var realkey = GetRealPropertyKey(item.Parent, e.Property);
					// The frozen snapshot from PropertyStoreInit wins over the live item so that a
					// client sees consistent values across calls.
					if (e.Cookie != 0) {
						var ps = IpcCookie.GetPropertyStore(e.Cookie, e.ClientProcessId, true);
						if (ps != null && ps.TryGetValue(realkey, out object psvi)) {
							e.Value = new PropVariant(psvi);
							e.HResult = 0;
							return;
						}
					}
					// A property the item lacks is returned as PropVariant.Empty with 0, not as an
					// error, whereas an unresolved item falls through to the parent lookup below.
					if (item.TryGetPropertyValue(realkey, out value))
					{
						var asPropVariant = value as PropVariant;
						if (asPropVariant != null) {
							e.Value = asPropVariant;
						} else {
							e.Value = ConvertToPropVariant(value);
						}
					}
					else {
						e.Value = PropVariant.Empty;
					}
					e.HResult = 0;
				} else {
					var parentIdList = e.IdList.Parent;
					if (parentIdList != null) {
						var folder = GetFolder(parentIdList);
						if (folder != null) {
							var relativeIdList = e.IdList.RelativeFromParent;
							if (relativeIdList != null) {
								var realkey = GetRealPropertyKey(folder, e.Property);
								// The parent folder may supply values for an ID list it cannot
								// turn into an item; PropVariant results pass through unchanged.
								if (folder.TryGetPropertyValue(relativeIdList, realkey, out value))
								{
									var asPropVariant = value as PropVariant;
									if (asPropVariant != null) {
										e.Value = asPropVariant;
									} else {
										if (TryConvertForPropVariantWrapping(value, out toWrap)) {
											e.Value = new PropVariant(toWrap);
										} else {
											e.Value = new PropVariant(value);
										}
									}
									e.HResult = 0;
									return;
								}
							}
						}
					}
					// Reached only when neither the item nor its parent folder could supply the
					// value.
					LogNotFound(e.IdList, true, " for getting Property  '[" + e.Property.ToString() + "]");
				}
			}
		}

		protected virtual void LogNotFound(NotFoundParameters notFound, [CallerMemberName] string methodName = null)
		{
		}

		void LogNotFound(ShellItemIdList idl, bool getPath = false, string extra = null, int hr = 0, [CallerMemberName] string methodName = null) {
			var arg = new NotFoundParameters();
			// Packs the arguments into NotFoundParameters and passes the original caller's name
			// on, so the override sees the handler rather than this helper.
			arg.IdList = idl; arg.HResult = hr; arg.Extra = extra;
			LogNotFound(arg, methodName);
		}

		void OnPropertyStoreInit(IpcServerCommandEventArgs e) {
			// A zero cookie or an unresolved item leaves the HResult as received.
			if (e.Cookie == 0) return;
			if (e.IdList == null) return;
			var item = GetItem(e.IdList);
			if (item == null) return;
			// A frozen clone is registered per client so that later property reads, counts and
			// commits under this cookie work on a stable snapshot.
			var ps = item.PropertyStore.Clone();
			item.FreezePropertyStore(ps);
			IpcCookie.AssociatePropertyStore(e.Cookie, e.ClientProcessId, ps);
			e.HResult = 0;
		}

		void IpcServer_ItemGetProperty(object sender, IpcServerItemGetPropertyEventArgs e) {
			if (NativeProxy.IsImpersonatingClient) e.Impersonate();
			var item = GetItem(e.IdList);
			if (item != null) {
				if (e.Cookie != 0) {
					var ps = IpcCookie.GetPropertyStore(e.Cookie, e.ClientProcessId, true);
					// Enumerating by index uses the snapshot first, so indexes match the count
					// reported by PropertyStoreGetCount; otherwise the live item is asked.
					if (ps != null && ps.TryGetAt(e.Index, out var predefined)) {
						e.Property = predefined;
						e.HResult = 0;
						return;
					}
				}
				if (item.TryGetPropertyAt(e.Index, out var pk)) {
					e.Property = pk;
					e.HResult = 0;
				}
			} else {
				LogNotFound(e.IdList);
			}
		}

		/// <summary>
		/// Releases all resources used by this <see cref="ShellFolderServer"/> instance.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			// Runs once; later calls are ignored. Both Dispose and the finalizer stop the server
			// and detach the handlers.
			if (!IsDisposed) {
				IsDisposed = true;
				Stop();
			}
		}

		~ShellFolderServer() {
			Dispose(false);
		}

		/// <summary>
		/// Releases all resources used by this <see cref="ShellFolderServer"/> instance.
		/// </summary>
		public void Dispose() {
			Dispose(true);
			// Suppressing finalization keeps the finalizer from stopping the server a second time.
			GC.SuppressFinalize(this);
		}
	}
}
