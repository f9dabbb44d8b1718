using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ValviVan.Core.Tests
{
    // Scavenge drops every stale cookie of the process: run alone
    [CollectionDefinition(nameof(IpcCookieTests), DisableParallelization = true)]
    public class IpcCookieCollection
    {
    }

    [Collection(nameof(IpcCookieTests))]
    public class IpcCookieTests
    {
        private static readonly Type Cookie = typeof(ShellFolderServer).Assembly.GetType("ValviVan.Core.Ipc.IpcCookie", true);
        private static readonly Random Random = new Random();

        private static object Call(string name, params object[] args)
        {
            try
            {
                return Cookie.GetMethod(name, BindingFlags.Static | BindingFlags.Public).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private static long ValueOf(object cookie) => (long)Cookie.GetProperty("Value").GetValue(cookie);

        private static long CookieOf(ShellContent ipcStream) =>
            ValueOf(ipcStream.GetType().GetField("_ipcCookie", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ipcStream));

        private static long NewNativeCookie() => Random.Next(1, int.MaxValue) * 7919L;

        [Fact]
        public void ServerCookiesFindTheirOwnerOfTheAskedKindUntilRemoved()
        {
            var stream = new MemoryStream();
            var ipcStream = ShellContentTests.IpcStreamOf(new OnDemandDataMedium(stream));
            var first = CookieOf(ipcStream);
            var secondCookie = Call("Create", ipcStream);

            Assert.Equal((long)(int)Call("get_CurrentProcessId"), first >> 32);
            Assert.Same(ipcStream, Call("GetIpcStream", first, false));
            Assert.Null(Call("GetShellMenu", first, true));
            Assert.Throws<KeyNotFoundException>(() => Call("GetShellMenu", first, false));
            Assert.NotEqual(first, ValueOf(secondCookie));

            ((IDisposable)ipcStream).Dispose();
            Assert.Null(Call("GetIpcStream", first, true));
            Assert.False(stream.CanRead);
            Assert.Same(ipcStream, Call("GetIpcStream", ValueOf(secondCookie), false));
            Call("Remove", secondCookie);
            Assert.Null(Call("GetIpcStream", ValueOf(secondCookie), true));

            // a merged menu keeps one cookie for the unmerge request that follows
            var menu = ShellMenuTests.NewMenu();
            var menuCookie = Call("AssociateShellMenu", menu);
            Assert.Same(menuCookie, Call("AssociateShellMenu", menu));
            Assert.Same(menu, Call("GetShellMenu", ValueOf(menuCookie), false));
            Call("Remove", menuCookie);
        }

        [Fact]
        public void ProxyCookiesKeepOneObjectPerProcessAndKind()
        {
            var native = NewNativeCookie();
            var first = new MemoryShellContent("first");
            var second = new MemoryShellContent("second");
            var other = new MemoryShellContent("other process");

            Call("AssociateShellContent", native, 1, first);
            Call("AssociateShellContent", native, 1, first);
            Assert.True(first.GetContentStream().CanRead);
            Call("AssociateShellContent", native, 2, other);
            Call("AssociateShellContent", native, 1, second);

            Assert.False(first.GetContentStream().CanRead);
            Assert.Same(second, Call("GetShellContent", native, 1, false));
            Assert.Same(other, Call("GetShellContent", native, 2, false));
            Assert.Null(Call("GetPropertyStore", native, 1, true));
            Assert.Throws<KeyNotFoundException>(() => Call("GetShellContent", native + 1, 1, false));

            Call("RemoveNative", native, 1);
            Assert.Null(Call("GetShellContent", native, 1, true));
            Assert.False(second.GetContentStream().CanRead);
            Assert.Same(other, Call("GetShellContent", native, 2, false));
            Call("RemoveNative", native, 2);
        }

        [Fact]
        public void ScavengingDropsWhatWasNotUsedLately()
        {
            var native = NewNativeCookie();
            var stale = new MemoryShellContent("stale");
            var used = new MemoryShellContent("used");
            Call("AssociateShellContent", native, 1, stale);
            Call("AssociateShellContent", native, 2, used);
            var staleStream = ShellContentTests.IpcStreamOf(new OnDemandDataMedium(new MemoryStream()));
            var staleCookie = CookieOf(staleStream);

            Thread.Sleep(300);
            Call("GetShellContent", native, 2, false);
            Call("Scavenge", TimeSpan.FromMilliseconds(200));

            Assert.Null(Call("GetShellContent", native, 1, true));
            Assert.False(stale.GetContentStream().CanRead);
            Assert.Null(Call("GetIpcStream", staleCookie, true));
            Assert.Same(used, Call("GetShellContent", native, 2, false));
            Call("RemoveNative", native, 2);
        }
    }
}
