/*
 * Ordered list of menu items that keeps its owning ShellMenu's _byId map in step. Adding or
 * inserting an item that is neither a separator nor a ShellMenuSendToItem maps its Id to that
 * instance, and removing an item unmaps its Id. FillFromIpcDictionary builds the item tree from an
 * IPC message, recursing into child lists, and then makes the list read-only.
 * ConvertForIpcDictionary writes the tree back and leaves out values that equal their defaults. A
 * list built with the parameterless constructor has no Menu, so it updates no map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    public class ShellMenuItemList : IList<ShellMenuItem>, IIpcDictionaryConvertible
    {
        private readonly List<ShellMenuItem> _list = new List<ShellMenuItem>();

        internal ShellMenuItemList()
        {
        }

        public ShellMenuItemList(ShellMenu menu)
        {
            if (menu is null)
            {
                throw new ArgumentNullException(nameof(menu));
            }

            Menu = menu;
        }

        public int Count => _list.Count;

        public ShellMenu Menu { get; }

        /// <summary>
        /// Once true, every change through this list throws NotSupportedException from
        /// CheckReadOnly; reading is unaffected.
        /// </summary>
        public bool IsReadOnly { get; internal set; }

        /// <summary>
        /// Depth first: each item is followed by whatever its own AllItems yields, before the next
        /// sibling.
        /// </summary>
        public IEnumerable<ShellMenuItem> AllItems
        {
            get
            {
                // This will not yield ShellMenu items themselves
                foreach (var item in this)
                {
                    yield return item;
                    foreach (var item2 in item.AllItems)
                    {
                        yield return item2;
                    }
                }
            }
        }

        public ShellMenuItem this[int index]
        {
            get => _list[index];
            set
            {
                // The check runs first, so a read-only list is never changed here.
                CheckReadOnly();

                if (value is null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                // The old item's id is unmapped and the new one's mapped as RemoveAt and Insert do.
                RemoveAt(index);
                // RemoveAt throws on an invalid index before anything is inserted, and inserting
                // at the same index keeps the new item in the old position.
                Insert(index, value);
            }
        }

        /// <summary>
        /// Each raw entry that converts to a dictionary becomes one item; entries that don't
        /// convert are skipped, and a null array adds nothing but still makes the list read-only.
        /// </summary>
        internal void FillFromIpcDictionary(object[] items)
        {
            if (items != null)
            {
                foreach (var rawItem in items)
                {
                    var dict = IpcDictionary.FromValue(rawItem);
                    if (dict != null)
                    {
                        // A missing "Type" means a plain string item, and the separator flag
                        // decides which class is created.
                        var type = dict.GetValue("Type", MFT.MFT_STRING);
                        ShellMenuItem item;
                        if (type.HasFlag(MFT.MFT_SEPARATOR))
                        {
                            item = new ShellMenuSeparatorItem();
                        }
                        else
                        {
                            item = new ShellMenuItem(Menu);
                        }

                        item.Text = dict.GetValue<string>("Text", null);
                        item.Verb = dict.GetValue<string>("Verb", null);
                        if (string.IsNullOrWhiteSpace(item.Verb))
                        {
                            // Redirect
                            item.Verb = dict.GetValue<string>("Command", null);
                        }

                        item.State = dict.GetValue("State", MFS.MFS_ENABLED);
                        item.Type = type;

                        // Id here matches ShellMenu.Id, not UniqueId!
                        if (type.HasFlag(MFT.MFT_SEPARATOR))
                        {
                            // Separators get -1 instead of any Id sent with them.
                            item.Id = -1;
                        }
                        else
                        {
                            item.Id = dict.GetValue("Id", 0);
                        }

                        item.MenuId = dict.GetValue("MenuId", 0);

                        // The item is added only after its Id is set, so the menu map uses the
                        // final Id.
                        Add(item);

                        if (item is not ShellMenuSeparatorItem)
                        {
                            // Child entries fill the item's own list, which that recursive call
                            // then makes read-only as well.
                            var subItems = dict.GetValue<object[]>("Items", null);
                            item.Items.FillFromIpcDictionary(subItems);
                        }
                    }
                }
            }

            IsReadOnly = true; // Consistency check; server should never add or remove items
        }

        /// <summary>
        /// An empty list returns null, so the parent leaves out its "Items" key instead of sending
        /// an empty array.
        /// </summary>
        internal object ConvertForIpcDictionary()
        {
            if (_list.Count == 0)
            {
                return null;
            }

            var items = new List<object>();
            foreach (var item in _list)
            {
                var dict = new IpcDictionary();

                if (item is ShellMenuSendToItem)
                {
                    // A send-to item is sent as this flag alone, with no Id, text or children.
                    dict.SetValue("SendTo", true);

                    items.Add(dict);
                }
                else
                {
                    dict.SetValue("Id", ShellMenuItem.NormalizeId(item.Id)); // Id here matches ShellMenu.Id, not UniqueId!
                    if (!string.IsNullOrWhiteSpace(item.Text))
                    {
                        dict.SetValue("Text", item.Text);
                    }

                    if (!string.IsNullOrWhiteSpace(item.Verb))
                    {
                        dict.SetValue("Verb", item.Verb);
                    }

                    // State, Type, ByPos and Before are written only when they differ from
                    // MFS_ENABLED, MFT_STRING, false and 0, which the reader uses as defaults.
                    if (item.State != MFS.MFS_ENABLED)
                    {
                        dict.SetValue("State", item.State);
                    }

                    if (item.NativeTag != IntPtr.Zero)
                    {
                        dict.SetValue("Tag", item.NativeTag);
                    }

                    if (!string.IsNullOrWhiteSpace(item.BitmapPath))
                    {
                        dict.SetValue("BitmapPath", item.BitmapPath.Nullify());
                    }

                    if (item.Type != MFT.MFT_STRING)
                    {
                        dict.SetValue("Type", item.Type);
                    }

                    // When both placeholder paths are set, only NewMenuPlaceholderPath is sent.
                    if (!string.IsNullOrWhiteSpace(item.NewMenuPlaceholderPath))
                    {
                        dict.SetValue("NewMenuPlaceholderPath", item.NewMenuPlaceholderPath);
                    }
                    else if (!string.IsNullOrWhiteSpace(item.TopNewMenuPlaceholderPath))
                    {
                        dict.SetValue("TopNewMenuPlaceholderPath", item.TopNewMenuPlaceholderPath);
                    }

                    if (item.InsertBeforeByPosition)
                    {
                        dict.SetValue("ByPos", item.InsertBeforeByPosition);
                    }

                    if (item.InsertBeforeItem != 0)
                    {
                        dict.SetValue("Before", item.InsertBeforeItem);
                    }

                    // The cast reaches the explicit interface Convert, which recurses into the
                    // child list.
                    IIpcDictionaryConvertible subItems = item.Items;
                    if (subItems != null)
                    {
                        var value = subItems.Convert();
                        if (value != null)
                        {
                            dict.SetValue("Items", value);
                        }
                    }

                    items.Add(dict);
                }
            }

            return items.ToArray();
        }

        private void CheckReadOnly()
        {
            if (IsReadOnly)
            {
                throw new NotSupportedException("Collection is read-only.");
            }
        }

        /// <summary>
        /// A null sequence is ignored, but a null element throws from Add and leaves the items
        /// added before it in place.
        /// </summary>
        public void AddRange(IEnumerable<ShellMenuItem> items)
        {
            if (items is null)
            {
                return;
            }

            foreach (var item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Adding an item whose Id is already mapped replaces the map entry while both items stay
        /// in the list, so removing either one later unmaps that Id.
        /// </summary>
        public virtual void Add(ShellMenuItem item)
        {
            CheckReadOnly();

            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            if (!item.IsSeparator && item is not ShellMenuSendToItem)
            {
                var menu = Menu;
                if (menu != null)
                {
                    menu._byId[item.Id] = item; // Map item id to ShellMenuItem instance, not id to ShellMenu.Id, not unique id
                }
            }

            _list.Add(item);
        }

        public virtual void Clear()
        {
            CheckReadOnly();
            _list.Clear();
            // This empties the owning menu's whole _byId map, not only this list's entries.
            Menu?._byId.Clear();
        }

        public virtual bool Remove(ShellMenuItem item)
        {
            CheckReadOnly();

            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            var result = _list.Remove(item);
            var menu = Menu;
            if (menu is null)
            {
                return result;
            }

            // The Id is unmapped even when the item was not in this list and result is false.
            menu._byId.Remove(item.Id);

            return result;
        }

        public virtual void RemoveAt(int index)
        {
            CheckReadOnly();

            // An invalid index throws here before the list or the map change.
            var item = _list[index];

            _list.RemoveAt(index);

            Menu?._byId.Remove(item.Id);
        }

        public virtual void Insert(int index, ShellMenuItem item)
        {
            CheckReadOnly();

            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // Mirrors Add, so Insert and Add keep the map in the same way.
            if (!item.IsSeparator && item is not ShellMenuSendToItem)
            {
                var menu = Menu;
                if (menu != null)
                {
                    menu._byId[item.Id] = item; // Map item id to ShellMenuItem instance, not id to ShellMenu.Id, not unique id
                }
            }

            _list.Insert(index, item);
        }

        public virtual void Trace(int indent, TextWriter writer)
        {
            // Output formatting is left to ShellMenu.Trace, which receives this list's items.
            ShellMenu.Trace(_list, indent, writer);
        }

        public virtual bool Contains(ShellMenuItem item)
        {
            return _list.Contains(item);
        }

        public virtual void CopyTo(ShellMenuItem[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public virtual IEnumerator<ShellMenuItem> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        object IIpcDictionaryConvertible.Convert()
        {
            return ConvertForIpcDictionary();
        }

        public virtual int IndexOf(ShellMenuItem item)
        {
            return _list.IndexOf(item);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
