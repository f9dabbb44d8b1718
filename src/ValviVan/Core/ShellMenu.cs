/*
 * Holds a tree of menu items built for one folder server, plus side tables of item ids to remove
 * and of state changes to apply. Items take their Id and Index from counters on the menu (GetId,
 * GetIndex), so items created in order are numbered in order. Merge imports items from other
 * menus, and MergeNewMenu pulls in the shell's New submenu. Invoke sends a command first to
 * InvokeItem subscribers, then to the chosen item's own handler. The Trace methods dump the tree
 * as indented text, and FromIpcValue rebuilds a menu from the value that Convert produces from
 * Items.
 */
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HR = ShellN.HRESULT;

namespace ValviVan.Core
{
    public sealed class ShellMenu : IIpcDictionaryConvertible
    {
        /// <summary>
        /// Filled by RemoveIdsWhere and RemoveIdsRange. Being a HashSet, it keeps a single entry
        /// when the same id is added twice.
        /// </summary>
        private readonly HashSet<Int32> _removedIds = new HashSet<Int32>();
        /// <summary>
        /// Per-id state override; a later ChangeStatesWhere result for the same id overwrites the
        /// earlier one.
        /// </summary>
        private readonly Dictionary<Int32, MFS> _changedStates = new Dictionary<Int32, MFS>();
        /// <summary>
        /// Lookup table read by GetById; nothing in this class adds entries to it.
        /// </summary>
        internal Dictionary<Int32, ShellMenuItem> _byId = new Dictionary<Int32, ShellMenuItem>();

        public event EventHandler<ShellMenuInvokeEventArgs> InvokeItem;

        internal IpcCookie _cookie;

        /// <summary>
        /// This constructor always uses CMF_RESERVED as the flags; FromIpcValue is the path that
        /// supplies other CMF flags.
        /// </summary>
        internal ShellMenu(ShellFolderServer server, ShellMenuMergeType mergeType)
            : this(server, CMF.CMF_RESERVED, mergeType)
        {
        }

        private ShellMenu(ShellFolderServer server, CMF flags, ShellMenuMergeType mergeType)
        {
            Server = server;

            // Ids start at 1 and indexes at 0, because GetId and GetIndex return the value before
            // incrementing it.
            this.CurrentId = 1;
            this.Items = new ShellMenuItemList(this);
            this.Flags = flags;
            this.MergeType = mergeType;
        }

        internal static ShellMenu FromIpcValue(ShellFolderServer server, CMF flags, object value, ShellMenuMergeType mergeType)
        {
            ShellMenu result = new ShellMenu(server, flags, mergeType);
            // A value that is not an object[] reaches FillFromIpcDictionary as null.
            result.Items.FillFromIpcDictionary(value as object[]);
            return result;
        }

        public ShellFolderServer Server { get; }

        public ShellMenuMergeType MergeType { get; }

        public CMF Flags { get; }

        internal Int32 CurrentId { get; set; }
        internal Int32 CurrentIndex { get; set; }

        public ShellMenuItemList Items { get; }

        public IEnumerable<ShellMenuItem> AllItems
        {
            // Yields depth-first in pre-order: each item, then its whole subtree, then its next
            // sibling. The tree is walked anew on each enumeration.
            get
            {
                foreach (ShellMenuItem item in this.Items)
                {
                    yield return item;
                    foreach (ShellMenuItem subItem in item.AllItems)
                    {
                        yield return subItem;
                    }
                }
            }
        }

        /// <summary>
        /// Id comes from this menu's counter, while MenuId is a separate value that ImportToMenu
        /// copies from the source item.
        /// </summary>
        public IEnumerable<Int32> AllItemsIds => this.AllItems.Select((i) => i.Id);

        public IEnumerable<Int32> AllItemsMenuIds => this.AllItems.Select((i) => i.MenuId);

        public ICollection<Int32> RemovedIds => _removedIds;

        public IDictionary<Int32, MFS> ChangedStates => _changedStates;

        /// <summary>
        /// The predicate returns the new state for an item, or null to leave that item unchanged;
        /// both arguments are required.
        /// </summary>
        public void ChangeStatesWhere(
            IEnumerable<ShellMenuItem> items,
            Func<ShellMenuItem, MFS?> predicate)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            foreach (ShellMenuItem item in items)
            {
                MFS? change = predicate(item);
                if (change != null)
                {
                    _changedStates[item.Id] = change.Value;
                }
            }
        }

        /// <summary>
        /// Unlike ChangeStatesWhere, a null predicate is accepted here and marks every item in
        /// items for removal.
        /// </summary>
        public void RemoveIdsWhere(
            IEnumerable<ShellMenuItem> items,
            Func<ShellMenuItem, Boolean> predicate)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));

            foreach (ShellMenuItem item in items)
            {
                if (predicate == null || predicate(item))
                {
                    _removedIds.Add(item.Id);
                }
            }
        }

        /// <summary>
        /// A null sequence is ignored rather than rejected. The values go into the same set as the
        /// item Ids added by RemoveIdsWhere.
        /// </summary>
        public void RemoveIdsRange(IEnumerable<Int32> menuIds)
        {
            if (menuIds == null) return;

            foreach (Int32 id in menuIds)
            {
                _removedIds.Add(id);
            }
        }

        /// <summary>
        /// Post-increment: with CurrentId at 1, the first call returns 1 and leaves 2, the next
        /// returns 2.
        /// </summary>
        internal Int32 GetId() =>
            CurrentId++;

        internal Int32 GetIndex() =>
            CurrentIndex++;

        Object IIpcDictionaryConvertible.Convert() =>
            Items.ConvertForIpcDictionary();

        /// <summary>
        /// Returns null instead of throwing when the key is absent.
        /// </summary>
        public ShellMenuItem GetById(Int32 index) =>
            _byId.TryGetValue(index, out var result) ? result : null;

        public void Merge(IEnumerable<ShellMenuItem> items)
        {
            if (items == null) return;

            foreach (ShellMenuItem item in items)
            {
                // ImportToMenu returns the same item when it already belongs to this menu;
                // otherwise it returns a copy numbered by this menu's counters.
                ShellMenuItem menuItem = item.ImportToMenu(this);
                this.Items.Add(menuItem);
            }
        }

        public void MergeNewMenu()
        {
            ShellMenuItemList items;
            // On an STA thread the New menu is extracted directly. On any other thread the
            // extraction goes through WindowsUtilities.DoModelessAsync on the thread pool, and
            // this thread blocks on Result until it finishes, so any exception arrives wrapped in
            // an AggregateException.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                items = ShellUtilities.ExtractNewMenu(includeNewMenuItem: true, includeBitmaps: false);
            }
            else
            {
                items = Task.Run(async () =>
                    await WindowsUtilities.DoModelessAsync(() => ShellUtilities.ExtractNewMenu(includeNewMenuItem: true, includeBitmaps: false))
                ).Result;
            }

            this.Merge(items);
        }

        public void AddInvokeItemHandler(EventHandler<ShellMenuInvokeEventArgs> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            // WeakEventManager holds the handler weakly, so a subscriber added here is not kept
            // alive by the menu. Subscribers added with += on InvokeItem are held strongly.
            WeakEventManager<ShellMenu, ShellMenuInvokeEventArgs>.AddHandler(this, nameof(InvokeItem), handler);
        }

        /// <summary>
        /// Returns true only when a handler leaves HResult at S_OK. Menu-level InvokeItem
        /// subscribers run first; if they succeed, the item's own Invoke handlers are skipped. The
        /// args start with a value other than S_OK, so with no handler at all the result is false.
        /// </summary>
        internal Boolean Invoke(ShellMenuInvokeEventArgs e)
        {
            this.InvokeItem?.Invoke(this, e);
            if (e.HResult == HR.S_OK)
            {
                return true;
            }
            if (e.MenuItem != null)
            {
                e.MenuItem.OnInvoke(e);
                if (e.HResult == HR.S_OK)
                {
                    return true;
                }
            }
            return false;
        }

        public String Trace()
        {
            return Trace(this.Items);
        }

        public static String Trace(IEnumerable<ShellMenuItem> items)
        {
            using (StringWriter writer = new StringWriter())
            {
                Trace(items, 0, writer);
                return writer.ToString();
            }
        }

        public static void Trace(IEnumerable<ShellMenuItem> items, Int32 indent, TextWriter writer)
        {
            // Picks the row format from Client.Installer.IsNetCore; the .NET Core form leaves out
            // MenuId and the managed Bitmap size.
            if (Client.Installer.IsNetCore)
                TraceNetCore(items, indent, writer);
            else
                TraceNetFramework(items, indent, writer);
        }

        public static void TraceNetFramework(IEnumerable<ShellMenuItem> items, Int32 indent, TextWriter writer)
        {
            if (items == null) return;
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            // The indent is one space per nesting level, raised by one in each recursive call.
            var space = new string(' ', indent);
            foreach (ShellMenuItem item in items)
            {
                writer.Write(space);
                // Example: an enabled string item with text &Open, Index 0, Id 1, MenuId 5 and
                // verb open gives the row + `Open` (0/1/5) [open].
                String row = "+ `" + item.DisplayText + "` (" + item.Index + "/" + item.Id + "/" + item.MenuId + ")";
                // A native handle is reported in preference to a managed Bitmap, but the setters
                // leave at most one of the two set.
                if (item.BitmapHandle != IntPtr.Zero)
                {
                    row += " HBITMAP(" + item.BitmapHandle + ")";
                }
                else if (item.Bitmap != null)
                {
                    row += " Bitmap(" + item.Bitmap.Size + ")";
                }
                // Only values that differ from MFS_ENABLED and MFT_STRING are appended.
                if (item.State != MFS.MFS_ENABLED) row += " " + item.State;
                if (item.Type != MFT.MFT_STRING) row += " " + item.Type;
                if (!String.IsNullOrWhiteSpace(item.Verb)) row += " [" + item.Verb + "]";
                writer.WriteLine(row);
                TraceNetFramework(item.Items, indent + 1, writer);
            }
        }

        public static void TraceNetCore(IEnumerable<ShellMenuItem> items, Int32 indent, TextWriter writer)
        {
            if (items == null) return;
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            var space = new string(' ', indent);
            foreach (ShellMenuItem item in items)
            {
                writer.Write(space);
                // Same row as TraceNetFramework minus MenuId, so the example item gives + `Open`
                // (0/1) [open].
                String row = "+ `" + item.DisplayText + "` (" + item.Index + "/" + item.Id + ")";
                if (item.BitmapHandle != IntPtr.Zero)
                {
                    row += " HBITMAP(" + item.BitmapHandle + ")";
                }
                if (item.State != MFS.MFS_ENABLED) row += " " + item.State;
                if (item.Type != MFT.MFT_STRING) row += " " + item.Type;
                if (!String.IsNullOrWhiteSpace(item.Verb)) row += " [" + item.Verb + "]";
                writer.WriteLine(row);
                TraceNetCore(item.Items, indent + 1, writer);
            }
        }
    }
}
