/*
 * Shows the Windows common open dialog, set up to pick folders, through COM interop and stores the
 * chosen shell item with its parsing path and display name on the instance. Callers set InputPath,
 * ForceFileSystem, Title and the labels, call ShowDialog, then read Result, ResultPath and
 * ResultName. The dialog option flags pass through the virtual SetOptions hook before they reach
 * the dialog. ShowDialog returns true once a folder was obtained and null on cancel or any failed
 * step; it never returns false.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;
using ShellN;
using HRESULTS = ShellN.HRESULT;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// A basic folder picker implementation
    /// </summary>
    public partial class FolderPicker
    {
        /// <summary>
        /// Calls through an IUnknown-based interface are dispatched by slot position, so the
        /// declaration order must follow the native method order. Members never called here still
        /// occupy their slots, and they keep the later methods such as GetResult at the right
        /// place.
        /// </summary>
        [ComImport]
        [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            /// <summary>
            /// PreserveSig on every member hands the HRESULT back as the return value instead of
            /// raising it as an exception, so ShowDialog can tell a cancel apart from other
            /// failures.
            /// </summary>
            [PreserveSig]
            HRESULT Show(IntPtr parent); // IModalWindow

            [PreserveSig]
            HRESULT SetFileTypes(); // not fully defined

            [PreserveSig]
            HRESULT SetFileTypeIndex(int iFileType);

            [PreserveSig]
            HRESULT GetFileTypeIndex(out int piFileType);

            [PreserveSig]
            HRESULT Advise(); // not fully defined

            [PreserveSig]
            HRESULT Unadvise();

            [PreserveSig]
            HRESULT SetOptions(FILEOPENDIALOGOPTIONS fos);

            [PreserveSig]
            HRESULT GetOptions(out FILEOPENDIALOGOPTIONS pfos);

            [PreserveSig]
            HRESULT SetDefaultFolder(IShellItem psi);

            [PreserveSig]
            HRESULT SetFolder(IShellItem psi);

            [PreserveSig]
            HRESULT GetFolder(out IShellItem ppsi);

            [PreserveSig]
            HRESULT GetCurrentSelection(out IShellItem ppsi);

            [PreserveSig]
            HRESULT SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);

            [PreserveSig]
            HRESULT GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);

            [PreserveSig]
            HRESULT SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);

            [PreserveSig]
            HRESULT SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);

            [PreserveSig]
            HRESULT SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

            [PreserveSig]
            HRESULT GetResult(out IShellItem ppsi);

            [PreserveSig]
            HRESULT AddPlace(IShellItem psi, int alignment);

            [PreserveSig]
            HRESULT SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);

            [PreserveSig]
            HRESULT Close(int hr);

            [PreserveSig]
            HRESULT SetClientGuid(); // not fully defined

            [PreserveSig]
            HRESULT ClearClientData();

            [PreserveSig]
            HRESULT SetFilter([MarshalAs(UnmanagedType.IUnknown)] object pFilter);

            [PreserveSig]
            HRESULT GetResults([MarshalAs(UnmanagedType.IUnknown)] out object ppenum);

            [PreserveSig]
            HRESULT GetSelectedItems([MarshalAs(UnmanagedType.IUnknown)] out object ppsai);
        }

        /// <summary>
        /// The picked item <see cref="Item"/>
        /// </summary>
        public virtual Item Result { get; protected set; }

        /// <summary>
        /// The picked item path.
        /// </summary>
        public virtual string ResultPath { get; protected set; }

        /// <summary>
        /// The picked item name.
        /// </summary>
        public virtual string ResultName { get; protected set; }

        /// <summary>
        /// A path used to select initial directory.
        /// </summary>
        public virtual string InputPath { get; set; }

        /// <summary>
        /// If <c>true</c>, only file system paths are returned,
        /// if <c>false</c> any location in the Shell may be returned.
        /// </summary>
        public virtual bool ForceFileSystem { get; set; }

        /// <summary>
        /// The title of the dialog.
        /// </summary>
        public virtual string Title { get; set; }

        /// <summary>
        /// The label of the dialog OK button.
        /// </summary>
        public virtual string OkButtonLabel { get; set; }

        /// <summary>
        /// The label beside the file name text box.
        /// </summary>
        public virtual string FileNameLabel { get; set; }

        /// <summary>
        /// Receives the flags as an int with FOS_PICKFOLDERS already set and returns the adjusted
        /// value. For example, with ForceFileSystem true the result carries both FOS_PICKFOLDERS
        /// and FOS_FORCEFILESYSTEM. An override should OR its own bits onto the input rather than
        /// replace it, or the dialog stops picking folders.
        /// </summary>
        protected virtual int SetOptions(int options)
        {
            if (ForceFileSystem)
            {
                options |= (int)FILEOPENDIALOGOPTIONS.FOS_FORCEFILESYSTEM;
            }
            return options;
        }

        /// <summary>
        /// A wrapper around <see cref="FolderPicker.ShowDialog(IntPtr, bool)"/>
        /// </summary>
        public bool? ShowDialog(bool throwOnError = false)
        {
            // Passing IntPtr.Zero lets the main overload choose an owner window by itself.
            return ShowDialog(IntPtr.Zero, throwOnError);
        }

        /// <summary>
        /// The main dialog method.
        /// </summary>
        /// <param name="owner"><see cref="IntPtr"/> to the owner window.</param>
        public virtual bool? ShowDialog(IntPtr owner, bool throwOnError = false)
        {
            // Casting the created object to the interface above makes the runtime query it for
            // that interface.
            var folderBrowser = (IFileOpenDialog)new FileOpenDialog();

            if (!String.IsNullOrEmpty(InputPath))
            {
                // A path that can't be parsed into a shell item ends the call with null before any
                // dialog appears.
                if (ShellN.Extensions.SHCreateItemFromParsingName(InputPath, null, typeof(IShellItem).GUID, out var item).ThrowOnError(throwOnError) != 0)
                {
                    return null;
                }
                // The dialog opens in this folder. The HRESULT of this call is not checked.
                folderBrowser.SetFolder((IShellItem)item);
            }

            var options = FILEOPENDIALOGOPTIONS.FOS_PICKFOLDERS;
            // Cast to int and back because the virtual hook works on plain integers.
            options = (FILEOPENDIALOGOPTIONS)SetOptions((int)options);

            folderBrowser.SetOptions(options);

            // Only null leaves the dialog's default title in place; an empty string is still
            // passed on. The same holds for the two labels below.
            if (Title != null)
            {
                folderBrowser.SetTitle(Title);
            }

            if (OkButtonLabel != null)
            {
                folderBrowser.SetOkButtonLabel(OkButtonLabel);
            }

            if (FileNameLabel != null)
            {
                // FileNameLabel is passed to SetFileNameLabel, so it sets the label beside the
                // name text box.
                folderBrowser.SetFileNameLabel(FileNameLabel);
            }

            // With no owner given, the process's main window is used. MainWindowHandle is zero
            // when the process has no main window, so the desktop window is the last fallback.
            if (owner == IntPtr.Zero)
            {
                owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner == IntPtr.Zero)
                {
                    owner = WindowsUtilities.GetDesktopWindow();
                }
            }

            var res = folderBrowser.Show(owner);
            // A cancel returns null without going through ThrowOnError, so closing the dialog is
            // not treated as an error even when throwOnError is true.
            if (res == (HRESULT)HRESULTS.ERROR_CANCELLED)
            {
                return null;
            }

            if (res.ThrowOnError(throwOnError) != 0)
            {
                return null;
            }

            // The chosen item is read only after Show has succeeded.
            if (folderBrowser.GetResult(out var result).ThrowOnError(throwOnError) != 0)
            {
                return null;
            }

            Result = Item.FromNativeObject(result, false);

            // ResultPath is assigned only when the parsing name is retrieved. Otherwise it keeps
            // any value from an earlier call, because the result properties are never cleared.
            if (result.GetDisplayName(SIGDN.SIGDN_DESKTOPABSOLUTEPARSING, out var path).ThrowOnError(throwOnError) == 0)
            {
                ResultPath = path;
            }

            // This failure bypasses ThrowOnError, so a missing display name neither throws nor
            // changes the return value. ResultName then keeps its previous value.
            if (result.GetDisplayName(SIGDN.SIGDN_DESKTOPABSOLUTEEDITING, out var name).IsSuccess)
            {
                ResultName = name;
            }

            // Reached whenever GetResult succeeded, even if ResultPath or ResultName could not be
            // updated.
            return true;
        }
    }
}
