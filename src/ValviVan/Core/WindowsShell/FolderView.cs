/*
 * Wraps a native shell folder view so callers can read and change its view mode, icon size, flags,
 * grouping, sorting, spacing and selection through plain properties and methods. FromNativeObject
 * is the public way in and accepts only an object that is both an IShellView and an IFolderView.
 * The constructor probes once for IFolderView2 and IFolderViewOptions and caches them. Each member
 * that needs one of these first checks it for null, then either falls back to a default value or a
 * no-op, or throws NotSupportedException or returns ErrorNotSupported, as throwOnError chooses.
 * Items come back as Item objects, built either from an IShellItem or from an ID list, and ids
 * sent into the view are each item's last id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsPropertySystem;
using ShellN;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Represents an interface to access to the current folder (ShellView).
    /// </summary>
    public sealed class FolderView
    {
        /// <summary>
        /// HRESULT returned instead of an exception by members that need IFolderView2 when the view
        /// lacks it and throwOnError is false.
        /// </summary>
        private const int ErrorNotSupported = unchecked((int)0x80070032);

        private readonly global::ShellN.IFolderView _view;
        /// <summary>
        /// Null when the view does not implement IFolderView2, and every member that uses it tests
        /// for null first.
        /// </summary>
        private readonly global::ShellN.IFolderView2 _view2;
        internal readonly IShellView _shellView;
        /// <summary>
        /// Null when the view does not implement IFolderViewOptions, and only Options reads it,
        /// after a null check.
        /// </summary>
        private readonly global::ShellN.IFolderViewOptions _options;

        /// <summary>
        /// An existing FolderView comes back unchanged, and any other object, null included, is
        /// wrapped only if it implements both IFolderView and IShellView; otherwise the result is
        /// null.
        /// </summary>
        public static FolderView FromNativeObject(object obj)
        {
            if (obj is FolderView view)
            {
                return view;
            }
            if (obj is global::ShellN.IFolderView folderView)
            {
                if (obj is global::ShellN.IShellView shellView)
                {
                    return new FolderView(shellView, folderView);
                }
            }
            return null;
        }

        internal FolderView(IShellView shellView, global::ShellN.IFolderView view)
        {
            _shellView = shellView;
            _view = view;
            // The as-casts give null for a missing interface, which is what the feature checks
            // below test.
            _view2 = view as global::ShellN.IFolderView2;
            _options = view as global::ShellN.IFolderViewOptions;
        }

        [Browsable(false)]
        public object NativeObject => _view;

        /// <summary>
        /// Only the HRESULT is read: an IsOk result counts as arranged, and any other result,
        /// failures included, as not.
        /// </summary>
        public bool AutoArrange => _view.GetAutoArrange().IsOk;

        public FOLDERVIEWMODE ViewMode
        {
            get
            {
                _view.GetCurrentViewMode(out var viewMode);
                return viewMode;
            }
            set => _view.SetCurrentViewMode(value);
        }

        /// <summary>
        /// A new View is built on every read, from the cached shell view with a null second
        /// argument.
        /// </summary>
        public View View => new View(_shellView, null);

        public int IconSize
        {
            get
            {
                if (_view2 == null) return 0;
                _view2.GetViewModeAndIconSize(out _, out var size);
                return size;
            }
            set
            {
                if (_view2 == null) return;
                // The current ViewMode is read from _view and sent back with the new size, so only
                // the icon size changes.
                _view2.SetViewModeAndIconSize(ViewMode, value);
            }
        }

        public FOLDERFLAGS Flags
        {
            get
            {
                if (_view2 == null) return FOLDERFLAGS.FWF_NONE;
                _view2.GetCurrentFolderFlags(out var flags);
                return flags;
            }
            set
            {
                if (_view2 == null) return;
                // Passing value as both mask and flags turns on each flag in value and leaves
                // flags outside value as they were.
                _view2.SetCurrentFolderFlags(value, value);
            }
        }

        public FOLDERVIEWOPTIONS Options
        {
            get
            {
                if (_options == null) return FOLDERVIEWOPTIONS.FVO_DEFAULT;
                _options.GetFolderViewOptions(out var options);
                return options;
            }
            set
            {
                if (_options == null) return;
                // As with Flags, value is both the mask and the new options, so only the options
                // set in value are written.
                _options.SetFolderViewOptions(value, value);
            }
        }

        public int GroupSubsetCount
        {
            get
            {
                if (_view2 == null) return 0;
                _view2.GetGroupSubsetCount(out var count);
                return count;
            }
            set
            {
                if (_view2 == null) return;
                _view2.SetGroupSubsetCount(value);
            }
        }

        public PropertyKey? GroupByKey
        {
            get
            {
                if (_view2 == null) return null;
                // A failing GetGroupBy gives null instead of an exception, and the sort direction
                // it also returns is discarded here.
                if (_view2.GetGroupBy(out var key, out _).IsError) return null;
                return key;
            }
            set
            {
                if (_view2 == null) return;
                if (value.HasValue)
                {
                    var key = value.Value;
                    // The existing direction is kept: true is passed only when GroupByDirection
                    // reads SORT_ASCENDING, and both SORT_NONE and descending pass false.
                    _view2.SetGroupBy(ref key, GroupByDirection == SORTDIRECTION.SORT_ASCENDING);
                }
                else
                {
                    // A null value is sent as a default-constructed PropertyKey with descending
                    // order.
                    var key = new PropertyKey();
                    _view2.SetGroupBy(ref key, false);
                }
            }
        }

        public bool IsMoveInSameFolder => _view2 != null && _view2.IsMoveInSameFolder().IsOk;

        public SORTDIRECTION GroupByDirection
        {
            get
            {
                if (_view2 == null) return SORTDIRECTION.SORT_NONE;
                if (_view2.GetGroupBy(out var key, out var sortAscending).IsError) return SORTDIRECTION.SORT_NONE;
                // A true flag maps to ascending and false to descending; SORT_NONE comes back only
                // when IFolderView2 is missing or GetGroupBy fails.
                return sortAscending != false ? SORTDIRECTION.SORT_ASCENDING : SORTDIRECTION.SORT_DESCENDING;
            }
            set
            {
                if (_view2 == null) return;
                // A direction cannot be sent on its own, so it is reapplied with the group key
                // read fresh here. For example, key K grouped ascending and set to SORT_DESCENDING
                // gives SetGroupBy(K, false). SORT_NONE, or no current key, sends the default key,
                // the same as setting GroupByKey to null.
                var groupByKey = GroupByKey;
                if (value != SORTDIRECTION.SORT_NONE && groupByKey.HasValue)
                {
                    var key = groupByKey.Value;
                    _view2.SetGroupBy(ref key, value == SORTDIRECTION.SORT_ASCENDING);
                }
                else
                {
                    var key = new PropertyKey();
                    _view2.SetGroupBy(ref key, false);
                }
            }
        }

        public int SortColumnCount
        {
            get
            {
                if (_view2 == null) return 0;
                _view2.GetSortColumnCount(out var result);
                return result;
            }
        }

        public POINT DefaultSpacing
        {
            get
            {
                POINT point = new POINT();
                // The view fills the zero-initialised POINT in place, and its HRESULT is not
                // inspected.
                _view.GetDefaultSpacing(ref point);
                return point;
            }
        }

        public POINT Spacing
        {
            get
            {
                POINT point = new POINT();
                _view.GetSpacing(ref point);
                return point;
            }
        }

        /// <summary>
        /// A failed index lookup gives null; a found index is then turned into an Item by GetItem,
        /// which throws on its own errors.
        /// </summary>
        public Item FocusedItem => _view.GetFocusedItem(out var index).IsError ? null : GetItem(index);

        public Item SelectionMarkedItem => _view.GetSelectionMarkedItem(out var index).IsError ? null : GetItem(index);

        public IEnumerable<Item> Selection
        {
            get
            {
                if (_view2 == null) return Enumerable.Empty<Item>();
                // With false, an empty selection does not stand in for the folder itself. The
                // array comes back at once, but its items are only read as the result is
                // enumerated.
                _view2.GetSelection(false, out var items);
                return Enumerate(items);
            }
        }

        /// <summary>
        /// A new array is fetched from the view on each read.
        /// </summary>
        public IReadOnlyList<SORTCOLUMN> SortColumns => GetSortColumns();

        public IEnumerable<Item> Items => EnumerateItems();

        private SORTCOLUMN[] GetSortColumns()
        {
            // No IFolderView2 and a zero count both return the shared empty array, so
            // GetSortColumns is never called with a zero-length buffer.
            if (_view2 == null) return Array.Empty<SORTCOLUMN>();
            _view2.GetSortColumnCount(out var count);
            if (count == 0) return Array.Empty<SORTCOLUMN>();
            // The buffer is sized from the count just read, and that count is also passed as the
            // capacity.
            var sortColumns = new SORTCOLUMN[count];
            _view2.GetSortColumns(sortColumns, sortColumns.Length);
            return sortColumns;
        }

        /// <summary>
        /// This is a lazy iterator: the array is read only while the caller enumerates, and each
        /// new pass reads it again. Null entries, and items that FromItem cannot wrap, are skipped,
        /// so the result can be shorter than the count.
        /// </summary>
        internal static IEnumerable<Item> Enumerate(IShellItemArray array)
        {
            if (array == null) yield break;
            array.GetCount(out var count);
            for (int i = 0; i < count; i++)
            {
                array.GetItemAt(i, out var item);
                if (item == null) continue;
                var shellItem = Item.FromItem(item, false);
                if (shellItem != null) yield return shellItem;
            }
        }

        public IEnumerable<Item> EnumerateItems(SVGIO flags = SVGIO.SVGIO_ALLVIEW | SVGIO.SVGIO_FLAG_VIEWORDER, bool throwOnError = true)
        {
            // Items runs at once, but the returned items are read lazily. With throwOnError false,
            // a failed call leaves no usable array, and the result is empty.
            _view.Items(flags, typeof(IShellItemArray).GUID, out var array).ThrowOnError(throwOnError);
            return Enumerate(array as IShellItemArray);
        }

        public int InvokeVerbOnSelection(string verb, bool throwOnError = true)
        {
            // The null check comes before the support check, so a null verb throws
            // ArgumentNullException even when IFolderView2 is missing.
            if (verb == null) throw new ArgumentNullException(nameof(verb));
            if (_view2 == null)
            {
                if (throwOnError) throw new NotSupportedException();
                return ErrorNotSupported;
            }
            return _view2.InvokeVerbOnSelection(verb).ThrowOnError(throwOnError);
        }

        public Item GetVisibleItem(int startIndex, bool previous, bool throwOnError = true)
        {
            if (_view2 == null)
            {
                if (throwOnError) throw new NotSupportedException();
                return null;
            }

            // previous sets the search direction from startIndex, and the found index is then
            // turned into an Item through GetItem.
            var hr = _view2.GetVisibleItem(startIndex, previous, out var index);
            if (hr.IsError)
            {
                // Null is returned when throwOnError is false, or when ThrowOnError lets the
                // failure pass.
                hr.ThrowOnError(throwOnError);
                return null;
            }
            return GetItem(index);
        }

        public int SelectItems(IEnumerable<Item> pidls, SVSIF flags = SVSIF.SVSI_SELECT, bool throwOnError = true)
        {
            // A null sequence passes through as null and selects nothing; a null element throws
            // here. Each item's last id is passed, as the view takes ids relative to its folder.
            return SelectItems(pidls?.Select(p => new ShellItemIdList(p.IdList.Last)), flags, throwOnError);
        }

        public int SelectItems(IEnumerable<ShellItemIdList> pidls, SVSIF flags = SVSIF.SVSI_SELECT, bool throwOnError = true)
        {
            // Holds only the copies made so far, so if CopyToPointer throws partway, the finally
            // still frees every earlier copy.
            var list = new List<IntPtr>();
            try
            {
                if (pidls != null)
                {
                    foreach (var pidl in pidls)
                        list.Add(pidl.CopyToPointer());
                }

                return SelectItems(list, flags, throwOnError);
            }
            finally
            {
                foreach (var ptr in list)
                {
                    if (ptr != IntPtr.Zero)
                    {
                        try
                        {
                            // Errors while freeing are swallowed, so the remaining copies are
                            // still freed and any earlier exception is not replaced.
                            Marshal.FreeCoTaskMem(ptr);
                        }
                        catch
                        {
                            // Ignore
                        }
                    }
                }
            }
        }

        public int SelectItems(IEnumerable<IntPtr> pidls, SVSIF flags = SVSIF.SVSI_SELECT, bool throwOnError = true)
        {
            // The sequence is read into an array once, and a null sequence stays null.
            return SelectItems(pidls?.ToArray(), flags, throwOnError);
        }

        private int SelectItems(IntPtr[] pidls, SVSIF flags, bool throwOnError)
        {
            // A null or empty array returns 0 without calling the view, so nothing is deselected
            // either, even when flags include deselect-others.
            if (pidls == null || pidls.Length == 0)
                return 0;

            // No positions are given, so the items are selected without being moved.
            return _view.SelectAndPositionItems(pidls?.Length ?? 0, pidls, null, flags).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Calls SelectItem with index -1 and only SVSI_DESELECTOTHERS.
        /// </summary>
        public int DeselectAllItems(bool throwOnError = true) => SelectItem(-1, SVSIF.SVSI_DESELECTOTHERS, throwOnError);

        public int SelectItem(int index, SVSIF flags = SVSIF.SVSI_SELECT, bool throwOnError = true)
        {
            return _view.SelectItem(index, flags).ThrowOnError(throwOnError);
        }

        public Item GetSelectedItem(int startIndex, bool throwOnError = true)
        {
            if (_view2 == null)
            {
                if (throwOnError) throw new NotSupportedException();
                return null;
            }

            // The search for a selected item starts at startIndex, and the index found is turned
            // into an Item through GetItem.
            var hr = _view2.GetSelectedItem(startIndex, out var index);
            if (hr.IsError)
            {
                hr.ThrowOnError(throwOnError);
                return null;
            }
            return GetItem(index);
        }

        /// <summary>
        /// The result is the matching item's position in the array that Items returns for flags, or
        /// -1 when nothing matches or no array comes back.
        /// </summary>
        public int GetItemIndex(Func<Item, bool> predicate, SVGIO flags = SVGIO.SVGIO_ALLVIEW | SVGIO.SVGIO_FLAG_VIEWORDER, bool throwOnError = true)
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            _view.Items(flags, typeof(IShellItemArray).GUID, out var array).ThrowOnError(throwOnError);
            // A failed Items call that does not throw, or a result of another type, gives -1.
            if (!(array is IShellItemArray items))
                return -1;

            items.GetCount(out var count).ThrowOnError(throwOnError);
            for (int i = 0; i < count; i++)
            {
                items.GetItemAt(i, out var shellItem).ThrowOnError(throwOnError);
                if (shellItem != null)
                {
                    try
                    {
                        // Exceptions from FromItem or the predicate are swallowed below, so such
                        // an item counts as not matching and the search goes on.
                        var item = Item.FromItem(shellItem, false);
                        if (item == null) continue;
                        if (predicate(item))
                        {
                            return i;
                        }
                    }
                    catch
                    {
                        // Ignore
                    }
                }
            }

            return -1;
        }

        public SVSIF? GetSelectionState(Item item, bool throwOnError = true)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            if (_view2 == null)
            {
                if (throwOnError) throw new NotSupportedException();
                return null;
            }

            // The view takes the id relative to its folder: the item's last id, copied for the call
            // and freed when it ends.
            using (var pidl = new ComMemory(new ShellItemIdList(item.IdList.Last).CopyToPointer()))
            {
                // A success yields the state as a nullable value; a failure that does not throw
                // yields null.
                var hr = _view2.GetSelectionState(pidl.Pointer, out var stateResult);
                if (hr.IsError)
                {
                    hr.ThrowOnError(throwOnError);
                    return null;
                }
                return stateResult;
            }
        }

        public Item GetItem(int index, bool throwOnError = true)
        {
            // An IShellItem from IFolderView2 is preferred, and its HRESULT is not checked;
            // throwOnError affects only the ID-list fallback below.
            if (_view2 != null)
            {
                _view2.GetItem(index, typeof(global::ShellN.IShellItem).GUID, out object itemObj);
                if (itemObj is global::ShellN.IShellItem shellItem)
                {
                    return Item.FromItem(shellItem, false);
                }
            }

            // This path is reached when IFolderView2 is missing or gives no IShellItem, and it
            // uses IFolderView's ID list instead.
            _view.Item(index, out var ppidl).ThrowOnError(throwOnError);
            if (ppidl == IntPtr.Zero) return null;

            try
            {
                return Item.FromIDList(ppidl, throwOnError);
            }
            finally
            {
                // The returned ID list is freed here after FromIDList has read it, whether or not
                // that call throws.
                Marshal.FreeCoTaskMem(ppidl);
            }
        }

        public int GetItemCount(SVGIO options, bool throwOnError = true)
        {
            // The count depends on options, for example whether it covers all items or only the
            // selection.
            _view.ItemCount(options, out var result).ThrowOnError(throwOnError);
            return result;
        }

        public int SetRedraw(bool redrawOn, bool throwOnError = true)
        {
            if (_view2 == null)
            {
                if (throwOnError) throw new NotSupportedException();
                return ErrorNotSupported;
            }

            return _view2.SetRedraw(redrawOn).ThrowOnError(throwOnError);
        }

        public int SetText(FVTEXTTYPE type, string text, bool throwOnError = true)
        {
            if (_view2 == null)
            {
                if (throwOnError) throw new NotSupportedException();
                return ErrorNotSupported;
            }

            return _view2.SetText(type, text).ThrowOnError(throwOnError);
        }

        public POINT? GetItemPosition(Item item, bool throwOnError = true)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            // The same last-id copy as in GetSelectionState is used, but IFolderView2 is not
            // needed, because the position comes from the base IFolderView.
            using (var pidl = new ComMemory(new ShellItemIdList(item.IdList.Last).CopyToPointer()))
            {
                var point = new POINT();
                var hr = _view.GetItemPosition(pidl.Pointer, ref point);
                if (hr.IsError)
                {
                    hr.ThrowOnError(throwOnError);
                    return null;
                }
                return point;
            }
        }

        public int DoRename(bool throwOnError = true)
        {
            if (_view2 == null)
            {
                if (throwOnError) throw new NotSupportedException();
                return ErrorNotSupported;
            }

            return _view2.DoRename().ThrowOnError(throwOnError);
        }

        public int SetSortColumns(IEnumerable<SORTCOLUMN> columns, bool throwOnError = true)
        {
            if (_view2 == null)
            {
                if (throwOnError) throw new NotSupportedException();
                return ErrorNotSupported;
            }

            // A null sequence sends a null array with count 0 instead of throwing; an empty
            // sequence sends an empty array with count 0.
            if (columns is null)
            {
                return _view2.SetSortColumns(null, 0).ThrowOnError(throwOnError);
            }

            var cols = columns.ToArray();
            return _view2.SetSortColumns(cols, cols.Length).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// The view mode is read from the view on each call, and its enum name is returned.
        /// </summary>
        public override string ToString() => ViewMode.ToString();
    }
}
