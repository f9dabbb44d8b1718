using JetBrains.Annotations;
using ShellN;
using ValviVan.Core.CommonItemDialog;
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ValviVan.Core.Utilities
{
    // https://msdn.microsoft.com/en-us/library/aa969398.aspx

    /// <summary>
    /// Exposes methods that copy, move, rename, create, and delete Shell objects.
    /// </summary>
    public sealed partial class FileOperation : FileOperation.IFileOperationProgressSink, IDisposable
    {
        private readonly IFileOperation _fo;
        private readonly int _cookie;

        //============================================================================
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2")]
        private interface IFileOperationProgressSink
        {
            /// <summary>
            /// These methods are declared with PreserveSig and in vtable order. Each returns an
            /// HRESULT to the shell, and reordering them breaks the COM layout.
            /// </summary>
            [PreserveSig] int StartOperations();
            [PreserveSig] int FinishOperations(int hrResult);
            [PreserveSig] int PreRenameItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
            [PreserveSig] int PostRenameItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, int hrRename, ShellUtilities.IShellItem psiNewlyCreated);
            [PreserveSig] int PreMoveItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
            [PreserveSig] int PostMoveItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, int hrMove, ShellUtilities.IShellItem psiNewlyCreated);
            [PreserveSig] int PreCopyItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
            [PreserveSig] int PostCopyItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, int hrCopy, ShellUtilities.IShellItem psiNewlyCreated);
            [PreserveSig] int PreDeleteItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem);
            [PreserveSig] int PostDeleteItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, int hrDelete, ShellUtilities.IShellItem psiNewlyCreated);
            [PreserveSig] int PreNewItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
            [PreserveSig] int PostNewItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, [MarshalAs(UnmanagedType.LPWStr)] string pszTemplateName, FileAttributes dwFileAttributes, int hrNew, ShellUtilities.IShellItem psiNewItem);
            [PreserveSig] int UpdateProgress(int iWorkTotal, int iWorkSoFar);
            [PreserveSig] int ResetTimer(); // Documentation: "(This method is reserved.)"
            [PreserveSig] int PauseTimer(); // Documentation: "(This method is reserved.)"
            [PreserveSig] int ResumeTimer(); // Documentation: "(This method is reserved.)"
        }
        //============================================================================

        //============================================================================
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("fc0ca0a7-c316-4fd2-9031-3e628e6d4f23")]
        private interface IObjectWithPropertyKey
        {
            [PreserveSig] int SetPropertyKey(ref PropertyKey key);
            [PreserveSig] int GetPropertyKey(ref PropertyKey pkey);
        }
        //============================================================================

        //============================================================================
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("0C9FB851-E5C9-43EB-A370-F0677B13874C")]
        private interface IOperationsProgressDialog
        {
            [PreserveSig] int StartProgressDialog(IntPtr hwndOwner, OPPROGDLGF flags);
            [PreserveSig] int StopProgressDialog();
            [PreserveSig] int SetOperation(SPACTION action);
            [PreserveSig] int SetMode(PDMODE mode);
            [PreserveSig] int UpdateProgress(UInt64 ullPointsCurrent, UInt64 ullPointsTotal, UInt64 ullSizeCurrent, UInt64 ullSizeTotal, UInt64 ullItemsCurrent, UInt64 ullItemsTotal);
            [PreserveSig] int UpdateLocations(ShellUtilities.IShellItem psiSource, ShellUtilities.IShellItem psiTarget, ShellUtilities.IShellItem psiItem);
            [PreserveSig] int ResetTimer();
            [PreserveSig] int PauseTimer();
            [PreserveSig] int ResumeTimer();
            [PreserveSig] int GetMilliseconds(out UInt64 pullElapsed, out UInt64 pullRemaining);
            [PreserveSig] int GetOperationStatus(out PDOPSTATUS popstatus);
        }
        //============================================================================

        //============================================================================
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("f917bc8a-1bba-4478-a245-1bde03eb9431")]
        private interface IPropertyChange : IObjectWithPropertyKey
        {
            /// <summary>
            /// These are redeclared with new so that the vtable of IPropertyChange repeats the
            /// inherited slots first, as COM interface inheritance requires for interop.
            /// </summary>
            [PreserveSig] new int SetPropertyKey(ref PropertyKey key);
            [PreserveSig] new int GetPropertyKey(ref PropertyKey pkey);
            [PreserveSig] int ApplyToPropVariant(PropVariant propvarIn, [In, Out] PropVariant ppropvarOut);
        }
        //============================================================================

        //============================================================================
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("380f5cad-1b5e-42f2-805d-637fd392d31e")]
        private interface IPropertyChangeArray
        {
            [PreserveSig] int GetCount(out int pcOperations);
            [PreserveSig] int GetAt(int iIndex, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
            [PreserveSig] int InsertAt(int iIndex, IPropertyChange ppropChange);
            [PreserveSig] int Append(IPropertyChange ppropChange);
            [PreserveSig] int AppendOrReplace(IPropertyChange ppropChange);
            [PreserveSig] int RemoveAt(int iIndex);
            [PreserveSig] int IsKeyInArray(ref PropertyKey key);
        }
        //============================================================================

        //============================================================================
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8")]
        private interface IFileOperation
        {
            /// <summary>
            /// Advise is the only method that is not PreserveSig, so a failure becomes an exception
            /// instead of a returned code.
            /// </summary>
            void Advise(IFileOperationProgressSink pfops, out int pdwCookie);
            [PreserveSig] int Unadvise(int dwCookie);
            [PreserveSig] int SetOperationFlags(FOF dwOperationFlags);
            [PreserveSig] int SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
            [PreserveSig] int SetProgressDialog(IOperationsProgressDialog popd);
            [PreserveSig] int SetProperties(IPropertyChangeArray pproparray);
            [PreserveSig] int SetOwnerWindow(IntPtr hwndOwner);
            [PreserveSig] int ApplyPropertiesToItem(ShellUtilities.IShellItem psiItem);
            [PreserveSig] int ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);
            [PreserveSig] int RenameItem(ShellUtilities.IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, IFileOperationProgressSink pfopsItem);
            [PreserveSig] int RenameItems([MarshalAs(UnmanagedType.IUnknown)] object pUnkItems, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
            [PreserveSig] int MoveItem(ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, IFileOperationProgressSink pfopsItem);
            [PreserveSig] int MoveItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, ShellUtilities.IShellItem psiDestinationFolder);
            [PreserveSig] int CopyItem(ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszCopyName, IFileOperationProgressSink pfopsItem);
            [PreserveSig] int CopyItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, ShellUtilities.IShellItem psiDestinationFolder);
            [PreserveSig] int DeleteItem(ShellUtilities.IShellItem psiItem, IFileOperationProgressSink pfopsItem);
            [PreserveSig] int DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);
            [PreserveSig] int NewItem(ShellUtilities.IShellItem psiDestinationFolder, FileAttributes dwFileAttributes, [MarshalAs(UnmanagedType.LPWStr)] string pszName, [MarshalAs(UnmanagedType.LPWStr)] string pszTemplateName, IFileOperationProgressSink pfopsItem);
            [PreserveSig] int PerformOperations();
            [PreserveSig] int GetAnyOperationsAborted(out bool pfAnyOperationsAborted);
        }
        //============================================================================

        //============================================================================
        [Flags]
        private enum OPPROGDLGF : int
        {
            OPPROGDLG_DEFAULT = 0x00000000,
            OPPROGDLG_ENABLEPAUSE = 0x00000080,
            OPPROGDLG_ALLOWUNDO = 0x00000100,
            OPPROGDLG_DONTDISPLAYSOURCEPATH = 0x00000200,
            OPPROGDLG_DONTDISPLAYDESTPATH = 0x00000400,
            OPPROGDLG_NOMULTIDAYESTIMATES = 0x00000800,
            OPPROGDLG_DONTDISPLAYLOCATIONS = 0x00001000,
        }
        //============================================================================

        //============================================================================
        [Flags]
        private enum PDMODE : int
        {
            PDM_DEFAULT = 0x00000000,
            PDM_RUN = 0x00000001,
            PDM_PREFLIGHT = 0x00000002,
            PDM_UNDOING = 0x00000004,
            PDM_ERRORSBLOCKING = 0x00000008,
            PDM_INDETERMINATE = 0x00000010,
        }
        //============================================================================

        //============================================================================
        private enum PDOPSTATUS : int
        {
            PDOPS_RUNNING = 1,
            PDOPS_PAUSED = 2,
            PDOPS_CANCELLED = 3,
            PDOPS_STOPPED = 4,
            PDOPS_ERRORS = 5,
        }
        //============================================================================

        //============================================================================
        private enum PKA_FLAGS : int
        {
            /// <summary>
            /// The order matters: the values 0, 1 and 2 are passed to propsys as flags.
            /// </summary>
            PKA_SET,
            PKA_APPEND,
            PKA_DELETE
        }
        //============================================================================

        //============================================================================
        [DllImport("propsys")]
        private static extern int PSCreateSimplePropertyChange(
            PKA_FLAGS flags,
            ref PropertyKey key,
            PropVariant propvar,
            [MarshalAs(UnmanagedType.LPStruct)] Guid iid,
            out IPropertyChange ppv
        );
        //============================================================================

        //============================================================================
        [DllImport("propsys")]
        private static extern int PSCreatePropertyChangeArray(
            PropertyKey[]rgpropkey,
            PKA_FLAGS[] rgflags,
            PropVariant[] rgpropvar,
            int cChanges,
            [MarshalAs(UnmanagedType.LPStruct)] Guid iid,
            out IPropertyChangeArray ppv
        );
        //============================================================================

        //============================================================================
        private enum SPACTION : int
        {
            /// <summary>
            /// These values are sent to the shell and must keep their numbers.
            /// </summary>
            SPACTION_NONE = 0,
            SPACTION_MOVING = 1,
            SPACTION_COPYING = 2,
            SPACTION_RECYCLING = 3,
            SPACTION_APPLYINGATTRIBS = 4,
            SPACTION_DOWNLOADING = 5,
            SPACTION_SEARCHING_INTERNET = 6,
            SPACTION_CALCULATING = 7,
            SPACTION_UPLOADING = 8,
            SPACTION_SEARCHING_FILES = 9,
            SPACTION_DELETING = 10,
            SPACTION_RENAMING = 11,
            SPACTION_FORMATTING = 12,
            SPACTION_COPY_MOVING = 13,
        }
        //============================================================================

        /// <summary>
        /// Initializes a new instance of the <see cref="FileOperation"/> class.
        /// </summary>
        /// <param name="eventsEnabled">
        /// If set to <c>true</c>, enables event callbacks such as <see cref="StartOperations"/>,
        /// which is useful for monitoring or refreshing the Explorer.
        /// </param>
        /// <param name="performOperationsOnDispose">
        /// If set to <c>true</c>, <see cref="PerformOperations"/> will be invoked 
        /// automatically when the <see cref="FileOperation"/> instance is disposed.
        /// This parameter is used to support C# "using" blocks.
        /// </param>
        /// <param name="site">
        /// The <see cref="IObjectWithSite.SetSite"/> object to use.
        /// </param>
        public FileOperation(
            bool eventsEnabled = false,
            bool performOperationsOnDispose = false,
            [CanBeNull] object site = null)
        {
            EventsEnabled = eventsEnabled;
            this.PerformOperationsOnDispose = performOperationsOnDispose;

            // A new native file operation object is created for every wrapper instance. Queued
            // operations accumulate on it until PerformOperations runs.
            _fo = (IFileOperation)new FileOperationsClass();

            if (eventsEnabled)
            {
                try
                {
                    // Advise passes this instance as the progress sink. The cast to the COM
                    // interface fails with InvalidCastException when the calling thread is not
                    // single-threaded apartment, which is why that exception is translated into
                    // the STA message below. The returned cookie is kept for Unadvise in Dispose.
                    _fo.Advise(this, out _cookie);
                }
                catch (InvalidCastException ex)
                {
                    throw new ValviVanException("SHB0023: Thread must be STA to be able to execute this code.", ex);
                }
            }

            // The site is only set when one is supplied. If the native object does not expose
            // IObjectWithSite, the cast yields null and the call is skipped without error, while a
            // failing SetSite always throws.
            if (site != null)
            {
                (_fo as IObjectWithSite)?.SetSite(site).ThrowOnError(true);
            }
        }

        /// <summary>
        /// Gets the underlying native object.
        /// </summary>
        [CanBeNull]
        public object NativeObject => _fo;

        /// <summary>
        /// Gets a value indicating whether <see cref="PerformOperations"/> will be automatically
        /// invoked when the instance is disposed.
        /// </summary>
        public bool PerformOperationsOnDispose { get; }

        /// <summary>
        /// Gets a value indicating whether events such as <see cref="StartOperations"/> are enabled.
        /// </summary>
        public bool EventsEnabled { get; }

        /// <summary>
        /// Occurs after <see cref="PerformOperations"/> is executed,
        /// but before any file operations have initiated.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler StartOperations;

        /// <summary>
        /// Occurs after the file operations started by <see cref="PerformOperations"/> have finished.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<FileFinishOperationsEventArgs> FinishOperations;

        /// <summary>
        /// Occurs as an item is changing names, but before the rename takes place.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PreFileTransferEventArgs> PreRenameItem;

        /// <summary>
        /// Occurs as an item is being moved, but before the move takes place.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PreFileTransferEventArgs> PreMoveItem;

        /// <summary>
        /// Occurs as an item is being deleted, but before the delete operation takes place.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PreFileTransferEventArgs> PreDeleteItem;

        /// <summary>
        /// Occurs as an item is being copied, but before the copy takes place.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PreFileTransferEventArgs> PreCopyItem;

        /// <summary>
        /// Occurs before a new item is created.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PreFileTransferEventArgs> PreNewItem;

        /// <summary>
        /// Occurs after an item has been copied.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PostFileTransferEventArgs> PostCopyItem;

        /// <summary>
        /// Occurs after an item has been deleted.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PostFileTransferEventArgs> PostDeleteItem;

        /// <summary>
        /// Occurs after an item has been moved.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PostFileTransferEventArgs> PostMoveItem;

        /// <summary>
        /// Occurs after an item has been created.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PostFileTransferEventArgs> PostNewItem;

        /// <summary>
        /// Occurs after an item has been renamed.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<PostFileTransferEventArgs> PostRenameItem;

        /// <summary>
        /// Occurs while a large file is being copied, allowing the pause/cancel state to be monitored
        /// and the dialog box contents to be updated accordingly.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler<FileUpdateProgressEventArgs> UpdateProgress;

        /// <summary>
        /// Occurs when <see cref="ResetTimer"/> is called.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler ResetTimer;

        /// <summary>
        /// Occurs when <see cref="PauseTimer"/> is called.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler PauseTimer;

        /// <summary>
        /// Occurs when <see cref="ResumeTimer"/> is called.
        /// </summary>
        /// <seealso cref="EventsEnabled"/>
        public event EventHandler ResumeTimer;

        /// <summary>
        /// Sets the properties of all items for this operation.
        /// </summary>
        /// <param name="properties">
        /// Stores a list of properties and their values to set.
        /// The properties should not contain a name.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        /// <seealso cref="PropertyKey.Values"/>
        /// <seealso cref="PropVariant"/>
        public int SetProperties([CanBeNull] IEnumerable<KeyValuePair<PropertyKey, object>> properties, bool throwOnError = true)
        {
            // A null property collection is a no-op that reports success (0). An empty collection
            // still builds and sets an empty change array.
            if (properties == null) { return 0; }

            IPropertyChangeArray ppa;
            // An empty change array is created first (no keys, no flags, no values, count 0), and
            // each property is then appended one by one.
            int hr = CheckHR(PSCreatePropertyChangeArray(null, null, null, 0, typeof(IPropertyChangeArray).GUID, out ppa), throwOnError);
            if (hr != 0) { return hr; }

            foreach (var pair in properties)
            {
                var key = pair.Key;
                IPropertyChange ppc;
                // The PropVariant is disposed right after the change object is created, so the
                // change must hold its own copy of the value by the time the using block ends.
                using (var pv = new PropVariant(pair.Value))
                {
                    // Each property uses PKA_SET, which replaces the current value rather than
                    // appending to or deleting it.
                    hr = CheckHR(PSCreateSimplePropertyChange(PKA_FLAGS.PKA_SET, ref key, pv, typeof(IPropertyChange).GUID, out ppc), throwOnError);
                    if (hr != 0) { return hr; }
                }
                // Append keeps duplicates: the same key passed twice yields two changes in order.
                hr = CheckHR(ppa.Append(ppc), throwOnError);
                if (hr != 0) { return hr; }
            }
            // This only registers the change array. The properties are written when
            // ApplyPropertiesToItem(s) is queued and PerformOperations runs.
            return CheckHR(_fo.SetProperties(ppa), throwOnError);
        }

        /// <summary>
        /// Applies properties to the item with the given path and assigns them new values.
        /// </summary>
        /// <param name="paths">
        /// The colleciton of paths to items to modify.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        /// <seealso cref="SetProperties(IEnumerable{KeyValuePair{PropertyKey, object}}, bool)"/>
        public int ApplyPropertiesToItems([CanBeNull] IEnumerable<string> paths, bool throwOnError = true)
        {
            if (paths == null) { return 0; }

            var idLists = new List<ShellItemIdList>();
            foreach (string path in paths)
            {
                // Paths that cannot be resolved produce a default id list, which is skipped
                // instead of queued, so one bad path does not cancel the rest when throwOnError is
                // false.
                var idList = ShellUtilities.GetIdList(path, null, throwOnError);
                if (idList != default(ShellItemIdList)) { idLists.Add(idList); }
            }
            // If no path resolved, nothing is queued and 0 is returned, the same result as a
            // successful queue.
            if (idLists.Count == 0) { return 0; }

            // Each id list is copied into unmanaged memory because
            // SHCreateShellItemArrayFromIDLists takes raw pointers. For example, three paths
            // produce three pointers, all freed in the finally block.
            var idnArray = idLists.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia;
            try
            {
                int hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                // The pointers are freed whether the array creation succeeds or fails, which
                // relies on the shell item array not keeping these buffers after it is created.
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.ApplyPropertiesToItems(sia), throwOnError);
        }

        /// <summary>
        /// Applies properties to the items in the <see cref="ShellItemIdList"/> instance and assigns them new values.
        /// </summary>
        /// <param name="idls">
        /// The collection of item ID lists.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        /// <seealso cref="SetProperties(IEnumerable{KeyValuePair{PropertyKey, object}}, bool)"/>
        public int ApplyPropertiesToItems([CanBeNull] IEnumerable<ShellItemIdList> idls, bool throwOnError = true)
        {
            if (idls == null) { return 0; }

            // The id list overloads do not filter default entries, unlike the path overloads.
            // Every element is copied, and an empty sequence produces a zero-length array passed
            // to the shell.
            var idnArray = idls.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia = null;
            try
            {
                int hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.ApplyPropertiesToItems(sia), throwOnError);
        }

        /// <summary>
        /// Applies properties to the item with the given path and assigns them new values.
        /// </summary>
        /// <param name="path">
        /// The path of the item to modify.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        /// <seealso cref="SetProperties(IEnumerable{KeyValuePair{PropertyKey, object}}, bool)"/>
        public int ApplyPropertiesToItem(string path, bool throwOnError = true)
        {
            if (path == null) { throw new ArgumentNullException(nameof(path)); }

            ShellUtilities.IShellItem si;
            // A failure to resolve the path returns its HRESULT before anything is queued, so a
            // failed call leaves the operation queue unchanged.
            int hr = ShellUtilities.SHCreateItemFromParsingName(path, null, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.ApplyPropertiesToItem(si), throwOnError);
        }

        /// <summary>
        /// Applies properties to the item specified by the <see cref="ShellItemIdList"/> instance and assigns them new values.
        /// </summary>
        /// <param name="idList">
        /// The item ID list that specifies the item to modify.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        /// <seealso cref="SetProperties(IEnumerable{KeyValuePair{PropertyKey, object}}, bool)"/>
        public int ApplyPropertiesToItem(ShellItemIdList idList, bool throwOnError = true)
        {
            // A default id list is rejected up front, treated as null.
            if (idList == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(idList)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromIDList(idList.Data, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.ApplyPropertiesToItem(si), throwOnError);
        }

        /// <summary>
        /// Creates a new file object in this operation.
        /// </summary>
        /// <param name="folderPath">
        /// The path of the folder.
        /// </param>
        /// <param name="attributes">
        /// The file attributes.
        /// </param>
        /// <param name="name">
        /// The new name.
        /// </param>
        /// <param name="templateName">
        /// The name of the template to use.<br/>
        /// Set to <c>null</c> if no template is used.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int NewItem(string folderPath, FileAttributes attributes, string name, string templateName = null, bool throwOnError = true)
        {
            if (folderPath == null) { throw new ArgumentNullException(nameof(folderPath)); }
            if (name == null) { throw new ArgumentNullException(nameof(name)); }

            ShellUtilities.IShellItem siFolder;
            int hr = ShellUtilities.SHCreateItemFromParsingName(folderPath, null, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            // The trailing null means no per-item sink; events for this item reach only the sink
            // registered by Advise.
            return CheckHR(_fo.NewItem(siFolder, attributes, name, templateName, null), throwOnError);
        }

        /// <summary>
        /// Creates a new file object in this operation.
        /// </summary>
        /// <param name="folderIdl">
        /// The item ID list that specifies the folder.
        /// </param>
        /// <param name="attributes">
        /// The file attributes.
        /// </param>
        /// <param name="name">
        /// The new name.
        /// </param>
        /// <param name="templateName">
        /// The name of the template to use.<br/>
        /// Set to <c>null</c> if no template is used.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int NewItem(ShellItemIdList folderIdl, FileAttributes attributes, string name, string templateName = null, bool throwOnError = true)
        {
            if (folderIdl == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(folderIdl)); }
            if (name == null) { throw new ArgumentNullException(nameof(name)); }

            ShellUtilities.IShellItem siFolder;
            int hr = ShellUtilities.SHCreateItemFromIDList(folderIdl.Data, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.NewItem(siFolder, attributes, name, templateName, null), throwOnError);
        }

        /// <summary>
        /// Moves the items.
        /// </summary>
        /// <param name="paths">
        /// The collection of paths to move.
        /// </param>
        /// <param name="folderPath">
        /// The path of the folder where the items will be moved.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int MoveItems([CanBeNull] IEnumerable<string> paths, [CanBeNull] string folderPath, bool throwOnError = true)
        {
            if (paths == null) { return 0; }
            // A null item list is a no-op, but a null destination is an error. This order means
            // MoveItems(null, null) returns 0 instead of throwing.
            if (folderPath == null) { throw new ArgumentNullException(nameof(folderPath)); }

            ShellUtilities.IShellItem siFolder;
            // The destination is resolved before the sources, so a bad destination fails without
            // resolving any of the source paths.
            int hr = ShellUtilities.SHCreateItemFromParsingName(folderPath, null, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }

            var idLists = new List<ShellItemIdList>();
            foreach (var path in paths)
            {
                var idList = ShellUtilities.GetIdList(path, null, throwOnError);
                if (idList != default(ShellItemIdList)) { idLists.Add(idList); }
            }
            // When no source resolved, the call returns 0 even though the destination was already
            // created.
            if (idLists.Count == 0) { return 0; }

            var idnArray = idLists.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia;
            try
            {
                hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.MoveItems(sia, siFolder), throwOnError);
        }

        /// <summary>
        /// Moves the items.
        /// </summary>
        /// <param name="idls">
        /// The collection of item ID lists.
        /// </param>
        /// <param name="folderIdl">
        /// The item ID list that specifies the folder where the items will be moved.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int MoveItems([CanBeNull] IEnumerable<ShellItemIdList> idls, ShellItemIdList folderIdl, bool throwOnError = true)
        {
            if (idls == null) { return 0; }
            if (folderIdl == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(folderIdl)); }

            ShellUtilities.IShellItem siFolder;
            int hr = ShellUtilities.SHCreateItemFromIDList(folderIdl.Data, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }

            var idnArray = idls.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia = null;
            try
            {
                hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.MoveItems(sia, siFolder), throwOnError);
        }

        /// <summary>
        /// Moves the specified item and optionally renames it.
        /// </summary>
        /// <param name="path">
        /// The path of the item to be moved.
        /// </param>
        /// <param name="newPath">
        /// The path of the moved (and possibly renamed) item.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int MoveItem(string path, string newPath, bool throwOnError = true)
        {
            if (path == null) { throw new ArgumentNullException(nameof(path)); }
            if (newPath == null) { throw new ArgumentNullException(nameof(newPath)); }

            // The target path is split into folder and name. For example, C:\a\b.txt yields folder
            // C:\a and name b.txt. For a root such as C:\, GetDirectoryName returns null, which
            // the next overload rejects with ArgumentNullException.
            string folderPath = System.IO.Path.GetDirectoryName(newPath);
            string name = System.IO.Path.GetFileName(newPath);
            return MoveItem(path, folderPath, name, throwOnError);
        }

        /// <summary>
        /// Moves the specified item and optionally renames it.
        /// </summary>
        /// <param name="path">
        /// The path of the item to be moved.
        /// </param>
        /// <param name="folderPath">
        /// The path of the folder where the item will be moved.
        /// </param>
        /// <param name="name">
        /// The new name; otherwise, <c>null</c> to preserve the item's name.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int MoveItem(string path, string folderPath, string name, bool throwOnError = true)
        {
            if (path == null) { throw new ArgumentNullException(nameof(path)); }
            if (folderPath == null) { throw new ArgumentNullException(nameof(folderPath)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromParsingName(path, null, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            ShellUtilities.IShellItem siFolder;
            hr = ShellUtilities.SHCreateItemFromParsingName(folderPath, null, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            // A null name keeps the item's current name.
            return CheckHR(_fo.MoveItem(si, siFolder, name, null), throwOnError);
        }

        /// <summary>
        /// Moves the specified item and optionally renames it.
        /// </summary>
        /// <param name="idList">
        /// The item ID list that specifies the item to be moved.
        /// </param>
        /// <param name="folderIdList">
        /// The item ID list that specifies the folder where the item will be moved.
        /// </param>
        /// <param name="name">
        /// The new name; otherwise, <c>null</c> to preserve the item's name.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int MoveItem(ShellItemIdList idList, ShellItemIdList folderIdList, string name, bool throwOnError = true)
        {
            if (idList == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(idList)); }
            if (folderIdList == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(folderIdList)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromIDList(idList.Data, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            ShellUtilities.IShellItem siFolder;
            hr = ShellUtilities.SHCreateItemFromIDList(folderIdList.Data, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.MoveItem(si, siFolder, name, null), throwOnError);
        }

        /// <summary>
        /// Copies the items.
        /// </summary>
        /// <param name="paths">
        /// The collection of paths to copy.
        /// </param>
        /// <param name="folderPath">
        /// The path of the folder where the items will be copied.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int CopyItems([CanBeNull] IEnumerable<string> paths, [CanBeNull] string folderPath, bool throwOnError = true)
        {
            if (paths == null) { return 0; }
            if (folderPath == null) { throw new ArgumentNullException(nameof(folderPath)); }

            ShellUtilities.IShellItem siFolder;
            int hr = ShellUtilities.SHCreateItemFromParsingName(folderPath, null, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }

            var idLists = new List<ShellItemIdList>();
            foreach (var path in paths)
            {
                var idList = ShellUtilities.GetIdList(path, null, throwOnError);
                if (idList != default(ShellItemIdList)) { idLists.Add(idList); }
            }
            if (idLists.Count == 0) { return 0; }

            var idnArray = idLists.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia;
            try
            {
                hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.CopyItems(sia, siFolder), throwOnError);
        }

        /// <summary>
        /// Copies the items.
        /// </summary>
        /// <param name="idls">
        /// The collection of item ID lists.
        /// </param>
        /// <param name="folderIdl">
        /// The item ID list that specifies the folder where the items will be moved.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int CopyItems([CanBeNull] IEnumerable<ShellItemIdList> idls, ShellItemIdList folderIdl, bool throwOnError = true)
        {
            if (idls == null) { return 0; }
            if (folderIdl == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(folderIdl)); }

            ShellUtilities.IShellItem siFolder;
            int hr = ShellUtilities.SHCreateItemFromIDList(folderIdl.Data, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }

            var idnArray = idls.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia = null;
            try
            {
                hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.CopyItems(sia, siFolder), throwOnError);
        }

        /// <summary>
        /// Copies the specified item.
        /// </summary>
        /// <param name="path">
        /// The path of the item to be copied.
        /// </param>
        /// <param name="folderPath">
        /// The path of the folder where the item will be copied.
        /// </param>
        /// <param name="name">
        /// The optional new name for the item.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int CopyItem(string path, string folderPath, string name = null, bool throwOnError = true)
        {
            if (path == null) { throw new ArgumentNullException(nameof(path)); }
            if (folderPath == null) { throw new ArgumentNullException(nameof(folderPath)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromParsingName(path, null, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            ShellUtilities.IShellItem siFolder;
            hr = ShellUtilities.SHCreateItemFromParsingName(folderPath, null, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            // A null name keeps the source name in the destination.
            return CheckHR(_fo.CopyItem(si, siFolder, name, null), throwOnError);
        }

        /// <summary>
        /// Copies the specified item.
        /// </summary>
        /// <param name="idList">
        /// The item ID list that specifies the item to be copied.
        /// </param>
        /// <param name="folderIdList">
        /// The item ID list that specifies the folder where the item will be copied.
        /// </param>
        /// <param name="name">
        /// The optional new name for the item.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int CopyItem(ShellItemIdList idList, ShellItemIdList folderIdList, string name = null, bool throwOnError = true)
        {
            if (idList == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(idList)); }
            if (folderIdList == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(folderIdList)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromIDList(idList.Data, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            ShellUtilities.IShellItem siFolder;
            hr = ShellUtilities.SHCreateItemFromIDList(folderIdList.Data, typeof(ShellUtilities.IShellItem).GUID, out siFolder).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.CopyItem(si, siFolder, name, null), throwOnError);
        }

        /// <summary>
        /// Renames the items.
        /// </summary>
        /// <param name="paths">
        /// The collection of paths to move.
        /// </param>
        /// <param name="newName">
        /// The new name.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int RenameItems([CanBeNull] IEnumerable<string> paths, string newName, bool throwOnError = true)
        {
            if (paths == null) { return 0; }
            // The same new name applies to every item in the batch.
            if (newName == null) { throw new ArgumentNullException(nameof(newName)); }

            var idLists = new List<ShellItemIdList>();
            foreach (var path in paths)
            {
                var idList = ShellUtilities.GetIdList(path, null, throwOnError);
                if (idList != default(ShellItemIdList)) { idLists.Add(idList); }
            }
            if (idLists.Count == 0) { return 0; }

            var idnArray = idLists.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia;
            try
            {
                int hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.RenameItems(sia, newName), throwOnError);
        }

        /// <summary>
        /// Renames the items.
        /// </summary>
        /// <param name="idls">
        /// The collection of item ID lists.
        /// </param>
        /// <param name="newName">
        /// The new name.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int RenameItems([CanBeNull] IEnumerable<ShellItemIdList> idls, string newName, bool throwOnError = true)
        {
            if (idls == null) { return 0; }
            if (newName == null) { throw new ArgumentNullException(nameof(newName)); }

            var idnArray = idls.Select(i => i.CopyToPointer()).ToArray();

            IShellItemArray sia = null;
            try
            {
                int hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.RenameItems(sia, newName), throwOnError);
        }

        /// <summary>
        /// Renames the item with the given path.
        /// </summary>
        /// <param name="path">
        /// The path of the item to rename.
        /// </param>
        /// <param name="newName">
        /// The new name.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int RenameItem(string path, string newName, bool throwOnError = true)
        {
            if (path == null) { throw new ArgumentNullException(nameof(path)); }
            if (newName == null) { throw new ArgumentNullException(nameof(newName)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromParsingName(path, null, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.RenameItem(si, newName, null), throwOnError);
        }

        /// <summary>
        /// Renames the item with the given path.
        /// </summary>
        /// <param name="idList">
        /// The item ID list that specifies the item to rename.
        /// </param>
        /// <param name="newName">
        /// The new name.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int RenameItem(ShellItemIdList idList, string newName, bool throwOnError = true)
        {
            if (idList == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(idList)); }
            if (newName == null) { throw new ArgumentNullException(nameof(newName)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromIDList(idList.Data, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.RenameItem(si, newName, null), throwOnError);
        }

        /// <summary>
        /// Deletes the items.
        /// </summary>
        /// <param name="paths">
        /// The collection of paths to delete.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int DeleteItems([CanBeNull] IEnumerable<string> paths, bool throwOnError = true)
        {
            if (paths == null) { return 0; }

            var idLists = new List<ShellItemIdList>();
            foreach (var path in paths)
            {
                var idList = ShellUtilities.GetIdList(path, null, throwOnError);
                if (idList != default(ShellItemIdList)) { idLists.Add(idList); }
            }
            if (idLists.Count == 0) { return 0; }

            var idnArray = idLists.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia;
            try
            {
                int hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.DeleteItems(sia), throwOnError);
        }

        /// <summary>
        /// Deletes the items.
        /// </summary>
        /// <param name="idls">
        /// The collection of item ID lists.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int DeleteItems([CanBeNull] IEnumerable<ShellItemIdList> idls, bool throwOnError = true)
        {
            if (idls == null) { return 0; }

            var idnArray = idls.Select(i => i.CopyToPointer()).ToArray();
            IShellItemArray sia = null;
            try
            {
                int hr = ShellUtilities.SHCreateShellItemArrayFromIDLists(idnArray.Length, idnArray, out sia).ThrowOnError(throwOnError);
                if (hr != 0) { return hr; }
            }
            finally
            {
                foreach (var idn in idnArray) { Marshal.FreeCoTaskMem(idn); }
            }
            return CheckHR(_fo.DeleteItems(sia), throwOnError);
        }

        /// <summary>
        /// Deletes the specified item.
        /// </summary>
        /// <param name="path">
        /// The path of the item to delete.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int DeleteItem(string path, bool throwOnError = true)
        {
            if (path == null) { throw new ArgumentNullException(nameof(path)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromParsingName(path, null, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.DeleteItem(si, null), throwOnError);
        }

        /// <summary>
        /// Deletes the specified item.
        /// </summary>
        /// <param name="idList">
        /// The local identifier list of the item to delete.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int DeleteItem(ShellItemIdList idList, bool throwOnError = true)
        {
            if (idList == default(ShellItemIdList)) { throw new ArgumentNullException(nameof(idList)); }

            ShellUtilities.IShellItem si;
            int hr = ShellUtilities.SHCreateItemFromIDList(idList.Data, typeof(ShellUtilities.IShellItem).GUID, out si).ThrowOnError(throwOnError);
            if (hr != 0) { return hr; }
            return CheckHR(_fo.DeleteItem(si, null), throwOnError);
        }

        /// <summary>
        /// Gets a value indicating whether any of the operations run by <see cref="PerformOperations"/>
        /// were aborted before they completed.
        /// </summary>
        public bool HasAnyOperationsAborted
        {
            get
            {
                // The HRESULT of this call is ignored, so only the out value is reported. It is
                // meaningful after PerformOperations has run.
                _fo.GetAnyOperationsAborted(out bool aborted);
                return aborted;
            }
        }

        /// <summary>
        /// Sets the window to be used as the parent of the dialog boxes created during the file operation.
        /// </summary>
        /// <param name="windowHandle">
        /// The handle of the window to be used as the parent of the dialog boxes.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int SetOwnerWindow(IntPtr windowHandle, bool throwOnError = true)
        {
            return CheckHR(_fo.SetOwnerWindow(windowHandle), throwOnError);
        }

        /// <summary>
        /// Sets the file operation flags. 
        /// </summary>
        /// <param name="flags">
        /// A bitwise OR combination of the operation flags.
        /// </param>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int SetOperationFlags(FOF flags, bool throwOnError = true)
        {
            return CheckHR(_fo.SetOperationFlags(flags), throwOnError);
        }

        /// <summary>
        /// Performs all currently queued file operations.
        /// To track and display status updates, <see cref="EventsEnabled"/> must be set to <c>true</c>.
        /// </summary>
        /// <param name="throwOnError">
        /// Set to <c>false</c> to suppress success-status codes checking (thrown as exceptions)
        /// and return the COM <c>HRESULT</c> instead.
        /// </param>
        /// <returns>
        /// The COM <c>HRESULT</c> of the operation.
        /// </returns>
        /// <exception cref="Win32Exception">
        /// The underlying COM function returned an error <c>HRESULT</c> and <paramref name="throwOnError"/>
        /// was <c>true</c>. Inspect <see cref="Win32Exception.ErrorCode"/> for details.
        /// </exception>
        public int PerformOperations(bool throwOnError = true)
        {
            return CheckHR(_fo.PerformOperations(), throwOnError);
        }

        /// <summary>
        /// This converts an HRESULT into the wrapper's error convention. Zero passes through, and
        /// any other value either throws Win32Exception or is returned unchanged. Because the test
        /// is hr != 0, success codes other than S_OK (for example S_FALSE, 1) are also treated as
        /// errors.
        /// </summary>
        private static int CheckHR(int hr, bool throwOnError)
        {
            if (hr != 0)
            {
                if (throwOnError) { throw new Win32Exception(hr); }
            }
            return hr;
        }

        int IFileOperationProgressSink.PostCopyItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, string pszNewName, int hrCopy, ShellUtilities.IShellItem psiNewlyCreated)
        {
            var e = new PostFileTransferEventArgs(dwFlags, psiItem, pszNewName, psiDestinationFolder, hrCopy, psiNewlyCreated);
            PostCopyItem?.Invoke(this, e);
            // The handler can change e.HResult. That value is returned to the shell, so a handler
            // can set a failure code to influence how the operation continues.
            return e.HResult;
        }
        int IFileOperationProgressSink.PostDeleteItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, int hrDelete, ShellUtilities.IShellItem psiNewlyCreated)
        {
            var e = new PostFileTransferEventArgs(dwFlags, psiItem, hrDelete, psiNewlyCreated);
            PostDeleteItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.PostMoveItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, string pszNewName, int hrMove, ShellUtilities.IShellItem psiNewlyCreated)
        {
            var e = new PostFileTransferEventArgs(dwFlags, psiItem, pszNewName, psiDestinationFolder, hrMove, psiNewlyCreated);
            PostMoveItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.PostNewItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiDestinationFolder, string pszNewName, string pszTemplateName, FileAttributes dwFileAttributes, int hrNew, ShellUtilities.IShellItem psiNewItem)
        {
            // New-item events carry no source item, so null is passed and the folder stands in as
            // destination.
            var e = new PostFileTransferEventArgs(dwFlags, null, pszNewName, psiDestinationFolder, hrNew, psiNewItem);
            // The attributes are assigned after construction because the constructor takes no
            // attributes.
            e.FileAttributes = dwFileAttributes;
            PostNewItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.PostRenameItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, string pszNewName, int hrRename, ShellUtilities.IShellItem psiNewlyCreated)
        {
            var e = new PostFileTransferEventArgs(dwFlags, psiItem, pszNewName, hrRename, psiNewlyCreated);
            PostRenameItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.PreCopyItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, string pszNewName)
        {
            // Pre events return the handler's HResult. The shell receives this before the step
            // runs, so a handler can block the step.
            var e = new PreFileTransferEventArgs(dwFlags, psiItem, pszNewName, psiDestinationFolder);
            PreCopyItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.PreDeleteItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem)
        {
            var e = new PreFileTransferEventArgs(dwFlags, psiItem);
            PreDeleteItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.PreMoveItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, ShellUtilities.IShellItem psiDestinationFolder, string pszNewName)
        {
            var e = new PreFileTransferEventArgs(dwFlags, psiItem, pszNewName, psiDestinationFolder);
            PreMoveItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.PreNewItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiDestinationFolder, string pszNewName)
        {
            var e = new PreFileTransferEventArgs(dwFlags, null, pszNewName, psiDestinationFolder);
            PreNewItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.PreRenameItem(TRANSFER_SOURCE_FLAGS dwFlags, ShellUtilities.IShellItem psiItem, string pszNewName)
        {
            var e = new PreFileTransferEventArgs(dwFlags, psiItem, pszNewName);
            PreRenameItem?.Invoke(this, e);
            return e.HResult;
        }
        int IFileOperationProgressSink.FinishOperations(int hrResult)
        {
            // Finish, progress, start and timer callbacks always return 0, and handlers cannot
            // alter the result. The shell's own result is only passed in through hrResult.
            FinishOperations?.Invoke(this, new FileFinishOperationsEventArgs(hrResult));
            return 0;
        }
        int IFileOperationProgressSink.UpdateProgress(int iWorkTotal, int iWorkSoFar)
        {
            UpdateProgress?.Invoke(this, new FileUpdateProgressEventArgs(iWorkTotal, iWorkSoFar));
            // Both counts are passed as the shell gives them, with no scaling. For example, 50 of
            // 200 is a quarter done.
            return 0;
        }
        int IFileOperationProgressSink.StartOperations()
        {
            StartOperations?.Invoke(this, EventArgs.Empty);
            return 0;
        }
        int IFileOperationProgressSink.PauseTimer()
        {
            PauseTimer?.Invoke(this, EventArgs.Empty);
            return 0;
        }
        int IFileOperationProgressSink.ResetTimer()
        {
            ResetTimer?.Invoke(this, EventArgs.Empty);
            return 0;
        }
        int IFileOperationProgressSink.ResumeTimer()
        {
            ResumeTimer?.Invoke(this, EventArgs.Empty);
            return 0;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Dispose runs the queued operations first, then unadvises, then releases the native
            // object. Performing after release would call into a freed object, and unadvising
            // first would suppress every event raised during that final run. Errors are not thrown
            // here (throwOnError: false), so a failing batch is silent on dispose; callers who
            // need the HRESULT must call PerformOperations themselves.
            if (PerformOperationsOnDispose) { PerformOperations(throwOnError: false); }
            // A cookie of zero means Advise was never called, because events were disabled. The
            // sink therefore only needs unadvising when a connection exists. Without this, the
            // native object would keep a reference to this instance after disposal.
            if (_cookie != 0) { _fo.Unadvise(_cookie); }
            (_fo as IObjectWithSite)?.SetSite(null);
            // This releases the runtime callable wrapper right away instead of waiting for
            // finalization, so the shell object and its queued items are freed deterministically.
            // After this call, any member that touches _fo, including HasAnyOperationsAborted,
            // will fail.
            Marshal.ReleaseComObject(_fo);
        }
    }
}
