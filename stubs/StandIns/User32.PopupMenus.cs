// Stands in for user32's TrackPopupMenu (a person's choice in a shown popup menu: `Person` answers
// it from the menu, e.g. by an item's text with ChooseByText; unset, the menu is dismissed, as with
// Escape; TPM_RETURNCMD gives the chosen item's id) and for window properties (SetProp, GetProp, RemoveProp)
// over an in-memory table of window handles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace StandIns
{
    public static class User32PopupMenus
    {
        /// <summary>The person shown a popup menu: gives the id of the item chosen, 0 for none.</summary>
        public static Func<IntPtr, int> Person { get; set; }

        /// <summary>The id of the first item (submenus included) whose text, without its mnemonic, is <paramref name="text"/>; 0 if none.</summary>
        public static int ChooseByText(IntPtr menu, string text)
        {
            foreach (var entry in User32Menus.Items(menu) ?? Enumerable.Empty<User32Menus.Entry>())
            {
                if (entry.SubMenu != IntPtr.Zero)
                {
                    var id = ChooseByText(entry.SubMenu, text);
                    if (id != 0)
                        return id;
                }
                else if (entry.Type == User32Menus.MFT_STRING && entry.Text?.Replace("&", "") == text)
                    return entry.Id;
            }
            return 0;
        }

        [StandInFor("user32")]
        private static class Exports
        {
            private const int TPM_RETURNCMD = 0x100;
            private const int ERROR_INVALID_WINDOW_HANDLE = 1400;
            private const int ERROR_INVALID_MENU_HANDLE = 1401;

            private static readonly Dictionary<Tuple<IntPtr, string>, IntPtr> _properties = new Dictionary<Tuple<IntPtr, string>, IntPtr>();

            [UnmanagedFunctionPointer(CallingConvention.Winapi)]
            private delegate int TrackPopupMenuFn(IntPtr hMenu, int uFlags, int x, int y, int nReserved, IntPtr hWnd, IntPtr prcRect);

            [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
            private delegate bool SetPropFn(IntPtr hWnd, string name, IntPtr data);

            [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
            private delegate IntPtr GetPropFn(IntPtr hWnd, string name);

            private static readonly TrackPopupMenuFn TrackPopupMenu = (hMenu, uFlags, x, y, nReserved, hWnd, prcRect) =>
            {
                if (User32Menus.Items(hMenu) == null)
                {
                    StandIn.SetLastError(ERROR_INVALID_MENU_HANDLE);
                    return 0;
                }

                var id = Person?.Invoke(hMenu) ?? 0;
                return (uFlags & TPM_RETURNCMD) != 0 ? id : id != 0 ? 1 : 0;
            };

            private static readonly SetPropFn SetProp = (hWnd, name, data) =>
            {
                if (hWnd == IntPtr.Zero)
                {
                    StandIn.SetLastError(ERROR_INVALID_WINDOW_HANDLE);
                    return false;
                }

                lock (_properties)
                {
                    _properties[Tuple.Create(hWnd, name.ToUpperInvariant())] = data;
                }
                return true;
            };

            private static readonly GetPropFn GetProp = (hWnd, name) =>
            {
                lock (_properties)
                {
                    return _properties.TryGetValue(Tuple.Create(hWnd, name.ToUpperInvariant()), out var data) ? data : IntPtr.Zero;
                }
            };

            private static readonly GetPropFn RemoveProp = (hWnd, name) =>
            {
                lock (_properties)
                {
                    var key = Tuple.Create(hWnd, name.ToUpperInvariant());
                    if (!_properties.TryGetValue(key, out var data))
                        return IntPtr.Zero;
                    _properties.Remove(key);
                    return data;
                }
            };
        }
    }
}
