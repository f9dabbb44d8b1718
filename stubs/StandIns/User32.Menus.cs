// Stands in for user32's menus: menu handles over an in-memory table (CreateMenu, CreatePopupMenu,
// DestroyMenu, GetMenuItemCount, GetSubMenu, GetMenuItemInfo), filled by the stand-ins' context
// menus through Insert as IContextMenu::QueryContextMenu fills Windows's menus with InsertMenuItem.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace StandIns
{
    /// <summary>
    /// Keeps menus as lists of entries keyed by handles that count up in steps of four (the first
    /// is 0x10004), filled through Insert and read through the user32-shaped delegates.
    /// </summary>
    [StandInFor("user32")]
    internal static class User32Menus
    {
        private const int ERROR_INVALID_MENU_HANDLE = 1401;
        private const int ERROR_MENU_ITEM_NOT_FOUND = 1456;
        private const int MIIM_STATE = 0x1, MIIM_ID = 0x2, MIIM_SUBMENU = 0x4, MIIM_TYPE = 0x10, MIIM_DATA = 0x20, MIIM_STRING = 0x40, MIIM_BITMAP = 0x80, MIIM_FTYPE = 0x100;
        public const int MFT_STRING = 0, MFT_SEPARATOR = 0x800;
        public const int MFS_DEFAULT = 0x1000;

        public sealed class Entry
        {
            public int Type;
            public int State;
            public int Id;
            public IntPtr SubMenu;
            public string Text;
            public IntPtr Data;
        }

        private static readonly Dictionary<IntPtr, List<Entry>> _menus = new Dictionary<IntPtr, List<Entry>>();
        private static long _next = 0x10000;

        [StructLayout(LayoutKind.Sequential)]
        private struct MENUITEMINFO
        {
            public int cbSize;
            public int fMask;
            public int fType;
            public int fState;
            public int wID;
            public IntPtr hSubMenu;
            public IntPtr hbmpChecked;
            public IntPtr hbmpUnchecked;
            public IntPtr dwItemData;
            public IntPtr dwTypeData;
            public int cch;
            public IntPtr hbmpItem;
        }

        public static List<Entry> Items(IntPtr menu)
        {
            lock (_menus)
            {
                return _menus.TryGetValue(menu, out var items) ? items : null;
            }
        }

        /// <summary>Inserts an item before the position <paramref name="index"/> (or at the end), as InsertMenuItem by position.</summary>
        public static bool Insert(IntPtr menu, int index, Entry entry)
        {
            var items = Items(menu);
            if (items == null)
                return false;

            items.Insert(index < 0 || index > items.Count ? items.Count : index, entry);
            return true;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr CreateFn();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int MenuFn(IntPtr menu);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr GetSubMenuFn(IntPtr menu, int pos);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetMenuItemInfoFn(IntPtr menu, int item, int byPosition, IntPtr pmii);

        public static IntPtr CreatePopup() => Create();

        private static IntPtr Create()
        {
            lock (_menus)
            {
                var handle = new IntPtr(_next += 4);
                _menus.Add(handle, new List<Entry>());
                return handle;
            }
        }

        /// <summary>
        /// CreateMenu gives the same empty list as CreatePopupMenu in this stub, unlike user32,
        /// where CreateMenu makes a menu bar.
        /// </summary>
        private static readonly CreateFn CreateMenu = Create;

        private static readonly CreateFn CreatePopupMenu = Create;

        // destroys the menu and its submenus
        private static readonly MenuFn DestroyMenu = menu =>
        {
            var items = Items(menu);
            if (items == null)
            {
                StandIn.SetLastError(ERROR_INVALID_MENU_HANDLE);
                return 0;
            }

            foreach (var item in items)
            {
                if (item.SubMenu != IntPtr.Zero)
                {
                    DestroyMenu(item.SubMenu);
                }
            }

            lock (_menus)
            {
                _menus.Remove(menu);
            }
            return 1;
        };

        private static readonly MenuFn GetMenuItemCount = menu => Items(menu)?.Count ?? -1;

        private static readonly GetSubMenuFn GetSubMenu = (menu, pos) =>
        {
            var items = Items(menu);
            return items != null && pos >= 0 && pos < items.Count ? items[pos].SubMenu : IntPtr.Zero;
        };

        private static readonly GetMenuItemInfoFn GetMenuItemInfo = (menu, item, byPosition, pmii) =>
        {
            var items = Items(menu);
            if (items == null)
            {
                StandIn.SetLastError(ERROR_INVALID_MENU_HANDLE);
                return 0;
            }

            var entry = byPosition != 0 ? (item >= 0 && item < items.Count ? items[item] : null) : items.Find(e => e.Id == item);
            if (entry == null)
            {
                StandIn.SetLastError(ERROR_MENU_ITEM_NOT_FOUND);
                return 0;
            }

            // The MIIM_CHECKMARKS bit is ignored in this stub, so hbmpChecked and hbmpUnchecked
            // keep the caller's values, unlike user32, which fills them in.
            var info = Marshal.PtrToStructure<MENUITEMINFO>(pmii);
            if ((info.fMask & (MIIM_FTYPE | MIIM_TYPE)) != 0)
            {
                info.fType = entry.Type;
            }

            if ((info.fMask & MIIM_STATE) != 0)
            {
                info.fState = entry.State;
            }

            if ((info.fMask & MIIM_ID) != 0)
            {
                info.wID = entry.Id;
            }

            if ((info.fMask & MIIM_SUBMENU) != 0)
            {
                info.hSubMenu = entry.SubMenu;
            }

            if ((info.fMask & MIIM_DATA) != 0)
            {
                info.dwItemData = entry.Data;
            }

            // hbmpItem always comes back zero in this stub, unlike user32, which gives the item's
            // bitmap.
            if ((info.fMask & MIIM_BITMAP) != 0)
            {
                info.hbmpItem = IntPtr.Zero;
            }

            // the text's length without a buffer, else as much of it as the buffer holds with its terminator
            if ((info.fMask & (MIIM_STRING | MIIM_TYPE)) != 0 && entry.Type == MFT_STRING)
            {
                var text = entry.Text ?? "";
                if (info.dwTypeData == IntPtr.Zero || info.cch == 0)
                {
                    info.cch = text.Length;
                }
                else
                {
                    var length = Math.Min(text.Length, info.cch - 1);
                    var chars = (text.Substring(0, length) + "\0").ToCharArray();
                    Marshal.Copy(chars, 0, info.dwTypeData, chars.Length);
                    info.cch = length;
                }
            }

            Marshal.StructureToPtr(info, pmii, false);
            return 1;
        };
    }
}
