/*
 * Carries one request for folder view settings. The constructor fixes the request kind, folder and
 * window handle, and fills every settable output with a "not set" value. HasChanged then reports
 * whether a handler replaced any of those values. HResult starts at S_OK.
 */
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;
using System;
using System.ComponentModel;
using HR = ShellN.HRESULT;

namespace ValviVan.Core
{
    public sealed class GetFolderSettingsEventArgs : EventArgs
    {
        internal GetFolderSettingsEventArgs(
            GetFolderSettingsEventType type,
            ShellFolder folder,
            IntPtr hwnd)
        {
            this.Type = type;
            this.Folder = folder;
            // FVM_AUTO, -1, FWF_NONE (the default of Flags), a null EmptyText and a null
            // GroupByKey are the values HasChanged treats as unset, so a handler that sets a value
            // back to one of them counts as unchanged.
            this.ViewMode = FOLDERVIEWMODE.FVM_AUTO;
            this.GroupSubsetCount = -1;
            this.IconSize = -1;
            this.HResult = HR.S_OK;
            this.Hwnd = hwnd;
        }

        internal Boolean HasChanged
        {
            get
            {
                // GroupByDirection and HResult are not tested here, so a handler that sets only
                // those leaves HasChanged false.
                return this.ViewMode != FOLDERVIEWMODE.FVM_AUTO ||
                    this.IconSize != -1 ||
                    this.Flags != FOLDERFLAGS.FWF_NONE ||
                    this.EmptyText != null ||
                    this.GroupSubsetCount != -1 ||
                    !this.GroupByKey.IsNull;
            }
        }

        public GetFolderSettingsEventType Type { get; }

        public ShellFolder Folder { get; }

        public IntPtr Hwnd { get; }

        public FOLDERVIEWMODE ViewMode { get; set; }

        public Int32 IconSize { get; set; }

        public FOLDERFLAGS Flags { get; set; }

        public String EmptyText { get; set; }

        public Int32 GroupSubsetCount { get; set; }

        public PropertyKey GroupByKey { get; set; }

        public ListSortDirection GroupByDirection { get; set; }

        public Int32 HResult { get; set; }
    }
}
