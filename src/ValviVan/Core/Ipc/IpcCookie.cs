using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ValviVan.Core.Ipc
{
    /// <summary>
    /// A number that stands for a server object across IPC. Cookies created here carry the server
    /// process id in their upper 32 bits; objects tied to a cookie of the proxy are kept per
    /// (native cookie, client process id, kind).
    /// </summary>
    internal sealed class IpcCookie : IIpcDictionaryConvertible
    {
        private static readonly ConcurrentDictionary<long, IpcCookie> _cookies = new ConcurrentDictionary<long, IpcCookie>();
        private static readonly ConcurrentDictionary<(long, int, IpcCookieType), IpcCookie> _natives = new ConcurrentDictionary<(long, int, IpcCookieType), IpcCookie>();
        private static int _lastId;
        private long _lastAccessTicks;

        private IpcCookie(long value, object owner)
        {
            Value = value;
            Owner = owner;
            _lastAccessTicks = DateTime.UtcNow.Ticks;
        }

        public static int CurrentProcessId { get; } = Process.GetCurrentProcess().Id;

        public long Value { get; }
        public object Owner { get; }

        object IIpcDictionaryConvertible.Convert() => Value;

        public override string ToString() => Value.ToString();

        public static IpcCookie Create(object owner)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            var cookie = new IpcCookie(((long)CurrentProcessId << 32) | (uint)Interlocked.Increment(ref _lastId), owner);
            _cookies[cookie.Value] = cookie;
            return cookie;
        }

        public static void Remove(IpcCookie cookie)
        {
            if (cookie != null) _cookies.TryRemove(cookie.Value, out _);
        }

        public static IpcCookie AssociateShellMenu(ShellMenu menu)
        {
            if (menu == null) throw new ArgumentNullException(nameof(menu));
            return menu._cookie ?? (menu._cookie = Create(menu));
        }

        public static ShellMenu GetShellMenu(long cookie, bool allowNull) => Get<ShellMenu>(cookie, allowNull);
        public static ShellFolderServer.CompositeMenu GetCompositeMenu(long cookie, bool allowNull) => Get<ShellFolderServer.CompositeMenu>(cookie, allowNull);
        public static OnDemandDataObject GetOnDemandDataObject(long cookie, bool allowNull) => Get<OnDemandDataObject>(cookie, allowNull);
        public static IpcStream GetIpcStream(long cookie, bool allowNull) => Get<IpcStream>(cookie, allowNull);

        private static T Get<T>(long cookie, bool allowNull) where T : class
        {
            if (_cookies.TryGetValue(cookie, out var value) && value.Owner is T owner)
            {
                value.Touch();
                return owner;
            }
            if (allowNull) return null;
            throw new KeyNotFoundException("IPC cookie " + cookie + " has no " + typeof(T).Name + ".");
        }

        public static void AssociateShellContent(long nativeCookie, int processId, ShellContent content) => Associate(nativeCookie, processId, IpcCookieType.ShellContent, content);
        public static void AssociateShellItemEnumerator(long nativeCookie, int processId, IEnumerator<ShellItem> enumerator) => Associate(nativeCookie, processId, IpcCookieType.ShellItemIEnumerator, enumerator);
        public static void AssociatePropertyStore(long nativeCookie, int processId, PropertyStore store) => Associate(nativeCookie, processId, IpcCookieType.PropertyStore, store);
        public static void AssociateShellItemList(long nativeCookie, int processId, List<ShellItem> list) => Associate(nativeCookie, processId, IpcCookieType.ShellItemList, list);

        public static ShellContent GetShellContent(long nativeCookie, int processId, bool allowNull) => Get<ShellContent>(nativeCookie, processId, IpcCookieType.ShellContent, allowNull);
        public static IEnumerator<ShellItem> GetShellItemIEnumerator(long nativeCookie, int processId, bool allowNull) => Get<IEnumerator<ShellItem>>(nativeCookie, processId, IpcCookieType.ShellItemIEnumerator, allowNull);
        public static PropertyStore GetPropertyStore(long nativeCookie, int processId, bool allowNull) => Get<PropertyStore>(nativeCookie, processId, IpcCookieType.PropertyStore, allowNull);
        public static List<ShellItem> GetShellItemList(long nativeCookie, int processId, bool allowNull) => Get<List<ShellItem>>(nativeCookie, processId, IpcCookieType.ShellItemList, allowNull);

        /// <summary>
        /// A new association replaces the former one, which is disposed.
        /// </summary>
        private static void Associate(long nativeCookie, int processId, IpcCookieType type, object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var cookie = new IpcCookie(nativeCookie, value);
            var key = (nativeCookie, processId, type);
            _natives.AddOrUpdate(key, cookie, (k, old) =>
            {
                if (old.Owner != value) (old.Owner as IDisposable)?.Dispose();
                return cookie;
            });
        }

        private static T Get<T>(long nativeCookie, int processId, IpcCookieType type, bool allowNull) where T : class
        {
            if (_natives.TryGetValue((nativeCookie, processId, type), out var cookie) && cookie.Owner is T owner)
            {
                cookie.Touch();
                return owner;
            }
            if (allowNull) return null;
            throw new KeyNotFoundException("IPC cookie " + nativeCookie + " of process " + processId + " has no " + type + ".");
        }

        /// <summary>
        /// Releases every object tied to a cookie of the proxy for a client process.
        /// </summary>
        public static void RemoveNative(long nativeCookie, int processId)
        {
            foreach (IpcCookieType type in Enum.GetValues(typeof(IpcCookieType)))
            {
                if (_natives.TryRemove((nativeCookie, processId, type), out var cookie))
                {
                    (cookie.Owner as IDisposable)?.Dispose();
                }
            }
        }

        /// <summary>
        /// Drops the cookies not used for longer than <paramref name="maximumDeltaTime"/>.
        /// </summary>
        public static void Scavenge(TimeSpan maximumDeltaTime)
        {
            var oldest = DateTime.UtcNow.Ticks - maximumDeltaTime.Ticks;
            foreach (var pair in _natives)
            {
                if (Interlocked.Read(ref pair.Value._lastAccessTicks) < oldest && _natives.TryRemove(pair.Key, out var cookie))
                {
                    (cookie.Owner as IDisposable)?.Dispose();
                }
            }
            foreach (var pair in _cookies)
            {
                if (Interlocked.Read(ref pair.Value._lastAccessTicks) < oldest)
                {
                    _cookies.TryRemove(pair.Key, out _);
                }
            }
        }

        private void Touch() => Interlocked.Exchange(ref _lastAccessTicks, DateTime.UtcNow.Ticks);
    }
}
