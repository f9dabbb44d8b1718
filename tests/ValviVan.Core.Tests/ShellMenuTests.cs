using System;
using System.Linq;
using System.Reflection;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ShellMenuTests
    {
        private const int S_OK = 0;

        // the server builds its menus itself, for a merge or a context menu request
        internal static ShellMenu NewMenu() =>
            (ShellMenu)Activator.CreateInstance(typeof(ShellMenu), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { null, ShellMenuMergeType.Menu }, null);

        private static bool Invoke(ShellMenu menu, ShellMenuItem item, out ShellMenuInvokeEventArgs e)
        {
            e = (ShellMenuInvokeEventArgs)Activator.CreateInstance(typeof(ShellMenuInvokeEventArgs), true);
            typeof(ShellMenuInvokeEventArgs).GetProperty(nameof(e.MenuItem)).SetValue(e, item);
            return (bool)typeof(ShellMenu).GetMethod("Invoke", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu, new object[] { e });
        }

        [Fact]
        public void ItemsTakeIdsFromTheirMenuAndMergedOnesGetFreshIds()
        {
            var menu = NewMenu();
            var open = new ShellMenuItem(menu, "&Open") { Verb = "open" };
            var sub = new ShellMenuItem(menu, "Sub");
            sub.Items.Add(new ShellMenuItem(menu, "Child") { State = MFS.MFS_CHECKED });
            menu.Items.Add(open);
            menu.Items.Add(new ShellMenuSeparatorItem());
            menu.Items.Add(sub);

            Assert.Equal(new[] { 1, 2, 3 }, new[] { open.Id, sub.Id, sub.Items[0].Id });
            Assert.Equal(new[] { 0, 1, 2 }, new[] { open.Index, sub.Index, sub.Items[0].Index });
            Assert.Equal(new[] { "Open", null, "Sub", "Child" }, menu.AllItems.Select(i => i.DisplayText));
            Assert.Same(sub.Items[0], menu.GetById(3));
            Assert.Null(menu.GetById(-1));

            var merged = NewMenu();
            merged.Items.Add(new ShellMenuItem(merged, "Own"));
            merged.Merge(menu.Items);
            Assert.Equal(new[] { "Own", "Open", null, "Sub", "Child" }, merged.AllItems.Select(i => i.DisplayText));
            var imported = merged.AllItems.ToArray();
            Assert.Equal(imported.Length, imported.Select(i => i.Id).Distinct().Count());
            Assert.All(imported, i => Assert.Same(merged, i.Menu));
            Assert.Equal("open", imported[1].Verb);
            Assert.True(imported[4].IsChecked);
            Assert.True(imported[2].IsSeparator);
            Assert.Same(imported[4], merged.GetById(imported[4].Id));
            Assert.Same(open, menu.GetById(open.Id)); // the source keeps its items

            Assert.True(menu.Items.Remove(open));
            Assert.Null(menu.GetById(open.Id));

            merged.RemoveIdsWhere(merged.AllItems, i => i.Text == "Sub");
            merged.RemoveIdsRange(new[] { 1 });
            merged.ChangeStatesWhere(merged.AllItems, i => i.Text == "Child" ? MFS.MFS_GRAYED : (MFS?)null);
            Assert.Equal(new[] { imported[3].Id, 1 }.OrderBy(i => i), merged.RemovedIds.OrderBy(i => i));
            Assert.Equal(MFS.MFS_GRAYED, merged.ChangedStates.Single(p => p.Key == imported[4].Id).Value);
        }

        [Fact]
        public void InvokingAsksTheMenuFirstThenTheItem()
        {
            var menu = NewMenu();
            var item = new ShellMenuItem(menu, "Do");
            var calls = "";
            item.Invoke += (s, e) => { calls += "item "; e.HResult = S_OK; };

            Assert.True(Invoke(menu, item, out _));
            Assert.Equal("item ", calls);

            menu.InvokeItem += (s, e) => { calls += "menu "; if (e.MenuItem?.Text == "Other") e.HResult = S_OK; };
            calls = "";
            Assert.True(Invoke(menu, item, out _));
            Assert.Equal("menu item ", calls);

            calls = "";
            Assert.True(Invoke(menu, new ShellMenuItem(menu, "Other"), out _));
            Assert.Equal("menu ", calls);

            Assert.False(Invoke(menu, new ShellMenuItem(menu, "Unhandled"), out _));
            Assert.False(Invoke(menu, null, out _));
        }
    }
}
