using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ShellN

{
    /// <summary>
    /// Creates a pointer to a [Marshal.AllocCoTaskMem] allocated memory.
    /// To respect COM compatibility, some data types need to be marshaled to that type of memory,
    /// this utility class provides this to the managed code.
    /// </summary>
    internal class ComMemory : IDisposable
    {
        /// <summary>
        /// Holds the COM-allocated block this instance owns. Zero means nothing was allocated or
        /// the block has been freed. Dispose frees whatever pointer is held here, including one
        /// handed over through the IntPtr constructor or Replace.
        /// </summary>
        private IntPtr _pointer;

        /// <summary>
        /// Creates a new instance of the class allocating memory in the process for the specified size and type.
        /// </summary>
        /// <param name="structure">Structure to marshal. The arguments can be a string, some byte array, some structure array or a structure. If null the structure won't be created in memory</param>
        /// <exception cref="ArgumentException">If the structure is an array with more than one dimension.</exception>
        public ComMemory(object structure)
        {
            // A null structure allocates nothing: the pointer and Size both stay zero, and Pointer
            // returns IntPtr.Zero without throwing.
            if (structure != null)
            {
                // copy a byte array to unmanaged memory
                if (structure is byte[] arr)
                {
                    // Byte arrays are tested before the general Array case so they are copied as
                    // raw bytes in one block rather than marshaled element by element.
                    Size = arr.Length;
                    _pointer = Marshal.AllocCoTaskMem(Size);
                    Marshal.Copy(arr, 0, _pointer, Size);
                    return;
                }
                // copy an unmanaged structure array
                if (structure is Array arr2)
                {
                    // Only single-dimension arrays can be laid out as one contiguous block of
                    // elements.
                    if (arr2.Rank != 1)
                    {
                        throw new ArgumentException(null, nameof(structure));
                    }
                    var elementType = arr2.GetType().GetElementType();
                    // Elements are packed back to back using their marshaled size. For example, 3
                    // elements of 8 bytes give Size 24, with elements at offsets 0, 8 and 16.
                    var elementSize = Marshal.SizeOf(elementType);

                    var length = arr2.GetLength(0);
                    Size = elementSize * length;
                    _pointer = Marshal.AllocCoTaskMem(Size);
                    for (var i = 0; i < length; i++)
                    {
                        var element = arr2.GetValue(i);
                        // fDeleteOld is false because the block was just allocated and holds no
                        // previous structure to release.
                        Marshal.StructureToPtr(element, (IntPtr)_pointer + i * elementSize, false);
                    }
                    return;
                }
                // copy the specified string to unmanaged memory
                if (structure is string str)
                {
                    // Size counts UTF-16 characters plus the terminating null. For example, "abc"
                    // gives (3 + 1) * 2 = 8 bytes.
                    Size = (str.Length + 1) * 2;
                    _pointer = Marshal.StringToCoTaskMemUni(str);
                    return;
                }
                // copy the structure to unmanaged memory
                Size = Marshal.SizeOf(structure);
                _pointer = Marshal.AllocCoTaskMem(Size);
                Marshal.StructureToPtr(structure, _pointer, false);
            }
        }

        /// <summary>
        /// Allocates a specified number of bytes from the heap using COM allocator.
        /// </summary>
        /// <param name="size">The number of bytes to be allocated.</param>
        public ComMemory(uint size) : this((int)size) { }

        /// <summary>
        /// Allocates a specified number of bytes from the heap using COM allocator.
        /// </summary>
        /// <param name="size">The number of bytes to be allocated.</param>
        public ComMemory(int size)
        {
            Size = size;
            // A size of zero allocates nothing and leaves the pointer zero.
            if (size > 0)
            {
                _pointer = Marshal.AllocCoTaskMem(size);
            }
        }

        /// <summary>
        /// Creates an instance of the class referencing the specified pointer.
        /// </summary>
        /// <param name="pointer">The pointer to store initially</param>
        /// <param name="size">The number of bytes handled by the allocation</param>
        public ComMemory(IntPtr pointer, int size = 0)
        {
            // The instance takes ownership of the pointer. Dispose releases it with FreeCoTaskMem,
            // so the pointer must come from the COM task allocator.
            Replace(pointer, size);
        }

        /// <summary>
        /// Gets the number of bytes handled by the allocation.
        /// </summary>
        public int Size { get; protected set; }

        public IntPtr Pointer
        {
            get
            {
                var ptr = _pointer;
                // Dispose zeroes the pointer but keeps Size. A zero pointer with a nonzero Size
                // therefore means the memory was freed, while zero with Size 0 is the empty case.
                if (ptr == IntPtr.Zero && Size != 0)
                {
                    throw new ObjectDisposedException(nameof(Pointer));
                }
                return ptr;
            }
        }

        /// <summary>
        /// Returns a copy of the data present in the described structure.
        /// </summary>
        /// <typeparam name="T">Type of the structure that have to be marshaled</typeparam>
        /// <returns>A copy of the data present in the described structure.</returns>
        public T ToStructure<T>() => Marshal.PtrToStructure<T>(Pointer);

        /// <summary>
        /// Returns a copy of the data present in the described structure.
        /// </summary>
        /// <returns>A copy of the data present in the described structure.</returns>
        public byte[] ToArray()
        {
            var arr = new byte[Size];
            Marshal.Copy(Pointer, arr, 0, arr.Length);
            return arr;
        }

        /// <summary>
        /// Marshals data from a managed structure of the specified type to the data structure described by the instance of the class.
        /// </summary>
        /// <param name="structure">The structure that has to be marshaled</param>
        public virtual void Replace(object structure)
        {
            // Writes over the existing block in place. The structure's marshaled size must not
            // exceed Size, and the old contents are not released first.
            Marshal.StructureToPtr(structure, _pointer, false);
        }

        /// <summary>
        /// Sets a new value to the pointer described by the class.
        /// </summary>
        /// <param name="pointer">The new pointer that will be referenced by the instance of the class</param>
        /// <param name="size">The number of bytes handled by the allocation</param>
        public void Replace(IntPtr pointer, uint size) => Replace(pointer, (int)size);

        /// <summary>
        /// Sets a new value to the pointer described by the class.
        /// </summary>
        /// <param name="pointer">The new pointer that will be referenced by the instance of the class</param>
        /// <param name="size">The number of bytes handled by the allocation</param>
        public virtual void Replace(IntPtr pointer, int size)
        {
            // The previous pointer is not freed here. From now on the instance owns the new
            // pointer and will free it on Dispose.
            _pointer = pointer;
            Size = size;
        }

        /// <summary>
        /// Frees the memory referenced by the specified pointer using the COM allocator
        /// and sets the pointer to zero.
        /// </summary>
        /// <param name="ptr">The reference to the data structure that we have to free</param>
        public static void Free(ref IntPtr ptr)
        {
            // Interlocked.Exchange clears the caller's variable before freeing. Repeated or
            // concurrent calls on the same variable therefore free the block only once.
            var ptr2 = Interlocked.Exchange(ref ptr, IntPtr.Zero);
            if (ptr2 == IntPtr.Zero) return;
            Marshal.FreeCoTaskMem(ptr2);
        }

        /// <summary>
        /// The caller owns the returned block and must release it, for example with Free.
        /// </summary>
        public static IntPtr AllocAndCopy(object structure)
        {
            IntPtr ptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(structure));
            Marshal.StructureToPtr(structure, ptr, false);
            return ptr;
        }

        /// <summary>
        /// disposing is ignored: the finalizer and Dispose take the same path, since the only
        /// resource is unmanaged memory.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            var ptr = Interlocked.Exchange(ref _pointer, IntPtr.Zero);
            if (ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptr);
        }

        /// <summary>
        /// The finalizer for the instance of the class
        /// </summary>
        ~ComMemory() => Dispose(false);

        /// <summary>
        /// The method releases the memory occupied by the pointer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// The generic alternative to the [ComMemory] class.
    /// </summary>
    /// <typeparam name="T">The type of marshaled data structure</typeparam>
    internal class ComMemory<T> : ComMemory
    {
        /// <summary>
        /// Marshals the structure the same way as the object constructor of the base class.
        /// </summary>
        public ComMemory(T structure) : base(structure) { }

        /// <summary>
        /// Returns a copy of the data present in the described structure of the specified type.
        /// </summary>
        /// <returns>A copy of the data present in the described structure.</returns>
        public new T ToStructure() => Marshal.PtrToStructure<T>(Pointer);
    }
}
