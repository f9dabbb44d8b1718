// Stands in for user32's GetDesktopWindow, SetParent and SetWindowPos over Mono's WinForms windows
// (an HWND here is a WinForms handle): what a handler's window needs to sit in its host's window,
// as a preview handler's does in Explorer's preview pane. The desktop window is a hidden control of
// its own; a window parented to it (or to 0) is a top-level window.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace StandIns
{
    [StandInFor("user32")]
    internal static class User32ChildWindows
    {
        private const int ERROR_INVALID_WINDOW_HANDLE = 1400;
        private const int SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4;
        private static readonly IntPtr HWND_BOTTOM = (IntPtr)1;
        private static readonly Lazy<Control> _desktop = new Lazy<Control>(() => new Control("Desktop"));

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr GetDesktopWindowFn();

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr SetParentFn(IntPtr handle, IntPtr parentHandle);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool SetWindowPosFn(IntPtr handle, IntPtr insertAfter, int x, int y, int cx, int cy, int flags);

        private static readonly GetDesktopWindowFn GetDesktopWindow = () => _desktop.Value.Handle;

        private static readonly SetParentFn SetParent = (handle, parentHandle) =>
        {
            var window = Control.FromHandle(handle);
            var parent = parentHandle == IntPtr.Zero || parentHandle == GetDesktopWindow() ? null : Control.FromHandle(parentHandle);
            if (window == null || parentHandle != IntPtr.Zero && parent == null && parentHandle != GetDesktopWindow())
            {
                StandIn.SetLastError(ERROR_INVALID_WINDOW_HANDLE);
                return IntPtr.Zero;
            }

            var previous = window.Parent?.Handle ?? GetDesktopWindow();
            if (window is Form form)
            {
                form.TopLevel = parent == null;
            }
            window.Parent = parent;
            return previous;
        };

        private static readonly SetWindowPosFn SetWindowPos = (handle, insertAfter, x, y, cx, cy, flags) =>
        {
            var window = Control.FromHandle(handle);
            if (window == null)
            {
                StandIn.SetLastError(ERROR_INVALID_WINDOW_HANDLE);
                return false;
            }

            if ((flags & SWP_NOMOVE) == 0)
            {
                window.Location = new System.Drawing.Point(x, y);
            }
            if ((flags & SWP_NOSIZE) == 0)
            {
                window.Size = new System.Drawing.Size(cx, cy);
            }
            if ((flags & SWP_NOZORDER) == 0)
            {
                if (insertAfter == HWND_BOTTOM)
                {
                    window.SendToBack();
                }
                else
                {
                    window.BringToFront();
                }
            }
            return true;
        };
    }
}
