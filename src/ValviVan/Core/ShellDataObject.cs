using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// Provides access to the properties of an <see cref="IDataObject"/>.
    /// </summary>
    public sealed class ShellDataObject : IEnumerable<ShellDataObjectFormat>
    {
        /// <summary>
        /// Format names are matched ignoring case, so "Shell IDList Array" and "shell idlist array"
        /// find the same entry.
        /// </summary>
        private readonly Dictionary<string, ShellDataObjectFormat> _formats = new Dictionary<string, ShellDataObjectFormat>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When set, the descriptor and item list properties are read from this object instead of
        /// from converted clipboard data.
        /// </summary>
        internal OnDemandDataObject _onDemandDataObject;

        [DllImport("shell32")]
        internal static extern ShellN.HRESULT SHCreateDataObject(
            IntPtr pidlFolder,
            int cidl,
            [In] IntPtr[] apidl,
            IDataObject pdtInner,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [Out, MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        internal ShellDataObject()
        {
        }

        internal void Add(ShellDataObjectFormat format)
        {
            // A second format with the same name replaces the first instead of throwing.
            _formats[format.Name] = format;
        }

        /// <summary>
        /// Gets a <see cref="ShellDataObjectFormat"/> by its name.
        /// </summary>
        /// <remarks>If the format doesn't exist, this property returns null.</remarks>
        public ShellDataObjectFormat this[string name]
        {
            get
            {
                if (name == null) throw new ArgumentNullException(nameof(name));
                _formats.TryGetValue(name, out var value);
                return value;
            }
        }

        /// <summary>
        /// Gets all the file descriptors of the <i>FileGroupDescriptorW</i> format.
        /// If the format doesn't exist, this property returns an empty collection.
        /// </summary>
        public IReadOnlyList<FILEDESCRIPTOR> FileDescriptors
        {
            get
            {
                var format = this["FileGroupDescriptorW"];
                if (format != null)
                {
                    if (_onDemandDataObject != null)
                    {
                        // For on-demand data, descriptors are built on each read and copied into a
                        // new array. Repeated reads allocate each time.
                        if (format.OnDemandDataFormat is OnDemandFileDescriptorsDataFormat dataFormat)
                        {
                            return dataFormat.GetDescriptors(_onDemandDataObject).Select(d => d.Descriptor).ToArray();
                        }
                    }
                    // Converted data is returned only for formats that are not on demand. An
                    // on-demand format without an on-demand object yields an empty list.
                    if (format.OnDemandDataFormat == null)
                    {
                        if (format.ConvertedData is List<FILEDESCRIPTOR> descriptors)
                        {
                            return descriptors;
                        }
                    }
                }
                return Array.Empty<FILEDESCRIPTOR>();
            }
        }

        /// <summary>
        /// Gets all the file contents paths of the <i>FileContents</i> format.
        /// If the format doesn't exist, this property returns an empty collection.
        /// </summary>
        public IReadOnlyList<string> FileContentsPaths
        {
            get
            {
                var format = this["FileContents"];
                if (format != null)
                {
                    if (format.OnDemandDataFormat == null)
                    {
                        if (format.ConvertedData is List<string> paths)
                        {
                            return paths;
                        }
                    }
                }
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Gets all the file contents datas of the <i>FileContents</i> format.
        /// If the format doesn't exist, this property returns an empty collection.
        /// </summary>
        public IReadOnlyList<byte[]> FileContentsDatas
        {
            get
            {
                var format = this["FileContents"];
                if (format != null)
                {
                    if (format.OnDemandDataFormat == null)
                    {
                        // Unlike the other properties, this accepts any IReadOnlyList of byte
                        // arrays, not just List<byte[]>.
                        if (format.ConvertedData is IReadOnlyList<byte[]> datas)
                        {
                            return datas;
                        }
                    }
                }
                return Array.Empty<byte[]>();
            }
        }

        /// <summary>
        /// Gets all the items ID lists as an array of shell ID lists contained in the data object.
        /// If the format doesn't exist, this property returns an empty collection.
        /// </summary>
        public IReadOnlyList<ShellItemIdList> ItemsIdLists
        {
            get
            {
                var format = this["Shell IDList Array"];
                if (format != null)
                {
                    // The format must still be present. The items then come from the on-demand
                    // object rather than from the stored conversion.
                    if (_onDemandDataObject != null)
                    {
                        return _onDemandDataObject.Items.Select(i => i.IdList).ToArray();
                    }
                    if (format.OnDemandDataFormat == null)
                    {
                        if (format.ConvertedData is List<ShellItemIdList> ids)
                        {
                            return ids;
                        }
                    }
                }
                return Array.Empty<ShellItemIdList>();
            }
        }

        /// <summary>
        /// Gets the number of the formats.
        /// </summary>
        public int Count => _formats.Count;

        /// <inheritdoc />
        public IEnumerator<ShellDataObjectFormat> GetEnumerator()
        {
            return _formats.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Creates an <see cref="IDataObject"/> in the COM apartment where <see cref="ShellN.RegisterShellExtensions"/> and <see cref="ShellN.UnregisterShellExtensions"/> have been called (normally the main UI thread).
        /// </summary>
        /// <returns>An <see cref="IDataObject"/> implementation instance.</returns>
        public static object CreateDataObject()
        {
            // Delegated to the IPC server so the COM object is created in the apartment where
            // registration happened, not on the calling thread.
            return IpcServer.Default.CreateIDataObject();
        }

        /// <summary>
        /// Creates a <see cref="ShellDataObject"/> from a collection of item ID lists.
        /// </summary>
        /// <param name="idLists">A collection of item ID lists, or null to create an empty data object.</param>
        /// <param name="inner">An <see cref="IDataObject"/>, or null.</param>
        /// <param name="throwOnError">true to throw a <see cref="ValviVanException"/> on error; otherwise, false.</param>
        /// <returns>A <see cref="ShellDataObject"/> object.</returns>
        /// <exception cref="ArgumentException">One of the shell item ID lists is null.</exception>
        /// <exception cref="ValviVanException">The items don't share a common folder.</exception>
        public static object CreateShellDataObject(IEnumerable<IWithIdList> idLists = null, IDataObject inner = null, bool throwOnError = true)
        {
            // We need a common ancestor between all the entries otherwise pasting to a folder won't copy/move the items as expected.
            if (idLists == null || idLists.Count() == 0)
            {
                // With no items, SHCreateDataObject gets a null folder and a zero count. When
                // throwOnError is false, obj may be null.
                SHCreateDataObject(IntPtr.Zero, 0, null, inner, typeof(IDataObject).GUID, out object obj).ThrowOnError(throwOnError);
                return obj;
            }
            // SHCreateDataObject takes one parent folder plus child ID lists relative to it. For
            // example, C:\a\x and C:\a\y share the root C:\a and are passed as x and y.
            var commonRoot = idLists.GetCommonRoot();
            if (commonRoot == null)
            {
                // This check is always true at this point because empty input already returned. A
                // null root therefore always throws, and the Desktop fallback is never reached.
                if (idLists.Count() > 0)
                {
                    throw new ValviVanException("SHB0041: The items in the list don't share a common folder.", new ArgumentException(null, nameof(idLists)));
                }
                commonRoot = ShellItemIdList.Desktop;
            }
            // The root is copied to native memory here, before the try block. If the copy fails,
            // nothing has been allocated yet that needs freeing.
            var rootPointer = commonRoot.CopyToPointer();
            var pointers = new List<IntPtr>();
            try
            {
                if (idLists != null)
                {
                    foreach (var idListItem in idLists)
                    {
                        // A null entry throws partway through the loop. The finally block still
                        // frees every pointer already added.
                        if (idListItem == null || idListItem.IdList == null) throw new ArgumentException(null, nameof(idLists));
                        var relativeListItem = idListItem.IdList.GetAsRelativeFrom(commonRoot);
                        pointers.Add(relativeListItem.CopyToPointer());
                    }
                }
                // The native pointers are only borrowed for this call, so they are released in the
                // finally block on both success and failure.
                SHCreateDataObject(rootPointer, pointers.Count, pointers.ToArray(), inner, typeof(IDataObject).GUID, out object obj).ThrowOnError(throwOnError);
                return obj;
            }
            finally
            {
                foreach (var pointer in pointers)
                {
                    // Each pointer came from CopyToPointer and is freed with the task allocator,
                    // which assumes it was allocated that way.
                    if (pointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pointer);
                }
                if (rootPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(rootPointer);
            }
        }
    }
}
