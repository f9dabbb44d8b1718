using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// A list of <see cref="ShellItemId"/> also known as an Absolute or Child Pidl.
    /// </summary>
    /// <remarks>
    /// Operations on this class are not thread-safe.
    /// </remarks>
    public class ShellItemIdList : IReadOnlyList<ShellItemId>, IEquatable<ShellItemIdList>, IWithIdList
    {
        /// <summary>
        /// The Desktop list is resolved once, on first use, and then shared by every caller.
        /// </summary>
        private static readonly Lazy<ShellItemIdList> _desktopIdList = new Lazy<ShellItemIdList>(() => ShellUtilities.GetFolderLocation(CSIDL.CSIDL_DESKTOP, true));
        private Lazy<ShellItemIdList> _parent;
        private Lazy<ShellItemIdList> _relativeFromParent;
        private Lazy<bool> _containsKnownId;
        private Lazy<int> _hashCode;
        private Lazy<byte[]> _data;

        /// <summary>
        /// Initialize a new empty PIDL.
        /// </summary>
        public ShellItemIdList() : this((IEnumerable<ShellItemId>?)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ShellItemIdList"/> from the specified list of bytes. Each item is separated by a null <see cref="ShellItemId.Terminator"/>.
        /// End of list is also denoted by a null <see cref="ShellItemId.Terminator"/>.
        /// Data must be an array of absolute Pidl.
        /// </summary>
        /// <param name="data">The data to convert to a PIDL.</param>
        public ShellItemIdList(byte[]? data) : this(data, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ShellItemIdList"/> from the specified list of bytes. Each item is separated by a null <see cref="ShellItemId.Terminator"/>.
        /// End of list is also denoted by a null <see cref="ShellItemId.Terminator"/>.
        /// Data must be an array of absolute Pidl.
        /// </summary>
        /// <param name="data">The data to convert to a PIDL.</param>
        /// <param name="offset">Index to start processing the <paramref name="data"/> parameters.</param>
        /// <exception cref="ArgumentOutOfRangeException">If <paramref name="offset"/> is greater or equal to data.Length.</exception>
        public ShellItemIdList(byte[]? data, int offset) : this() //throws ArgumentOutOfRangeException
        {
            // Parsing starts at the offset and reads size-prefixed items until a zero size is
            // found. Each item is inserted before the terminator that the base constructor added.
            if (data == null || data.Length == 0)
            {
                return;
            }

            while (true)
            {
                // Running off the end of data without finding a zero size throws from BitConverter
                // or Array.Copy.
                var size = BitConverter.ToUInt16(data, offset);
                if (size == 0)
                {
                    break;
                }

                var dataItem = new byte[size];
                Array.Copy(data, offset, dataItem, 0, size);
                var itemId = new ShellItemId(dataItem);
                _list.Insert(IdCount, itemId);
                offset += size;
            }
        }

        /// <summary>
        /// Initialize a new instance of <see cref="ShellItemIdList"/> from the specified child IDs.
        /// </summary>
        /// <param name="ids">Array of child IDs.</param>
        public ShellItemIdList(params ShellItemId[]? ids) : this((IEnumerable<ShellItemId>?)ids)
        {
        }

        /// <summary>
        /// This is initialized before every constructor body runs, including the one that chains to
        /// this().
        /// </summary>
        private readonly List<ShellItemId> _list = new List<ShellItemId>();

        /// <summary>
        /// Initialize a new instance of <see cref="ShellItemIdList"/> from the specified child IDs.
        /// The enumerable collection must end with a <see cref="ShellItemId.Terminator"/> item
        /// otherwise it will be automatically added if it is not already present.
        /// </summary>
        /// <param name="ids">Collection of child IDs.</param>
        public ShellItemIdList(IEnumerable<ShellItemId>? ids)
        {
            // The lazy caches must exist before any member reads them, because every constructor
            // path depends on them.
            ClearCache();

            if (ids != null)
            {
                _list.AddRange(ids);
            }

            // append the terminator if not there
            if (_list.Count == 0 || !_list[_list.Count - 1].IsTerminator)
            {
                _list.Add(ShellItemId.Terminator);
            }
        }

        /// <summary>
        /// Initialize a new instance of <see cref="ShellItemIdList"/> by copying the <paramref name="parent"/> and adding the specified child id <paramref name="id"/>.
        /// </summary>
        /// <param name="parent">Parent IDs (will be cloned).</param>
        /// <param name="id">Child Id to append to the list.</param>
        public ShellItemIdList(ShellItemIdList parent, ShellItemId id)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            ClearCache();

            // The parent's items are copied, so later changes to this list do not affect the
            // parent. The new id is then inserted before the copied terminator.
            _list = parent._list.ToList();
            _list.Insert(IdCount, id);
        }

        /// <summary>
        /// The input is a sequence of blocks, each a 4-byte size followed by that many bytes of id
        /// list. A size of 0 ends the sequence. Iteration is lazy and the array stays pinned until
        /// the enumerator is disposed.
        /// </summary>
        internal static IEnumerable<ShellItemIdList> FromPointerList(byte[]? bytes)
        {
            if (bytes != null)
            {
                if (bytes.Length <= 4)
                {
                    yield break;
                }

                var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                try
                {
                    var ptr = handle.AddrOfPinnedObject();
                    var cur = ptr;
                    do
                    {
                        var remaining = bytes.Length - (cur.ToInt64() - ptr.ToInt64());
                        if (remaining < 4)
                        {
                            throw new ArgumentException(null, nameof(bytes));
                        }

                        var size = Marshal.ReadInt32(cur);
                        if (size == 0)
                        {
                            break;
                        }

                        // Sizes that are negative or run past the buffer are rejected before
                        // reading, so the pointer never leaves the pinned array.
                        if (size < 0 || size > remaining - 4)
                        {
                            throw new ArgumentException(null, nameof(bytes));
                        }
                        cur += 4;
                        // freePidl is false because the memory belongs to the pinned managed
                        // array.
                        var itemIdList = FromPointer(cur, size, false);
                        if (itemIdList != null)
                        {
                            yield return itemIdList;
                        }
                        cur += size;
                    } while ((cur.ToInt64() - ptr.ToInt64()) != bytes.Length);
                }
                finally
                {
                    handle.Free();
                }
            }
        }

        public static ShellItemIdList FromFileSystem(ShellItemIdList? prefix, string fullPath, FileAttributes attributes)
        {
            // When prefix is a list, this goes through the IEnumerable constructor, which copies
            // its items, including its terminator.
            var idList = new ShellItemIdList(prefix);

            if (fullPath != null)
            {
                var segments = new PathSegmentList(fullPath, null);
                for (var i = 0; i < segments.Segments.Count; i++)
                {
                    var name = segments.Segments[i];
                    ShellItemId item;
                    // Only the last segment uses the caller's attributes. Every segment before it
                    // is encoded as a directory.
                    if (i == segments.Segments.Count - 1)
                    {
                        item = ShellItemId.FromFileSystem(name, attributes);
                    }
                    else
                    {
                        item = ShellItemId.FromFileSystem(name, FileAttributes.Directory);
                    }
                    idList.Add(item);
                }
            }

            return idList;
        }

        /// <summary>
        /// Create a new instance of a PIDL or a child PIDL based on a pointer.
        /// </summary>
        /// <param name="pidl">Pointer to an unmanaged location.</param>
        /// <param name="pidlSize">Size of the unmanaged location to check if it is not over the computed size.</param>
        /// <param name="freePidl">if set to <c>true</c> [free pidl].</param>
        /// <returns>a PIDL instance.</returns>
        public static ShellItemIdList FromPointer(nint pidl, int pidlSize = int.MaxValue, bool freePidl = false)
        {
            // A null pointer, or a size too small for more than a terminator, returns null rather
            // than an empty list.
            if (pidl == IntPtr.Zero || pidlSize <= ShellItemId.HeaderSize)
            {
                return null;
            }

            var idList = new ShellItemIdList();
            var lpPidl = pidl;
            var totalSize = 0;
            while (true)
            {
                // With an explicit size, each read is bounded first. The list must end exactly at
                // pidlSize, counting the two-byte terminator.
                if (pidlSize != int.MaxValue && (long)totalSize + 2 > pidlSize)
                {
                    throw new ArgumentException(null, nameof(pidlSize));
                }

                var size = (ushort)Marshal.ReadInt16(lpPidl);
                if (size == 0)
                {
                    if (pidlSize != int.MaxValue && totalSize + 2 != pidlSize)
                    {
                        throw new ArgumentException(null, nameof(pidlSize));
                    }
                    // The pointer is freed only on success. When an exception is thrown, the
                    // caller still owns the memory.
                    if (freePidl && pidl != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pidl);
                    }

                    return idList;
                }

                if (pidlSize != int.MaxValue && (long)totalSize + size + 2 > pidlSize)
                {
                    throw new ArgumentException(null, nameof(pidlSize));
                }

                var idBytes = new byte[size];
                Marshal.Copy(lpPidl, idBytes, 0, size);
                var id = new ShellItemId(idBytes);
                idList._list.Insert(idList.IdCount, id);

                lpPidl += size;
                totalSize += size;
            }
        }

        ShellItemIdList IWithIdList.IdList => this;

        public static ShellItemIdList Desktop => _desktopIdList.Value;

        /// <summary>
        /// Gets child at the specified index. If index equals <see cref="IdCount"/>, then the empty terminator id is returned.
        /// </summary>
        /// <param name="index"></param>
        public ShellItemId this[int index] => _list[index];

        /// <summary>
        /// Gets the number of children including the <see cref="ShellItemId.Terminator"/> item.
        /// </summary>
        public int Count => _list.Count;

        /// <summary>
        /// Gets the number of children without the <see cref="ShellItemId.Terminator"/> item.
        /// </summary>
        public int IdCount => _list.Count - 1;

        /// <summary>
        /// Data is computed in full and then cast, so a list larger than 65535 bytes would wrap
        /// this value.
        /// </summary>
        public ushort Size => (ushort)Data.Length;

        /// <summary>
        /// Gets the last real <see cref="ShellItemId"/> or <c>null</c> if it is an empty id.
        /// </summary>
        public ShellItemId? Last
        {
            get
            {
                // This is null when only the terminator is present. Otherwise it is the item just
                // before the terminator.
                if (_list.Count <= 1) return null;
                return _list[_list.Count - 2];
            }
        }

        /// <summary>
        /// Gets a bool indicating whether this pidl is a terminator (empty list).
        /// </summary>
        public bool IsTerminator => _list.Count == 1 && _list[0].IsTerminator;

        public string DebugString => string.Join(@"\", _list.Select(l => l.DebugString));


        /// <summary>
        /// Gets the parent pidl or <c>null</c> if there is no parent.
        /// </summary>
        public ShellItemIdList? Parent => _parent.Value;

        public byte[] Data => _data.Value;

        public bool ContainsKnownId => _containsKnownId.Value;

        private bool GetContainsKnownId()
        {
            return _list.Any(l => l.IsKnown);
        }


        /// <summary>
        /// This drops the last real id and the terminator, and the constructor re-adds a
        /// terminator. A one-item list yields an empty list, and an empty list yields null.
        /// </summary>
        private ShellItemIdList GetParent()
        {
            if (_list.Count > 1)
            {
                return new ShellItemIdList(_list.Take(Count - 2));
            }

            return null;
        }

        /// <summary>
        /// This keeps the last real id and its terminator.
        /// </summary>
        private ShellItemIdList GetRelativeFromParent()
        {
            if (_list.Count > 1)
            {
                return new ShellItemIdList(_list.Skip(Count - 2));
            }

            return null;
        }

        /// <summary>
        /// Any mutation must call this first, because Parent, Data, the hash and ContainsKnownId
        /// are all cached.
        /// </summary>
        protected virtual void ClearCache()
        {
            _parent = new Lazy<ShellItemIdList>(GetParent);
            _relativeFromParent = new Lazy<ShellItemIdList>(GetRelativeFromParent);
            _containsKnownId = new Lazy<bool>(GetContainsKnownId);
            _hashCode = new Lazy<int>(ComputeHashCode);
            _data = new Lazy<byte[]>(GetData);
        }

        /// <summary>
        /// This uses the IEnumerable constructor, so the items are copied but the ShellItemId
        /// instances are shared.
        /// </summary>
        public ShellItemIdList Clone()
        {
            return new ShellItemIdList(this);
        }

        public string? GetFileSystemPath()
        {
            return ShellUtilities.GetFileSystemPath(this);
        }

        internal string GetFileSystemPathDangerous()
        {
            return ShellUtilities.GetFileSystemPathDangerous(this);
        }

        public string GetPath()
        {
            return ShellUtilities.GetPath(this);
        }

        internal string GetPathDangerous()
        {
            return ShellUtilities.GetPathDangerous(this);
        }

        public string GetName(SIGDN designName)
        {
            return ShellUtilities.GetName(this, designName);
        }

        internal string GetNameDangerous(SIGDN designName)
        {
            return ShellUtilities.GetNameDangerous(this, designName);
        }

        /// <summary>
        /// Determines whether this ID list is a child of the specified <paramref name="parent"/>.
        /// </summary>
        /// <param name="parent">The parent to test for parenting.</param>
        /// <returns><c>true</c> if this instance is the the parent or a child of <paramref name="parent"/>; otherwise, <c>false</c>.</returns>
        public bool IsChildOf(ShellItemIdList parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }
            // The parent's ids are compared without its terminator, so an equal list or a child
            // with more ids satisfies this.
            if (parent.Count > Count)
            {
                return false;
            }

            for (int i = 0; i < parent.IdCount; i++)
            {
                if (!parent[i].Equals(this[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets the relative ID list from its parent or <c>null</c> if this instance has no parent.
        /// </summary>
        public ShellItemIdList? RelativeFromParent => _relativeFromParent.Value;

    public int ComparesAsAbsolute(ShellItemIdList? idList, SHCIDS comparison = SHCIDS.SHCIDS_NONE, bool throwOnError = true)
        {
            if (idList == null)
            {
                return 1;
            }

            return Folder.CompareAbsoluteIdLists(this, idList, comparison, throwOnError);
        }

        /// <summary>
        /// Gets this instance as a relative id list to the specified parent <paramref name="parent"/>.
        /// </summary>
        /// <param name="parent">The parent id list to test ancestry.</param>
        /// <returns>This instance as a relative id list to the specified parent <paramref name="parent"/>, or <c>null</c> if <see cref="IsChildOf"/> is <c>false</c>.</returns>
        public ShellItemIdList? GetAsRelativeFrom(ShellItemIdList parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }
            if (parent.Count > Count)
            {
                return null;
            }

            int i;
            // The loop stops at the parent's terminator, so the remaining ids of this list, from
            // that index on, form the result.
            for (i = 0; i < parent.Count; i++)
            {
                if (parent[i].IsTerminator)
                {
                    break;
                }
                if (!parent[i].Equals(this[i]))
                {
                    return null;
                }
            }
            var result = new ShellItemIdList();
            for (; i < Count; i++)
            {
                result.Add(this[i]);
            }
            return result;
        }

        /// <summary>
        /// Adds a range of children to this instance.
        /// </summary>
        /// <param name="child">The child to add.</param>
        public void AddRange(IEnumerable<ShellItemId> child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }
            foreach (var id in child)
            {
                if (id.IsTerminator)
                {
                    continue;
                }
                Add(id);
            }
        }

        /// <summary>
        /// Adds specified child to this instance.
        /// </summary>
        /// <param name="id">The child to add.</param>
        public void Add(ShellItemId id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            // Terminators are ignored so that the list keeps exactly one terminator, at the end.
            if (id.IsTerminator)
            {
                return;
            }

            // The caches are reset before the change so that no stale Data or hash outlives it.
            ClearCache();

            _list.Insert(IdCount, id);
        }

        /// <summary>
        /// Converts to a <see cref="nint"/> / unsafe pointer in unmanaged world.
        /// You must free the pointer using <see cref="Marshal.FreeCoTaskMem"/>.
        /// </summary>
        /// <returns>A <see cref="nint"/> / unsafe pointer.</returns>
        public nint CopyToPointer()
        {
            return CopyToPointer(out _);
        }

        /// <summary>
        /// Converts to a <see cref="nint"/> / unsafe pointer in unmanaged world.
        /// You must free the pointer using <see cref="Marshal.FreeCoTaskMem"/>.
        /// </summary>
        /// <param name="size">Indicates the size of bytes of this instance by copying the pointer.</param>
        /// <returns>A <see cref="nint"/> / unsafe pointer.</returns>
        public virtual nint CopyToPointer(out int size)
        {
            // When Size is 0, no memory is allocated and the caller gets a zero pointer with a
            // size of 0.
            size = 0;
            if (Size == 0) return IntPtr.Zero;
            size = Size;

            var lpPidl = Marshal.AllocCoTaskMem(Size);
            Marshal.Copy(Data, 0, lpPidl, Size);

            return lpPidl;
        }


        public IEnumerator<ShellItemId> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        public override string ToString()
        {
            return IdCount.ToString();
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as ShellItemIdList);
        }

        protected virtual byte[] GetData()
        {
            // The buffer is the sum of the item sizes plus 2 zero bytes for the final terminator.
            // Terminators count 0 toward the sum, so a list with ids of 20 and 12 bytes gives 34.
            var data = new byte[_list.Sum(i => i.Size) + 2];
            int dataOffset = 0;

            // The terminator's bytes are never copied. The last two bytes stay zero from
            // allocation.
            for (int i = 0; i < IdCount; i++)
            {
                var id = _list[i];
                Array.Copy(id.Data, 0, data, dataOffset, id.Size);
                dataOffset += id.Size;
            }

            return data;
        }

        /// <summary>
        /// The hash combines the per-item hashes in order, including the terminator, to match
        /// Equals.
        /// </summary>
        protected virtual int ComputeHashCode()
        {
            var result = 17;
            foreach (var id in _list)
            {
                result = (result * 31) + id.GetHashCode();
            }
            return result;
        }

        public override int GetHashCode()
        {
            return _hashCode.Value;
        }

        public virtual bool Equals(ShellItemIdList? other)
        {
            if (ReferenceEquals(other, null)) return false;


            var thisCount = _list.Count;
            var otherCount = other._list.Count;

            // Item counts include the terminator, so lists with the same ids compare by their
            // elements in order.
            if (thisCount != otherCount)
            {
                return false;
            }

            var otherItems = other._list;

            for (int i = 0; i < thisCount; i++)
            {
                if (!_list[i].Equals(otherItems[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool operator ==(ShellItemIdList? item1, ShellItemIdList? item2)
        {
            if (ReferenceEquals(item1, null))
            {
                return ReferenceEquals(item2, null);
            }
            return item1.Equals(item2);
        }

        public static bool operator !=(ShellItemIdList? item1, ShellItemIdList? item2)
        {
            if (ReferenceEquals(item1, null))
            {
                return !ReferenceEquals(item2, null);
            }
            return !item1.Equals(item2);
        }

        public string ToHexa()
        {
            return ToHexa(null);
        }

        public string ToHexa(string? debugInfo)
        {
            var result = Conversions.ToHexa(Data);
            if (debugInfo != null)
            {
                result = $"{debugInfo}: {result}";
            }
            return result;
        }

        public string ToHexaDump()
        {
            return ToHexaDump(null);
        }

        public virtual string ToHexaDump(string? debugInfo)
        {
            var result = Conversions.ToHexaDump(Data, null);
            if (debugInfo != null)
            {
                result = $"{debugInfo}: {result}";
            }
            return result;
        }


        public void RefreshShellViews()
        {
            RefreshShellViews(RefreshViewsOptions.None);
        }

        public virtual void RefreshShellViews(RefreshViewsOptions options)
        {
            // The full serialized list, including the terminator, is sent to the shared IPC
            // server.
            IpcServer.Default.RefreshShellViews(Data, options);
        }

        public virtual void ResetShellThumbnail()
        {
            IpcServer.Default.ResetShellThumbnail(true, Data);
        }
    }
}
