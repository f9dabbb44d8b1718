/*
 * Wraps a large set of user32, kernel32, advapi32, secur32, userenv and crypt32 calls behind
 * managed helpers for window handles, registry keys, user and profile names, protected secrets, OS
 * version checks and console streams. Most public methods follow one of two patterns: a single
 * P/Invoke call with the result returned as is, or a two-call "ask for the size, then fill a
 * buffer" sequence with a throwOnError switch. The window helpers feed each other: enumeration
 * callbacks collect handles into local lists, CenterWindow reads styles through GetWindowLong, and
 * the dialog runners centre and foreground a window once it has a handle. ShowModal and
 * ShowModelessAsync run a WPF Window or WinForms Form on a new STA thread, either joining it or
 * completing a task when the window's loop ends. The only shared state is two thread-safe Lazy
 * caches, one for a reflected message decoder and one for the kernel32 file version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using ShellN;

namespace ValviVan.Core.Utilities;

/// <summary>
/// All members are static. Helpers that take `this` act as extension methods on nint handles,
/// RegistryKey, Window, Message, SecureString and byte arrays, so callers may reach them by member
/// syntax.
/// </summary>
public static class WindowsUtilities
{
    #region Delegates

    /// <summary>
    /// Callback shapes passed to the Enum* imports below. Each returns true to keep the enumeration
    /// going; every callback in this class returns true, so each walk runs to the end.
    /// </summary>
    private delegate bool EnumChildProc(nint handle, nint lParam);
    private delegate bool EnumThreadWndProc(nint hwnd, nint lParam);
    private delegate bool EnumWindowsProc(nint handle, nint lParam);
    private delegate bool PropEnumProcEx(nint arg1, nint arg2, nint arg3, nint arg4);

    #endregion
    #region Structs

    /// <summary>
    /// Selects which ancestor GetAncestor returns: the direct parent, the root of the child chain,
    /// or the root of the owner chain.
    /// </summary>
    private enum GA
    {
        GA_PARENT = 1,
        GA_ROOT = 2,
        GA_ROOTOWNER = 3,
    }

    /// <summary>
    /// Mirrors the Win32 GUITHREADINFO layout. The four trailing ints hold the caret rectangle
    /// inline, so the field order must not change. cbSize has to be set before each call.
    /// </summary>
    private struct GUITHREADINFO
    {
        public int cbSize;
        public int flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// Relationship codes for GetWindow. Only GW_OWNER is used here, by GetOwnerWindow,
    /// CenterWindow and the owner walk in ModalWindowUtil.
    /// </summary>
    private enum GW
    {
        GW_HWNDFIRST = 0,
        GW_HWNDLAST = 1,
        GW_HWNDNEXT = 2,
        GW_HWNDPREV = 3,
        GW_OWNER = 4,
        GW_CHILD = 5,
        GW_ENABLEDPOPUP = 6,
    }

    /// <summary>
    /// rcWork is the monitor area minus taskbars and docked bars. CenterWindow clamps against this
    /// rectangle rather than the full monitor rectangle.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public WindowsShell.RECT rcMonitor;
        public WindowsShell.RECT rcWork;
        public int dwFlags;
    }

    /// <summary>
    /// Unicode layout for VerifyVersionInfoW. szCSDVersion is marshalled as a fixed 128-char inline
    /// buffer, which makes Marshal.SizeOf count it in dwOSVersionInfoSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OSVERSIONINFOEXW
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public short wServicePackMajor;
        public short wServicePackMinor;
        public short wSuiteMask;
        public byte wProductType;
        public byte wReserved;
    }

    #endregion
    #region P/Invoke

    [DllImport("user32", EntryPoint = "EnumChildWindows")]
    private static extern bool EnumChildWindows(nint hWndParent, EnumChildProc lpEnumFunc, nint lParam);

    /// <summary>
    /// EnumWindows reuses the EnumChildProc delegate type because the callback signature is the
    /// same.
    /// </summary>
    [DllImport("user32", EntryPoint = "EnumWindows", SetLastError = true)]
    private static extern bool EnumWindows(EnumChildProc lpEnumFunc, nint lParam);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern bool EnumPropsEx(nint handle, PropEnumProcEx lpEnumFunc, nint lParam);

    [DllImport("user32")]
    private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadWndProc lpEnumFunc, nint lParam);

    [DllImport("user32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetProp(nint handle, string name, nint dataHandle);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    public static extern nint GetProp(nint handle, string name);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    public static extern nint RemoveProp(nint handle, string name);

    /// <summary>
    /// Both atom imports return the number of characters copied, or 0 on failure. A failure leaves
    /// the builder empty.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GlobalGetAtomName(ushort nAtom, StringBuilder lpBuffer, int nSize);

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetAtomName(ushort nAtom, StringBuilder lpBuffer, int nSize);

    [DllImport("user32", EntryPoint = "IsWindow")]
    public static extern bool IsWindow(nint handle);

    [DllImport("user32")]
    public static extern nint WindowFromPoint(WindowsShell.POINT point);

    [DllImport("user32")]
    public static extern nint GetWindowDC(nint handle);

    [DllImport("user32")]
    private static extern bool RedrawWindow(nint handle, nint lprcUpdate, nint hrgnUpdate, RDW flags);

    [DllImport("user32")]
    private static extern bool InvalidateRect(nint handle, nint lpRect, bool bErase);

    [DllImport("user32")]
    public static extern bool InvalidateRgn(nint handle, nint regionHandle, bool erase);

    [DllImport("user32")]
    public static extern int ReleaseDC(nint handle, nint hdc);

    [DllImport("user32")]
    public static extern nint WindowFromDC(nint hdc);

    [DllImport("user32")]
    public static extern void SwitchToThisWindow(nint handle, bool useAltCtlTab);

    [DllImport("user32")]
    public static extern nint WindowFromPhysicalPoint(WindowsShell.POINT point);

    [DllImport("user32")]
    public static extern nint GetTopWindow(nint handle);

    [DllImport("user32")]
    public static extern nint GetLastActivePopup(nint handle);

    [DllImport("user32")]
    private static extern nint GetAncestor(nint handle, GA gaFlags);

    [DllImport("user32")]
    private static extern nint GetWindow(nint handle, GW uCmd);

    [DllImport("user32")]
    public static extern nint GetDesktopWindow();

    [DllImport("user32")]
    public static extern nint GetShellWindow();

    [DllImport("user32", EntryPoint = "GetForegroundWindow")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32", EntryPoint = "GetActiveWindow")]
    public static extern nint GetActiveWindow();

    [DllImport("user32", EntryPoint = "SetForegroundWindow")]
    public static extern bool SetForegroundWindow(nint handle);

    [DllImport("user32")]
    public static extern bool UpdateWindow(nint handle);

    [DllImport("user32", EntryPoint = "ChildWindowFromPointEx")]
    private static extern nint ChildWindowFromPointEx(nint handle, WindowsShell.POINT pt, CWP flags);

    [DllImport("user32", SetLastError = true)]
    public static extern bool BringWindowToTop(nint handle);

    [DllImport("user32")]
    public static extern bool ShowWindow(nint handle, WindowsShell.SW commandShow);

    [DllImport("user32")]
    public static extern bool ShowWindowAsync(nint handle, WindowsShell.SW commandShow);

    [DllImport("user32", SetLastError = true)]
    public static extern bool DestroyWindow(nint handle);

    [DllImport("user32", SetLastError = true)]
    public static extern bool CloseWindow(nint handle);

    [DllImport("user32", SetLastError = true)]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32")]
    public static extern nint SetParent(nint handle, nint parentHandle);

    [DllImport("user32")]
    public static extern nint SetFocus(nint handle);

    [DllImport("user32")]
    public static extern nint GetFocus();

    [DllImport("kernel32")]
    public static extern int GetCurrentThreadId();

    [DllImport("user32")]
    private static extern int GetGUIThreadInfo(int threadId, ref GUITHREADINFO info);

    [DllImport("user32")]
    private static extern int GetWindowThreadProcessId(nint handle, out int processId);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint handle, StringBuilder lpString, int nMaxCount);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int GetWindowModuleFileName(nint handle, StringBuilder pszFileName, int cchFileNameMax);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint handle, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern int RealGetWindowClass(nint hwnd, StringBuilder ptszClassName, int cchClassNameMax);

    [DllImport("user32", SetLastError = true)]
    private static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);

    [DllImport("user32")]
    private static extern int GetWindowTextLength(nint handle);

    [DllImport("user32", SetLastError = true)]
    public static extern bool PostMessage(nint handle, int msg, nint wParam, nint lParam);

    [DllImport("user32")]
    public static extern nint SendMessage(nint handle, int msg, nint wParam, nint lParam);

    [DllImport("user32", SetLastError = true)]
    public static extern bool GetWindowDisplayAffinity(nint handle, out WDA affinity);

    [DllImport("user32", SetLastError = true)]
    public static extern bool SetWindowDisplayAffinity(nint handle, WDA affinity);

    [DllImport("kernel32")]
    public static extern nint GetConsoleWindow();

    public const int ApplicationIcon = 32512;

    [DllImport("user32", SetLastError = true)]
    private static extern nint LoadIcon(nint hInstance, int resourceId);

    [DllImport("user32")]
    public static extern bool IsWindowVisible(nint handle);

    [DllImport("user32")]
    public static extern bool IsWindowUnicode(nint handle);

    [DllImport("user32")]
    public static extern bool IsZoomed(nint handle);

    [DllImport("user32")]
    public static extern bool IsIconic(nint handle);

    [DllImport("user32")]
    public static extern bool IsHungAppWindow(nint handle);

    [DllImport("user32")]
    public static extern nint SetActiveWindow(nint handle);

    [DllImport("user32")]
    public static extern bool IsWindowEnabled(nint handle);

    [DllImport("user32")]
    public static extern bool EnableWindow(nint handle, bool enable);

    [DllImport("user32")]
    private static extern nint GetParent(nint hWnd);

    /// <summary>
    /// The W/A and 32/64-bit variants are chosen at run time by the public GetWindowLong and
    /// SetWindowLong wrappers, based on IntPtr.Size and IsWindowUnicode.
    /// </summary>
    [DllImport("user32")]
    private static extern int GetWindowLongW(nint hWnd, WL nIndex);

    [DllImport("user32")]
    private static extern int GetWindowLongA(nint hWnd, WL nIndex);

    [DllImport("user32")]
    private static extern nint GetWindowLongPtrW(nint hWnd, WL nIndex);

    [DllImport("user32")]
    private static extern nint GetWindowLongPtrA(nint hWnd, WL nIndex);

    [DllImport("user32", SetLastError = true)]
    private static extern int SetWindowLongW(nint hWnd, WL nIndexn, int dwNewLong);

    [DllImport("user32", SetLastError = true)]
    private static extern int SetWindowLongA(nint hWnd, WL nIndex, int dwNewLong);

    [DllImport("user32", SetLastError = true)]
    private static extern nint SetWindowLongPtrW(nint hWnd, WL nIndex, nint dwNewLong);

    [DllImport("user32", SetLastError = true)]
    private static extern nint SetWindowLongPtrA(nint hWnd, WL nIndex, nint dwNewLong);

    [DllImport("user32")]
    private static extern bool LogicalToPhysicalPoint(nint handle, ref WindowsShell.POINT lpPoint);

    [DllImport("user32")]
    private static extern bool PhysicalToLogicalPoint(nint handle, ref WindowsShell.POINT lpPoint);

    [DllImport("user32", SetLastError = true)]
    private static extern bool GetWindowRect(nint handle, ref WindowsShell.RECT rect);

    [DllImport("user32")]
    private static extern bool GetMonitorInfo(nint hmonitor, ref MONITORINFO info);

    [DllImport("user32", SetLastError = true)]
    public static extern bool SetWindowPos(nint handle, nint hWndInsertAfter, int x, int y, int cx, int cy, SWP flags);

    [DllImport("user32", SetLastError = true)]
    public static extern bool MoveWindow(nint handle, int x, int y, int width, int height, bool repaint);

    [DllImport("user32")]
    private static extern nint MonitorFromWindow(nint handle, int flags);

    [DllImport("user32")]
    internal static extern bool ScreenToClient(nint hwnd, ref WindowsShell.POINT pt);

    [DllImport("user32")]
    internal static extern bool ClientToScreen(nint hwnd, ref WindowsShell.POINT pt);

    [DllImport("user32", SetLastError = true)]
    private static extern bool GetClientRect(nint handle, ref WindowsShell.RECT rect);

    /// <summary>
    /// The RECT overload passes a rectangle as two consecutive POINTs, so callers pass cPoints = 2
    /// and both corners are mapped in place.
    /// </summary>
    [DllImport("user32")]
    private static extern int MapWindowPoints(nint hWndFrom, nint hWndTo, ref WindowsShell.RECT rect, int cPoints);

    [DllImport("user32")]
    internal static extern int MapWindowPoints(nint hWndFrom, nint hWndTo,
        [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] WindowsShell.POINT[] lpPoints, int cPoints);


    /// <summary>
    /// Special handle values for SetParent, SetWindowPos and PostMessage: zero for the desktop, -3
    /// for a message-only parent, and 0xffff for broadcasting to top-level windows.
    /// </summary>
    public static readonly nint HWND_DESKTOP = IntPtr.Zero;
    public static readonly nint HWND_MESSAGE = new IntPtr(-3);
    public static readonly nint HWND_BROADCAST = new IntPtr(0xffff);

    #endregion
    #region User

    /// <summary>
    /// MonitorFromWindow fallbacks for a window that lies on no monitor: the primary monitor (1) or
    /// the nearest monitor (2).
    /// </summary>
    private const int MONITOR_DEFAULTTOPRIMARY = 1;
    private const int MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("secur32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserNameEx(NameFormat NameFormat, StringBuilder lpNameBuffer, ref int nSize);

    [DllImport("userenv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetProfilesDirectory(StringBuilder lpProfileDir, ref int lpcchSize);

    [DllImport("userenv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserProfileDirectory(nint hToken, StringBuilder lpProfileDir, ref int lpcchSize);

    /// <summary>
    /// Both crypt32 calls allocate pDataOut.pbData themselves. The callers copy the output, zero
    /// it, and release it with Marshal.FreeHGlobal.
    /// </summary>
    [DllImport("crypt32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
        nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, string szDataDescr,
        nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32")]
    private static extern void RtlZeroMemory(nint address, nint length);

    /// <summary>
    /// UI_FORBIDDEN is always passed so no prompt can appear. LOCAL_MACHINE is added only for
    /// DataProtectionScope.LocalMachine.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [DllImport("kernel32")]
    private static extern int CompareStringOrdinal(nint lpString1, int cchCount1, nint lpString2, int cchCount2, bool bIgnoreCase);

    [DllImport("kernel32")]
    private static extern int CompareStringOrdinal(nint lpString1, int cchCount1, [MarshalAs(UnmanagedType.LPWStr)] string lpString2, int cchCount2, bool bIgnoreCase);

    /// <summary>
    /// CompareStringOrdinal returns 1, 2 or 3 for less, equal or greater, and 0 on failure. Only 2
    /// counts as a match, so a failed compare reads as "not equal".
    /// </summary>
    private const int CSTR_EQUAL = 2;

    [DllImport("kernel32")]
    private static extern ulong VerSetConditionMask(ulong ConditionMask, uint TypeMask, byte Condition);

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern bool VerifyVersionInfoW(ref OSVERSIONINFOEXW lpVersionInformation, uint dwTypeMask, ulong dwlConditionMask);

    /// <summary>
    /// The VER_* values are passed to VerSetConditionMask and VerifyVersionInfoW. The three type
    /// bits (2, 1, 32) are also OR-ed into the dwTypeMask there.
    /// </summary>
    private const int VER_GREATER_EQUAL = 3;
    private const int VER_MINORVERSION = 1;
    private const int VER_MAJORVERSION = 2;
    private const int VER_SERVICEPACKMAJOR = 32;

    /// <summary>
    /// Each value packs the major version in the high byte and the minor in the low byte; HIBYTE
    /// and LOBYTE split them apart.
    /// </summary>
    private const ushort _WIN32_WINNT_VISTA = 0x0600;
    private const ushort _WIN32_WINNT_WIN7 = 0x0601;
    private const ushort _WIN32_WINNT_WIN8 = 0x0602;
    private const ushort _WIN32_WINNT_WINBLUE = 0x0603;
    private const ushort _WIN32_WINNT_WIN10 = 0x0A00;

    /// <summary>
    /// Returns a Win32 error code directly (0 on success) rather than setting the last error.
    /// </summary>
    [DllImport("advapi32", CharSet = CharSet.Unicode)]
    private static extern int RegRenameKey(nint key, [MarshalAs(UnmanagedType.LPWStr)] string oldName, [MarshalAs(UnmanagedType.LPWStr)] string newName);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool AllocConsole();

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool FreeConsole();

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool AttachConsole(int processId);

    /// <summary>
    /// Returns the raw handle, which is -1 on failure. CreateStream wraps it in a SafeFileHandle
    /// and checks IsInvalid.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern nint CreateFile(string lpFileName, int dwDesiredAccess, FileShare dwShareMode,
        nint lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, nint hTemplateFile);

    private const int GENERIC_WRITE = 0x40000000;
    /// <summary>
    /// 0x80000000 is above int.MaxValue, so unchecked reinterprets the bit pattern as a negative
    /// int that carries the same bits to CreateFile.
    /// </summary>
    private const int GENERIC_READ = unchecked((int)0x80000000);
    private const int OPEN_EXISTING = 3;
    private const int FILE_ATTRIBUTE_NORMAL = 0x80;

    #endregion
    #region File

    /// <summary>
    /// Renames a registry key.
    /// </summary>
    public static int Rename(this RegistryKey key, string oldName, string newName, bool throwOnError = true)
    {
        // The key is validated twice: null throws ArgumentNullException, and a key whose handle is
        // zero throws ArgumentException before any native call.
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        // The raw handle is passed straight to RegRenameKey; `key` must stay undisposed until the
        // call returns.
        var keyHandle = key.Handle.DangerousGetHandle();
        if (keyHandle == IntPtr.Zero)
        {
            throw new ArgumentException(null, nameof(key));
        }

        // oldName is a subkey of `key` and newName its new leaf name; both null checks happen
        // inside RenameRegistryKey.
        return RenameRegistryKey(keyHandle, oldName, newName, throwOnError);
    }

    /// <summary>
    /// Renames a registry subkey of the specified key.
    /// </summary>
    public static int RenameRegistryKey(this nint keyHandle, string oldName, string newName, bool throwOnError = true)
    {
        if (oldName == null)
        {
            throw new ArgumentNullException(nameof(oldName));
        }
        if (newName == null)
        {
            throw new ArgumentNullException(nameof(newName));
        }

        // err is the Win32 status. With throwOnError it becomes a Win32Exception carrying that
        // code; otherwise the caller gets the code, with 0 meaning success.
        int err = RegRenameKey(keyHandle, oldName, newName);
        if (err != 0 && throwOnError)
        {
            throw new Win32Exception(err);
        }
        else
        {
            return err;
        }
    }

    #endregion
    #region Window

    /// <summary>
    /// Returns the handle of the immediate parent of the specified window.
    /// </summary>
    public static nint GetParentWindow(nint handle)
    {
        // GetAncestor with GA_PARENT follows only the parent chain, not owners. GetOwnerWindow
        // below is the owner-based counterpart.
        return GetAncestor(handle, GA.GA_PARENT);
    }

    /// <summary>
    /// Returns the handle of the root window of the specified window.
    /// The root window is the window at the top of the hierarchy of child windows.
    /// </summary>
    public static nint GetRootWindow(nint handle)
    {
        return GetAncestor(handle, GA.GA_ROOT);
    }

    /// <summary>
    /// Returns the handle of the root owner window of the specified window.
    /// The root owner window is the window at the top of the hierarchy of owner windows.
    /// </summary>
    public static nint GetRootOwnerWindow(nint handle)
    {
        return GetAncestor(handle, GA.GA_ROOTOWNER);
    }

    /// <summary>
    /// Returns the handle of the specified window's owner window.
    /// </summary>
    public static nint GetOwnerWindow(nint handle)
    {
        // Returns zero for an unowned window or a child window.
        return GetWindow(handle, GW.GW_OWNER);
    }

    /// <summary>
    /// Indicates whether the specified window is a direct or indirect parent of another.
    /// </summary>
    public static bool IsParentWindow(nint parent, nint child)
    {
        // Any stops the lazy walk at the first match, so only ancestors up to `parent` are
        // queried. A zero child yields nothing and gives false.
        return EnumerateParentWindows(child).Any(p => p == parent);
    }

    /// <summary>
    /// Enumerates the specified window's parent windows starting from its immediate parent and ending at the top parent.
    /// </summary>
    public static IEnumerable<nint> EnumerateParentWindows(this nint handle)
    {
        // A zero handle yields an empty sequence instead of asking GetAncestor about it.
        if (handle == IntPtr.Zero)
        {
            yield break;
        }

        nint hParent = handle;
        while (true)
        {
            // Runs lazily: each MoveNext makes one GetAncestor call, and the loop ends at the
            // first zero result.
            nint parent = GetParentWindow(hParent);
            if (parent == IntPtr.Zero)
            {
                break;
            }
            yield return parent;
            hParent = parent;
        }
    }

    #endregion
    #region Enumeration

    /// <summary>
    /// Enumerates all the windows created by the process with the specified process ID (do not include windows without owner).
    /// </summary>
    public static IReadOnlyList<nint> EnumerateProcessWindows(int processId)
    {
        // Any failure to open the process, such as an unknown id, yields an empty list instead of
        // an exception.
        try
        {
            return EnumerateProcessWindows(Process.GetProcessById(processId));
        }
        catch
        {
            return Array.Empty<nint>();
        }
    }

    /// <summary>
    /// Enumerates all the windows created by the specified process (do not include windows without owner).
    /// </summary>
    public static IReadOnlyList<nint> EnumerateProcessWindows(Process process)
    {
        if (process == null)
        {
            return Array.Empty<nint>();
        }

        IEnumerable<ProcessThread> threads;
        try
        {
            // Reading Threads can throw when the process has exited or access is denied; both
            // cases return an empty list.
            threads = process.Threads.Cast<ProcessThread>();
        }
        catch
        {
            return Array.Empty<nint>();
        }

        var windows = new List<nint>();
        foreach (var thread in threads)
        {
            // Callbacks run synchronously inside EnumThreadWindows, so `windows` is complete when
            // the loop finishes. The order follows the process's thread order, then Windows' order
            // within each thread.
            EnumThreadWindows(thread.Id, (hwnd, _) => { windows.Add(hwnd); return true; }, IntPtr.Zero);
        }
        return windows.AsReadOnly();
    }

    /// <summary>
    /// Enumerates all the windows created by the thread with the specified ID (do not include windows without owner).
    /// </summary>
    public static IReadOnlyList<nint> EnumerateThreadWindows(int threadId)
    {
        var windows = new List<nint>();
        // A thread with no windows, or an invalid id, leaves the list empty.
        EnumThreadWindows(threadId, (hwnd, _) => { windows.Add(hwnd); return true; }, IntPtr.Zero);
        return windows.AsReadOnly();
    }

    /// <summary>
    /// Enumerates all the child (immediate) windows of the specified window.
    /// </summary>
    public static IReadOnlyList<nint> EnumerateChildWindows(nint handle)
    {
        var windows = new List<nint>();
        // EnumChildWindows also reports descendants of child windows, not just the first level,
        // because the API walks the whole subtree.
        EnumChildWindows(handle, (hwnd, _) => { windows.Add(hwnd); return true; }, IntPtr.Zero);
        return windows.AsReadOnly();
    }

    /// <summary>
    /// Enumerates all the top-level windows.
    /// </summary>
    public static IReadOnlyList<nint> EnumerateTopLevelWindows()
    {
        var windows = new List<nint>();
        // The callback only collects handles; filtering by visibility, class or owner is left to
        // the caller.
        EnumWindows((hwnd, _) => { windows.Add(hwnd); return true; }, IntPtr.Zero);
        return windows.AsReadOnly();
    }

    /// <summary>
    /// Enumerates all the window properties.
    /// </summary>
    public static IReadOnlyList<WindowProperty> EnumerateProperties(nint handle)
    {
        var properties = new List<WindowProperty>();

        // EnumPropsEx passes each property name either as an atom in the low word or as a pointer
        // to a Unicode string.
        EnumPropsEx(handle, (hwnd, name, data, lParam) =>
        {
            string nameText;
            // Values up to 0xFFFF cannot be string pointers, so they are treated as atoms. For
            // example, a name value of 0xC0A1 is looked up in the global atom table, while a full
            // pointer is read as a string.
            if ((long)name <= ushort.MaxValue)
            {
                nameText = GlobalGetAtomName(unchecked((ushort)name));
            }
            else
            {
                nameText = Marshal.PtrToStringUni(name);
            }
            // The atom lookup returns an empty string rather than null when it fails, so such
            // properties are still added with an empty name.
            if (nameText != null)
            {
                properties.Add(new WindowProperty(nameText, data));
            }
            return true;
        }, IntPtr.Zero);

        // Returned as the mutable List, unlike the other enumerators, which wrap their lists with
        // AsReadOnly.
        return properties;
    }

    public static string GlobalGetAtomName(ushort atom)
    {
        // A 256-char buffer caps the returned name; the native return count is ignored and the
        // builder's content is used as is.
        var name = new StringBuilder(256);
        GlobalGetAtomName(atom, name, name.Capacity);
        return name.ToString();
    }

    public static string GetAtomName(ushort atom)
    {
        var name = new StringBuilder(256);
        GetAtomName(atom, name, name.Capacity);
        return name.ToString();
    }

    #endregion
    #region RedrawWindow

    /// <summary>
    /// Zero for both rect and region tells RedrawWindow to act on the whole client area.
    /// </summary>
    public static bool RedrawWindow(nint handle, RDW flags)
    {
        return RedrawWindow(handle, IntPtr.Zero, IntPtr.Zero, flags);
    }

    public static bool RedrawWindow(nint handle, WindowsShell.RECT updateRect, RDW flags)
    {
        // ComMemory puts a copy of the rectangle in unmanaged memory so a pointer can be passed.
        // The using declaration disposes it when the method returns, after the native call.
        using var mem = new ComMemory(updateRect);
        return RedrawWindow(handle, mem.Pointer, IntPtr.Zero, flags);
    }

    public static bool RedrawWindow(nint handle, nint updateRegion, RDW flags)
    {
        return RedrawWindow(handle, IntPtr.Zero, updateRegion, flags);
    }

    public static bool InvalidateRect(nint handle, WindowsShell.RECT rect, bool erase)
    {
        using var mem = new ComMemory(rect);
        return InvalidateRect(handle, mem.Pointer, erase);
    }

    /// <summary>
    /// A null rect pointer invalidates the entire client area; `erase` asks for WM_ERASEBKGND when
    /// the window repaints.
    /// </summary>
    public static bool Invalidate(nint handle, bool erase)
    {
        return InvalidateRect(handle, IntPtr.Zero, erase);
    }

    #endregion
    #region Winows

    public static nint ChildWindowFromPoint(nint handle, WindowsShell.POINT point, CWP flags = CWP.CWP_ALL)
    {
        return ChildWindowFromPointEx(handle, point, flags);
    }

    /// <summary>
    /// Returns the window handle or user data associated with this window.
    /// </summary>
    public static nint GetWindowLong(nint handle, WL index)
    {
        // The A or W variant is chosen to match the window's own character set.
        bool unicode = IsWindowUnicode(handle);

        // On 64-bit the Ptr variants are needed to read pointer-sized values such as GWLP_USERDATA
        // without truncation.
        if (IntPtr.Size == 8)
        {
            if (!unicode)
                return GetWindowLongPtrA(handle, index);

            return GetWindowLongPtrW(handle, index);
        }
        else
        {
            // On 32-bit the int result is widened to nint; unchecked keeps negative values such as
            // style words with the top bit set.
            return unchecked((nint)
                (unicode
                ? GetWindowLongW(handle, index)
                : GetWindowLongA(handle, index)));
        }
    }

    public static nint SetWindowLong(nint handle, WL index, nint newLong)
    {
        bool unicode = IsWindowUnicode(handle);

        if (IntPtr.Size == 8)
        {
            if (!unicode)
            {
                return SetWindowLongPtrA(handle, index, newLong);
            }
            else
            {
                return SetWindowLongPtrW(handle, index, newLong);
            }
        }
        else
        {
            // On 32-bit newLong is narrowed to int before the call, and the previous value comes
            // back widened the same way.
            return unchecked(
                (nint)(unicode
                ? SetWindowLongW(handle, index, (int)newLong)
                : SetWindowLongA(handle, index, (int)newLong)));
        }
    }

    public static WindowsShell.POINT? LogicalToPhysicalPoint(nint handle, WindowsShell.POINT point)
    {
        // The point is passed by value, so only the returned copy is converted. Failure yields
        // null rather than an unconverted point.
        if (!LogicalToPhysicalPoint(handle, ref point))
        {
            return null;
        }
        return point;
    }

    public static WindowsShell.POINT? PhysicalToLogicalPoint(nint handle, WindowsShell.POINT point)
    {
        if (!PhysicalToLogicalPoint(handle, ref point))
        {
            return null;
        }
        return point;
    }

    public static WindowsShell.RECT GetWindowRect(nint handle)
    {
        // The native return value is ignored, so a failed call returns an all-zero rectangle.
        WindowsShell.RECT rect = new();
        GetWindowRect(handle, ref rect);
        return rect;
    }

    public static WindowsShell.RECT GetClientRect(nint handle)
    {
        WindowsShell.RECT rect = new();
        GetClientRect(handle, ref rect);
        return rect;
    }

    public static string GetUserName(NameFormat format, bool throwOnError = true)
    {
        // The first call, with a size of 0, is made only to learn the required length in
        // characters. That length is written back into `size`.
        int size = 0;
        GetUserNameEx(format, new StringBuilder(), ref size);
        // If size is still 0 the probe failed for a reason other than a short buffer, so the last
        // error set by the probe is reported.
        if (size == 0)
        {
            if (throwOnError)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                return null;
            }
        }

        // One extra char covers the terminator. For example, a returned size of 17 gives an
        // 18-char buffer for the second call.
        StringBuilder buffer = new StringBuilder(size + 1);
        if (!GetUserNameEx(format, buffer, ref size))
        {
            if (throwOnError)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                return null;
            }
        }

        return buffer.ToString();
    }

    public static string GetProfilesDirectory(bool throwOnError = true)
    {
        int size = 0;
        // Same two-call pattern as GetUserName: probe for the size, then fill a buffer one char
        // larger.
        GetProfilesDirectory(new StringBuilder(), ref size);
        if (size == 0)
        {
            if (throwOnError)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                return null;
            }
        }

        StringBuilder buffer = new StringBuilder(size + 1);
        if (!GetProfilesDirectory(buffer, ref size))
        {
            if (throwOnError)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                return null;
            }
        }

        return buffer.ToString();
    }

    public static string GetUserProfileDirectory(nint token, bool throwOnError = true)
    {
        // A zero token is rejected up front with ArgumentException, even when throwOnError is
        // false.
        if (token == IntPtr.Zero)
        {
            throw new ArgumentException(null, nameof(token));
        }

        int size = 0;
        GetUserProfileDirectory(token, new System.Text.StringBuilder(), ref size);
        if (size == 0)
        {
            if (throwOnError)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                return null;
            }
        }

        StringBuilder buffer = new StringBuilder(size + 1);
        if (!GetUserProfileDirectory(token, buffer, ref size))
        {
            if (throwOnError)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                return null;
            }
        }

        return buffer.ToString();
    }

    public static string DecodeMessage(nint handle, int msg, nint wParam, nint lParam)
    {
        return Decode(new Message { HWnd = handle, LParam = lParam, WParam = wParam, Msg = msg });
    }

    /// <summary>
    /// Resolved once by reflection from the WinForms assembly that defines Message. The Lazy is
    /// thread-safe, so an exception from GetType (throwOnError = true) is cached and rethrown on
    /// later calls.
    /// </summary>
    private static readonly Lazy<MethodInfo> _decodeMessage = new Lazy<MethodInfo>(() =>
    {
        return typeof(Message).Assembly.GetType("System.Windows.Forms.MessageDecoder", true)?
            .GetMethod("ToString", BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public);
    }, true);

    public static string Decode(this Message message)
    {
        // Invokes the reflected method with the Message as target and no arguments. The result is
        // null when no method was found or it did not return a string.
        return _decodeMessage.Value?.Invoke(message, null) as string;
    }

    public static bool AttachThreadInput(int idAttach, int idAttachTo)
    {
        return AttachThreadInput(idAttach, idAttachTo, true);
    }

    public static bool DetachThreadInput(int idAttach, int idAttachTo)
    {
        return AttachThreadInput(idAttach, idAttachTo, false);
    }

    public static int GetWindowThreadId(nint handle)
    {
        // The return value is the thread id; the process id is discarded.
        return GetWindowThreadProcessId(handle, out _);
    }

    public static int GetWindowProcessId(this nint handle)
    {
        // A zero handle short-circuits to process id 0 without a native call.
        if (handle == IntPtr.Zero)
        {
            return 0;
        }

        _ = GetWindowThreadProcessId(handle, out int processId);
        return processId;
    }

    public static nint GetThreadActiveWindow(int threadId)
    {
        GUITHREADINFO info = new();
        // GetGUIThreadInfo rejects the structure unless cbSize matches, so it is set from the
        // marshalled size before each call.
        info.cbSize = Marshal.SizeOf(info);
        // A thread id of 0 asks about the foreground thread. On failure the result is ignored, so
        // the zeroed structure returns a zero handle; the five methods below follow the same
        // steps.
        GetGUIThreadInfo(threadId, ref info);
        return info.hwndActive;
    }

    public static nint GetThreadCaptureWindow(int threadId)
    {
        GUITHREADINFO info = new();
        info.cbSize = Marshal.SizeOf(info);
        GetGUIThreadInfo(threadId, ref info);
        return info.hwndCapture;
    }

    public static nint GetThreadCaretWindow(int threadId)
    {
        GUITHREADINFO info = new();
        info.cbSize = Marshal.SizeOf(info);
        GetGUIThreadInfo(threadId, ref info);
        return info.hwndCaret;
    }

    public static nint GetThreadFocusWindow(int threadId)
    {
        GUITHREADINFO info = new();
        info.cbSize = Marshal.SizeOf(info);
        GetGUIThreadInfo(threadId, ref info);
        return info.hwndFocus;
    }

    public static nint GetThreadMenuOwnerWindow(int threadId)
    {
        GUITHREADINFO info = new();
        info.cbSize = Marshal.SizeOf(info);
        GetGUIThreadInfo(threadId, ref info);
        return info.hwndMenuOwner;
    }

    public static nint GetThreadMoveSizeWindow(int threadId)
    {
        GUITHREADINFO info = new();
        info.cbSize = Marshal.SizeOf(info);
        GetGUIThreadInfo(threadId, ref info);
        return info.hwndMoveSize;
    }

    public static string GetWindowText(nint handle)
    {
        // Two extra chars leave room for the terminator. For example, a 5-char title gives
        // capacity 7 and nMaxCount 7, and an untitled window gives capacity 2 and an empty string.
        var name = new StringBuilder(GetWindowTextLength(handle) + 2);
        GetWindowText(handle, name, name.Capacity);
        return name.ToString();
    }

    public static string GetWindowClass(this nint handle)
    {
        // A fixed 260-char buffer; longer class names are cut to fit and failures return an empty
        // string.
        var text = new StringBuilder(260);
        GetClassName(handle, text, text.Capacity);
        return text.ToString();
    }

    public static string GetRealWindowClass(nint handle)
    {
        var text = new StringBuilder(260);
        RealGetWindowClass(handle, text, text.Capacity);
        return text.ToString();
    }

    public static string GetWindowModuleFileName(nint handle)
    {
        var text = new StringBuilder(1024);
        // 1024 chars is the ceiling on the returned module path.
        GetWindowModuleFileName(handle, text, text.Capacity);
        return text.ToString();
    }

    #endregion
    #region Dialog helper
    /// <summary>
    /// Insert-after values for SetWindowPos: top (0), bottom (1), topmost (-1) and no-topmost (-2).
    /// </summary>
    public static readonly nint HWND_TOP = IntPtr.Zero;
    public static readonly nint HWND_BOTTOM = new IntPtr(1);
    public static readonly nint HWND_TOPMOST = new IntPtr(-1);
    public static readonly nint HWND_NOTOPMOST = new IntPtr(-2);

    public static bool SetForegroundWindow(this Window window)
    {
        if (window == null)
        {
            return false;
        }

        // WindowInteropHelper.Handle is zero until the WPF window has been sourced, so calling
        // this before SourceInitialized targets no window.
        var helper = new System.Windows.Interop.WindowInteropHelper(window);
        return SetForegroundWindow(helper.Handle);
    }

    public static nint ActivateWindow(this Window window)
    {
        if (window == null)
        {
            return IntPtr.Zero;
        }

        var helper = new System.Windows.Interop.WindowInteropHelper(window);
        return ActivateWindow(helper.Handle);
    }

    public static void Center(this Window window)
    {
        // A zero alternate owner makes CenterWindow choose the parent (child windows) or owner
        // (top-level windows) itself.
        Center(window, IntPtr.Zero);
    }

    public static void Center(this Window window, nint alternateOwner)
    {
        if (window == null)
        {
            return;
        }

        var helper = new System.Windows.Interop.WindowInteropHelper(window);
        CenterWindow(helper.Handle, alternateOwner);
    }

    public static void CenterWindow(nint handle)
    {
        CenterWindow(handle, IntPtr.Zero);
    }

    public static void CenterWindow(nint handle, nint alternateOwner)
    {
        // A zero handle throws here, before any style read or positioning.
        if (handle == IntPtr.Zero)
        {
            throw new ArgumentException(null, nameof(handle));
        }

        // The style word is read through GetWindowLong and cast to WS to test WS_CHILD here and
        // WS_VISIBLE and WS_MINIMIZE on the owner.
        WS style = (WS)(long)GetWindowLong(handle, WL.GWL_STYLE);
        nint owner = alternateOwner;
        // An explicit alternateOwner always wins; otherwise child windows centre on their parent
        // and top-level windows on their owner.
        if (alternateOwner == IntPtr.Zero)
        {
            if (style.HasFlag(WS.WS_CHILD))
            {
                owner = GetParent(handle);
            }
            else
            {
                owner = GetWindow(handle, GW.GW_OWNER);
            }
        }

        // Despite the name, `parent` holds the bounds of the window being centred; its Width and
        // Height drive the position maths below.
        WindowsShell.RECT parent = new();
        GetWindowRect(handle, ref parent);

        WindowsShell.RECT monitor = new();
        WindowsShell.RECT reference = new();
        int x, y;

        if (!style.HasFlag(WS.WS_CHILD))
        {
            // Window is top-level, center it to the owner if any or to the screen monitor
            MONITORINFO mi;

            if (owner != IntPtr.Zero)
            {
                var ownerStyle = (WS)(long)GetWindowLong(owner, WL.GWL_STYLE);
                if (!ownerStyle.HasFlag(WS.WS_VISIBLE) || ownerStyle.HasFlag(WS.WS_MINIMIZE))
                {
                    // The window owner does not satisfy the criteria to be considered
                    // (not visible or minimized), so we center the window to the monitor
                    owner = IntPtr.Zero;
                }
            }

            // cbSize must be set or GetMonitorInfo fails and leaves the rectangles zero.
            mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (owner == IntPtr.Zero)
            {
                // GetActiveWindow is the calling thread's active window; its monitor is used, with
                // the primary monitor as the fallback flag.
                GetMonitorInfo(MonitorFromWindow(GetActiveWindow(), MONITOR_DEFAULTTOPRIMARY), ref mi);
                // Ignore the taskbar (it can be placed on the bottom, top, left or right)
                reference = mi.rcWork;
                monitor = mi.rcWork;
            }
            else
            {
                // For an owned window the reference is the owner's window rectangle in screen
                // coordinates, and the clamp uses the work area of the monitor nearest the owner.
                GetWindowRect(owner, ref reference);
                GetMonitorInfo(MonitorFromWindow(owner, MONITOR_DEFAULTTONEAREST), ref mi);
                monitor = mi.rcWork;
            }
        }
        else
        {
            // Center in the parent's client area
            nint parentOwner = GetParent(handle);
            // For a child window, clamping uses the parent's client rectangle, so the child stays
            // inside the visible client area.
            GetClientRect(parentOwner, ref monitor);
            GetClientRect(owner, ref reference);
            // The owner's client rectangle is mapped into parent coordinates. When the owner is
            // the parent itself, reference and monitor end up as the same rectangle.
            MapWindowPoints(owner, parentOwner, ref reference, 2);
        }

        // Centres the window on the reference rectangle. For example, a reference of left 100,
        // right 900, top 100, bottom 700 and a 400x300 window gives x = 500 - 200 = 300 and y =
        // 400 - 150 = 250.
        x = ((reference.left + reference.right) / 2) - (parent.Width / 2);
        y = ((reference.top + reference.bottom) / 2) - (parent.Height / 2);
        // Clamp the right edge first, then the left. For a window wider than the area, the left
        // clamp runs last and wins: with a right edge of 1920 and width 400, an x of 1700 becomes
        // 1520.
        if (x + parent.Width > monitor.right)
        {
            x = monitor.right - parent.Width;
        }
        if (x < monitor.left)
        {
            x = monitor.left;
        }
        if (y + parent.Height > monitor.bottom)
        {
            y = monitor.bottom - parent.Height;
        }
        if (y < monitor.top)
        {
            y = monitor.top;
        }
        // SWP_NOSIZE makes the -1 sizes ignored, SWP_NOZORDER ignores the zero insert-after
        // handle, and SWP_NOACTIVATE keeps activation where it is.
        SetWindowPos(handle, IntPtr.Zero, x, y, -1, -1, SWP.SWP_NOSIZE | SWP.SWP_NOZORDER | SWP.SWP_NOACTIVATE);
    }

    public static DialogResult RunForm(Form form, bool centerWindow = true)
    {
        return RunForm(form, IntPtr.Zero, centerWindow);
    }

    public static DialogResult RunForm(Form form, nint ownerHandle, bool centerWindow = true)
    {
        if (form == null)
        {
            throw new ArgumentNullException(nameof(form));
        }

        // Shown fires once the form has a handle and is visible, so centring and foregrounding act
        // on a real window. The handler stays attached to the form.
        form.Shown += (_, _) =>
        {
            if (centerWindow)
            {
                CenterWindow(form.Handle, ownerHandle);
            }
            SetForegroundWindow(form.Handle);
        };
        
        // Runs a message loop on the calling thread until the form closes. ShowModal and
        // ShowModelessAsync call this on a new STA thread, and DialogResult is read after the loop
        // ends.
        System.Windows.Forms.Application.Run(form);
        return form.DialogResult;
    }

    public static bool? RunWindow(Window window)
    {
        return RunWindow(window, IntPtr.Zero);
    }

    public static bool? RunWindow(Window window, nint ownerHandle)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        // SourceInitialized is raised after the HWND exists but before the window is shown, so
        // Center and SetForegroundWindow have a valid handle and the window appears already in
        // place.
        window.SourceInitialized += (_, _) =>
        {
            Center(window, ownerHandle);
            SetForegroundWindow(window);
        };

        var interop = new System.Windows.Interop.WindowInteropHelper(window);
        // Setting the native owner through WindowInteropHelper lets a non-WPF window own the
        // dialog. Zero means no owner.
        interop.Owner = ownerHandle;
        return window.ShowDialog();
    }

    public static Task<bool?> ShowModelessAsync(Window window)
    {
        return ShowModelessAsync(window, IntPtr.Zero);
    }

    public static Task<bool?> ShowModelessAsync(Window window, nint ownerHandle)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        // The task completes with ShowDialog's result when the window closes, on the dialog's own
        // thread.
        return DoModelessAsync(() => RunWindow(window, ownerHandle));
    }

    public static Task<DialogResult> ShowModelessAsync(Form form, bool centerWindow = true)
    {
        return ShowModelessAsync(form, IntPtr.Zero, centerWindow);
    }

    public static Task<DialogResult> ShowModelessAsync(Form form, nint ownerHandle, bool centerWindow = true)
    {
        if (form == null)
        {
            throw new ArgumentNullException(nameof(form));
        }

        return DoModelessAsync(() => RunForm(form, ownerHandle, centerWindow));
    }

    /// <summary>
    /// Runs func on a new thread and returns at once. The task completes with func's result, or
    /// faults with whatever it throws.
    /// </summary>
    public static Task<T> DoModelessAsync<T>(Func<T> func)
    {
        if (func == null)
        {
            throw new ArgumentNullException(nameof(func));
        }

        var tcs = new TaskCompletionSource<T>();
        // The TaskCompletionSource is the only link back to the caller; the thread object is not
        // kept.
        var thread = new Thread(() =>
        {
            try
            {
                tcs.SetResult(func());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        // STA is set before Start, as it must be; WPF and WinForms UI cannot run on an MTA thread.
        thread.SetApartmentState(ApartmentState.STA);
        // Being a background thread, an open modeless window does not keep the process alive after
        // the foreground threads end.
        thread.IsBackground = true;
        thread.Start();

        return tcs.Task;
    }

    public static Task DoModelessAsync(Action action)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // TaskCompletionSource<int> stands in for a non-generic source, and the 0 result is never
        // read by callers of the returned Task.
        var tcs = new TaskCompletionSource<int>();
        var thread = new Thread(() =>
        {
            try
            {
                action();
                tcs.SetResult(0);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        return tcs.Task;
    }

    public static bool? ShowModal(Window window)
    {
        return ShowModal(window, IntPtr.Zero);
    }

    public static bool? ShowModal(Window window, nint ownerHandle)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        // Blocks the calling thread until the window closes, while the dialog runs its own loop on
        // a separate STA thread.
        return DoModalUI(() => RunWindow(window, ownerHandle));
    }

    public static DialogResult ShowModal(Form form, bool centerWindow = true)
    {
        return ShowModal(form, IntPtr.Zero, centerWindow);
    }

    public static DialogResult ShowModal(Form form, nint ownerHandle, bool centerWindow = true)
    {
        if (form == null)
        {
            throw new ArgumentNullException(nameof(form));
        }

        return DoModalUI(() => RunForm(form, ownerHandle, centerWindow));
    }

    public static T DoModalUI<T>(Func<T> func)
    {
        if (func == null)
        {
            throw new ArgumentNullException(nameof(func));
        }

        T result = default;
        Exception error = null;
        // The thread is joined right away, so the caller blocks until the UI code returns; an
        // exception thrown inside it is rethrown to the caller.
        Thread thread = new Thread((_) =>
        {
            try
            {
                result = func();
            }
            catch (Exception ex)
            {
                error = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        thread.Join();
        if (error != null)
        {
            // ExceptionDispatchInfo rethrows the worker's exception with its original stack trace
            // instead of starting a new one here.
            ExceptionDispatchInfo.Capture(error).Throw();
        }
        return result;
    }

    public static void DoModalUI(Action action)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // Same STA thread-and-join pattern as the generic DoModalUI, without a result.
        Thread thread = new Thread((_) =>
        {
            action();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        thread.Join();
    }

    public static nint ActivateModalWindow(nint hwnd)
    {
        // If no visible owned window is found, GetModalWindow returns zero and ActivateWindow
        // returns zero without activating anything.
        return ActivateWindow(GetModalWindow(hwnd));
    }

    public static nint ActivateWindow(nint hwnd)
    {
        return ModalWindowUtil.ActivateWindow(hwnd);
    }

    public static nint GetModalWindow(nint owner)
    {
        return ModalWindowUtil.GetModalWindow(owner);
    }

    /// <summary>
    /// Holds one search's running best match; GetModalWindow creates a new instance per call, so
    /// searches never share state.
    /// </summary>
    private class ModalWindowUtil
    {
        /// <summary>
        /// The deepest ownership level seen so far, starting at 0 so any owned window (level 1 or
        /// more) qualifies.
        /// </summary>
        int _maxOwnershipLevel;
        nint _maxOwnershipHandle;

        private bool EnumChildren(nint hwnd, nint lParam)
        {
            int level = 1;
            // Keeps the visible window owned most deeply by lParam. Because the test is strict >,
            // the first window found at a given depth keeps its place.
            if (IsWindowVisible(hwnd) && IsOwned(lParam, hwnd, ref level) && level > _maxOwnershipLevel)
            {
                _maxOwnershipHandle = hwnd;
                _maxOwnershipLevel = level;
            }
            return true;
        }

        /// <summary>
        /// Walks up the owner chain from hwnd, adding one to `level` per step, until it meets
        /// `owner` (true) or an unowned window (false). For example, owner O, dialog A owned by O
        /// and B owned by A give level 1 for A and 2 for B, so B wins.
        /// </summary>
        private static bool IsOwned(nint owner, nint hwnd, ref int level)
        {
            nint ownerHandle = GetWindow(hwnd, GW.GW_OWNER);
            if (ownerHandle == IntPtr.Zero)
            {
                return false;
            }

            if (ownerHandle == owner)
            {
                return true;
            }

            ++level;
            return IsOwned(owner, ownerHandle, ref level);
        }

        public static nint ActivateWindow(nint hwnd)
        {
            // SetActiveWindow returns the previously active window, which is what callers receive.
            return hwnd == IntPtr.Zero ? IntPtr.Zero : SetActiveWindow(hwnd);
        }

        public static nint GetModalWindow(nint owner)
        {
            var activator = new ModalWindowUtil();
            // Only windows of the calling thread are scanned, so the owner and its dialogs must
            // belong to that thread to be found.
            EnumThreadWindows(GetCurrentThreadId(), activator.EnumChildren, owner);
            return activator._maxOwnershipHandle;
        }
    }

    #endregion
    #region Misc

    public static bool SetConsoleIcon(int resourceId)
    {
        try
        {
            nint console = GetConsoleWindow();
            // Resource ids outside 1..65535 give a zero icon, so both icon slots are cleared. The
            // process's base address serves as the module handle for LoadIcon.
            nint hIcon = resourceId <= 0 || resourceId > ushort.MaxValue
                ? IntPtr.Zero
                : LoadIcon(Process.GetCurrentProcess().MainModule.BaseAddress, resourceId);

            // WM_SETICON with ICON_SMALL, then ICON_BIG
            SendMessage(console, 0x0080, new IntPtr(0), hIcon);
            SendMessage(console, 0x0080, new IntPtr(1), hIcon);
            // True means no exception was thrown, for example when reading MainModule; a failed
            // LoadIcon or a missing console still returns true.
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool? IsWindowsExplorer(int processId)
    {
        Process process;
        try
        {
            // Returns null when the process cannot be opened, so callers can tell "unknown" apart
            // from "not Explorer".
            process = Process.GetProcessById(processId);
        }
        catch
        {
            return null;
        }
        return IsWindowsExplorer(process);
    }

    public static bool? IsWindowsExplorer(Process process)
    {
        if (process == null)
        {
            return null;
        }

        // The null-conditional gives null when ProcessName is null, and `== true` then skips the
        // early false. Only a name that is known and different returns false here.
        if (!process.ProcessName?.EqualsIgnoreCase("explorer") == true)
        {
            return false;
        }

        string path;
        try
        {
            // MainModule can throw for processes of another bitness or higher privilege, which
            // yields null ("cannot tell").
            path = process.MainModule.FileName;
        }
        catch
        {
            return null;
        }

        // A process named explorer counts only if its image path equals Explorer.EXE in the
        // Windows folder.
        return path.EqualsIgnoreCase(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Explorer.EXE"));
    }

    public static bool? IsPickerHost(int processId)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch
        {
            return null;
        }
        return IsPickerHost(process);
    }

    public static bool? IsPickerHost(Process process)
    {
        if (process == null)
        {
            return null;
        }

        if (!process.ProcessName?.EqualsIgnoreCase("PickerHost") == true)
        {
            return false;
        }

        string path;
        try
        {
            path = process.MainModule.FileName;
        }
        catch
        {
            return null;
        }

        // The same three-way result as IsWindowsExplorer, checked against PickerHost.exe in the
        // system directory.
        return path.EqualsIgnoreCase(Path.Combine(Environment.SystemDirectory, "PickerHost.exe"));
    }

    public static bool? IsOutlook(Process process)
    {
        if (process == null)
        {
            return null;
        }

        if (!process.ProcessName?.EqualsIgnoreCase("Outlook") == true)
        {
            return false;
        }

        string path;
        try
        {
            path = process.MainModule.FileName;
        }
        catch
        {
            return null;
        }

        // The same name-then-path test as the other process checks, against the path built here.
        return path.EqualsIgnoreCase(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "outlook.exe"));
    }

    public static void OpenExplorer(string directoryPath)
    {
        if (directoryPath == null)
        {
            throw new ArgumentNullException(nameof(directoryPath));
        }

        // The switches and the path are sent to explorer.exe as one argument string.
        Process.Start("explorer.exe", "/e,/root,/select," + directoryPath);
    }

    #endregion
    #region Security

    /// <summary>
    /// Native DATA_BLOB: a byte count plus a pointer to the bytes.
    /// </summary>
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    public static byte[] EncryptSecureString(this SecureString text, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        if (text == null)
        {
            return null;
        }

        DATA_BLOB blob = new DATA_BLOB();
        // The SecureString is copied to an unmanaged BSTR so crypt32 can read its UTF-16 chars.
        nint pText = Marshal.SecureStringToBSTR(text);
        bool result = false;
        try
        {
            // The size is in bytes, two per UTF-16 char; for example "abc" gives cbData 6. The
            // BSTR terminator is not included.
            DATA_BLOB input = new DATA_BLOB { cbData = text.Length * 2, pbData = pText };
            result = CryptProtectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, scope == DataProtectionScope.LocalMachine ? CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN : CRYPTPROTECT_UI_FORBIDDEN, ref blob);
        }
        finally
        {
            // The plaintext copy is zeroed and freed even if CryptProtectData throws or fails.
            Marshal.ZeroFreeBSTR(pText);
        }

        // A failed protect returns null rather than throwing, and no output buffer is freed
        // because none was set.
        if (!result)
        {
            return null;
        }

        try
        {
            var buffer = new byte[blob.cbData];
            Marshal.Copy(blob.pbData, buffer, 0, blob.cbData);
            return buffer;
        }
        finally
        {
            // The encrypted output is wiped and released whether or not the copy succeeds;
            // FreeHGlobal releases it with LocalFree.
            RtlZeroMemory(blob.pbData, new IntPtr(blob.cbData));
            Marshal.FreeHGlobal(blob.pbData);
        }
    }

    public static SecureString DecryptSecureString(this byte[] data, DataProtectionScope scope = DataProtectionScope.CurrentUser)
    {
        if (data == null)
        {
            return null;
        }

        DATA_BLOB output = new DATA_BLOB();
        DATA_BLOB input = new DATA_BLOB();
        input.cbData = data.Length;
        // The managed array is copied to unmanaged memory for the input blob, and that memory is
        // freed in the finally below.
        input.pbData = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, input.pbData, input.cbData);
            // A failure, such as data protected for another user or scope, returns null instead of
            // throwing.
            if (!CryptUnprotectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, scope == DataProtectionScope.LocalMachine ? CRYPTPROTECT_LOCAL_MACHINE | CRYPTPROTECT_UI_FORBIDDEN : CRYPTPROTECT_UI_FORBIDDEN, ref output))
            {
                return null;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input.pbData);
        }

        var result = new SecureString();
        try
        {
            nint pch = output.pbData;
            // Reads the plaintext two bytes per char; for example, an output of 6 bytes rebuilds 3
            // chars. An odd last byte is dropped by the integer division.
            for (int i = 0; i < output.cbData / 2; ++i)
            {
                result.AppendChar((char)Marshal.ReadInt16(pch));
                pch += 2;
            }
            return result;
        }
        finally
        {
            // The plaintext buffer is zeroed and freed even if AppendChar throws.
            RtlZeroMemory(output.pbData, new IntPtr(output.cbData));
            Marshal.FreeHGlobal(output.pbData);
        }
    }

    public static bool EqualsOrdinal(this SecureString text1, SecureString text2, bool ignoreCase = false)
    {
        // Reference equality settles the same-instance case, including both null, without
        // marshalling anything.
        if (object.ReferenceEquals(text1, text2))
        {
            return true;
        }

        if (text1 == null)
        {
            return text2 == null;
        }

        if (text2 == null)
        {
            return false;
        }

        // Strings of different lengths cannot be equal, even ignoring case under ordinal rules, so
        // the compare is skipped.
        if (text1.Length != text2.Length)
        {
            return false;
        }

        nint p1 = IntPtr.Zero;
        nint p2 = IntPtr.Zero;

        try
        {
            p1 = Marshal.SecureStringToBSTR(text1);
            p2 = Marshal.SecureStringToBSTR(text2);
            // The counts are in chars and match the BSTR contents. The result is 2 only for an
            // exact (or case-folded) ordinal match.
            int result = CompareStringOrdinal(p1, text1.Length, p2, text2.Length, ignoreCase);
            return result == CSTR_EQUAL;
        }
        finally
        {
            if (p1 != IntPtr.Zero)
            {
                Marshal.ZeroFreeBSTR(p1);
            }

            if (p2 != IntPtr.Zero)
            {
                Marshal.ZeroFreeBSTR(p2);
            }
        }
    }

    public static bool EqualsOrdinal(this SecureString text1, string text2, bool ignoreCase = false)
    {
        if (text1 == null)
        {
            return text2 == null;
        }

        if (text2 == null)
        {
            return false;
        }

        if (text1.Length != text2.Length)
        {
            return false;
        }

        nint p1 = IntPtr.Zero;

        try
        {
            p1 = Marshal.SecureStringToBSTR(text1);
            // The managed string is marshalled as a wide string just for this call; only the
            // SecureString side needs explicit zeroing.
            int result = CompareStringOrdinal(p1, text1.Length, text2, text2.Length, ignoreCase);
            return result == CSTR_EQUAL;
        }
        finally
        {
            if (p1 != IntPtr.Zero)
            {
                Marshal.ZeroFreeBSTR(p1);
            }
        }
    }

    public static string ToInsecureString(this SecureString text)
    {
        if (text == null)
        {
            return null;
        }

        nint pText = Marshal.SecureStringToBSTR(text);
        try
        {
            // This returns an ordinary managed string, which cannot be wiped later; only the BSTR
            // copy is zeroed.
            return Marshal.PtrToStringBSTR(pText);
        }
        finally
        {
            Marshal.ZeroFreeBSTR(pText);
        }
    }

    public static SecureString ToSecureString(string text)
    {
        if (text == null)
        {
            return null;
        }

        // The chars are copied one by one; the returned SecureString stays writable (it is not
        // made read-only).
        var result = new SecureString();
        foreach (char c in text)
        {
            result.AppendChar(c);
        }
        return result;
    }

    #endregion
    #region Configuration

    public static RegistryKey EnsureSubKey(this RegistryKey root, string name)
    {
        if (root == null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        if (name == null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        // Opened writable, so an existing key can be modified. The returned key is owned by the
        // caller, who must dispose it.
        RegistryKey key = root.OpenSubKey(name, true);
        if (key != null)
        {
            return key;
        }

        // Path.GetDirectoryName splits off the last segment. For example, "A\B\C" gives parent
        // "A\B" and leaf "C", and a single segment gives an empty parent.
        string parent = Path.GetDirectoryName(name);
        if (string.IsNullOrEmpty(parent))
        {
            return root.CreateSubKey(name);
        }

        // Recursion ensures every missing ancestor first; the intermediate key is disposed once
        // the leaf has been created beneath it.
        using (RegistryKey ancestor = EnsureSubKey(root, parent))
        {
            return ancestor.CreateSubKey(Path.GetFileName(name));
        }
    }

    /// <summary>
    /// Returns the kernel module version
    /// </summary>
    public static Version KernelVersion => _kernelVersion.Value;
    /// <summary>
    /// Reads the file version of kernel32.dll once, on first access, from the system directory; the
    /// Lazy is thread-safe.
    /// </summary>
    private static readonly Lazy<Version> _kernelVersion = new Lazy<Version>(() =>
    {
        var fileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "kernel32.dll"));
        return new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
    }, true);

    /// <summary>
    /// Windows Vista or Greater
    /// </summary>
    public static bool IsWindowsVistaOrGreater()
    {
        // HIBYTE and LOBYTE split the packed constant, so 0x0600 gives major 6 and minor 0. The
        // last argument is the minimum service pack, as in the SP1 and SP2 variants below.
        return IsWindowsVersionOrGreater((short)HIBYTE(_WIN32_WINNT_VISTA), (short)LOBYTE(_WIN32_WINNT_VISTA), 0);
    }

    /// <summary>
    /// Windows Vista Service Pack 1 or Greater
    /// </summary>
    public static bool IsWindowsVistaSP1OrGreater()
    {
        return IsWindowsVersionOrGreater((short)HIBYTE(_WIN32_WINNT_VISTA), (short)LOBYTE(_WIN32_WINNT_VISTA), 1);
    }

    /// <summary>
    /// Windows Vista Service Pack 2 or Greater
    /// </summary>
    public static bool IsWindowsVistaSP2OrGreater()
    {
        return IsWindowsVersionOrGreater((short)HIBYTE(_WIN32_WINNT_VISTA), (short)LOBYTE(_WIN32_WINNT_VISTA), 2);
    }

    /// <summary>
    /// Windows 7 or Greater
    /// </summary>
    public static bool IsWindows7OrGreater()
    {
        return IsWindowsVersionOrGreater((short)HIBYTE(_WIN32_WINNT_WIN7), (short)LOBYTE(_WIN32_WINNT_WIN7), 0);
    }

    /// <summary>
    /// Windows 7 Service Pack 1 or Greater
    /// </summary>
    public static bool IsWindows7SP1OrGreater()
    {
        return IsWindowsVersionOrGreater((short)HIBYTE(_WIN32_WINNT_WIN7), (short)LOBYTE(_WIN32_WINNT_WIN7), 1);
    }

    /// <summary>
    /// Windows 8 or Greater
    /// </summary>
    public static bool IsWindows8OrGreater()
    {
        return IsWindowsVersionOrGreater((short)HIBYTE(_WIN32_WINNT_WIN8), (short)LOBYTE(_WIN32_WINNT_WIN8), 0);
    }

    /// <summary>
    /// Windows 8.1 or Greater
    /// </summary>
    public static bool IsWindows8Point1OrGreater()
    {
        return IsWindowsVersionOrGreater((short)HIBYTE(_WIN32_WINNT_WINBLUE), (short)LOBYTE(_WIN32_WINNT_WINBLUE), 0);
    }

    /// <summary>
    /// Windows 10 or Greater
    /// </summary>
    public static bool IsWindows10OrGreater()
    {
        return IsWindowsVersionOrGreater((short)HIBYTE(_WIN32_WINNT_WIN10), (short)LOBYTE(_WIN32_WINNT_WIN10), 0);
    }

    /// <summary>
    /// Returns true if the Windows version is greater or equal than specified
    /// </summary>
    public static bool IsWindowsVersionOrGreater(int majorVersion, int minorVersion, short servicePackMajor)
    {
        // dwOSVersionInfoSize must match the marshalled struct size or the check fails.
        OSVERSIONINFOEXW osvi = new OSVERSIONINFOEXW { dwOSVersionInfoSize = Marshal.SizeOf<OSVERSIONINFOEXW>() };
        // Applies greater-or-equal to major, minor and service pack, which VerifyVersionInfo
        // compares in that order. For example, a request for 6.1 SP0 passes on 10.0 because the
        // major already exceeds it.
        ulong conditionMask = VerSetConditionMask(
            VerSetConditionMask(VerSetConditionMask(0, VER_MAJORVERSION, VER_GREATER_EQUAL),
            VER_MINORVERSION, VER_GREATER_EQUAL), VER_SERVICEPACKMAJOR, VER_GREATER_EQUAL);
        osvi.dwMajorVersion = majorVersion;
        osvi.dwMinorVersion = minorVersion;
        osvi.wServicePackMajor = servicePackMajor;
        // Only the three fields named in the type mask are compared; build number and product type
        // are not.
        return VerifyVersionInfoW(ref osvi, VER_MAJORVERSION | VER_MINORVERSION | VER_SERVICEPACKMAJOR, conditionMask);
    }

    /// <summary>
    /// For example, 0x0A00 gives LOBYTE 0 and HIBYTE 10.
    /// </summary>
    static byte LOBYTE(ushort w)
    {
        return (byte)(w & 0xff);
    }

    static byte HIBYTE(ushort w)
    {
        return (byte)((w >> 8) & 0xff);
    }

    #endregion
    #region Console

    public static void SetConsoleStandardStreams()
    {
        // CONIN$ and CONOUT$ open the current console directly, so this works after AllocConsole
        // or AttachConsole even when the original standard handles were never set. Without a
        // console both opens fail and Console is left unchanged.
        Stream stream = CreateStream("CONIN$", FileAccess.Read, FileShare.Read);
        if (stream != null)
        {
            Console.InputEncoding = new UTF8Encoding(false);
            Console.SetIn(new StreamReader(stream));
        }

        // CONOUT$ opens the active console screen buffer.
        stream = CreateStream("CONOUT$", FileAccess.Write, FileShare.Write);
        if (stream != null)
        {
            // Standard output and standard error share one auto-flushing writer, so their text
            // reaches the console at once and in call order.
            var writer = new StreamWriter(stream) { AutoFlush = true };
            Console.SetOut(writer);
            Console.SetError(writer);
            Console.OutputEncoding = new UTF8Encoding(false);
        }
    }

    private static FileStream CreateStream(string name, FileAccess access, FileShare share)
    {
        // Any access other than Write is opened for reading; ownsHandle true makes the FileStream
        // close the handle when it is disposed.
        var handle = new SafeFileHandle(CreateFile(name,
            access == FileAccess.Write ? GENERIC_WRITE : GENERIC_READ, share,
            IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero), true);

        // CreateFile reports failure with -1, which SafeFileHandle treats as invalid (as it does
        // 0).
        if (handle == null || handle.IsInvalid)
        {
            return null;
        }

        // The stream's access must match the access requested from CreateFile, otherwise
        // FileStream rejects the handle.
        return new FileStream(handle, access);
    }

    #endregion
}
