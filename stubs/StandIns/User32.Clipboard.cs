// Stands in for the clipboard formats and global memory that data objects use: user32's
// RegisterClipboardFormat and GetClipboardFormatName (ClipboardFormats.cs), kernel32's GlobalLock,
// GlobalUnlock and GlobalSize over fixed memory (Marshal.AllocHGlobal's, as LocalAlloc's on Windows: the
// handle is the pointer; the size is the one asked for, recorded for the stand-ins' blocks here and
// for the runtime's by interop.c's allocation tracking), and ole32's ReleaseStgMedium.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace StandIns
{
    [StandInFor("user32")]
    internal static class User32Clipboard
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int RegisterClipboardFormatFn(string format);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetClipboardFormatNameFn(int format, IntPtr name, int max);

        private static readonly RegisterClipboardFormatFn RegisterClipboardFormat = ClipboardFormats.Register;

        // the name's characters that fit in max - 1, then a terminator; 0 for a format that has no name
        private static readonly GetClipboardFormatNameFn GetClipboardFormatName = (format, buffer, max) =>
        {
            var name = ClipboardFormats.Name(format);
            if (name == null || buffer == IntPtr.Zero || max <= 0)
                return 0;

            var length = Math.Min(name.Length, max - 1);
            Marshal.Copy(name.ToCharArray(), 0, buffer, length);
            Marshal.WriteInt16(buffer, 2 * length, 0);
            return length;
        };
    }

    [StandInFor("kernel32")]
    internal static class Kernel32Global
    {
        private static readonly Dictionary<IntPtr, int> _sizes = new Dictionary<IntPtr, int>();

        [DllImport("standininterop")]
        private static extern int StandInTrackAllocations();

        [DllImport("standininterop")]
        private static extern IntPtr StandInAllocationSize(IntPtr pointer);

        [DllImport("libc")]
        private static extern UIntPtr malloc_usable_size(IntPtr pointer);

        // the runtime's blocks allocated from now on have their size recorded
        static Kernel32Global() => StandInTrackAllocations();

        /// <summary>A new block holding <paramref name="bytes"/> (an HGLOBAL handed to a caller, who frees it).</summary>
        public static IntPtr Alloc(byte[] bytes)
        {
            var block = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, block, bytes.Length);
            lock (_sizes)
            {
                _sizes[block] = bytes.Length;
            }
            return block;
        }

        public static void Free(IntPtr block)
        {
            lock (_sizes)
            {
                _sizes.Remove(block);
            }
            Marshal.FreeHGlobal(block);
        }

        public static int Size(IntPtr block)
        {
            if (block == IntPtr.Zero)
                return 0;

            lock (_sizes)
            {
                if (_sizes.TryGetValue(block, out var size))
                    return size;
            }
            var asked = (int)StandInAllocationSize(block);
            return asked >= 0 ? asked : (int)malloc_usable_size(block); // a block older than the tracking
        }

        /// <summary>A copy of a block's bytes.</summary>
        public static byte[] Read(IntPtr block)
        {
            var bytes = new byte[Size(block)];
            Marshal.Copy(block, bytes, 0, bytes.Length);
            return bytes;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate IntPtr HandleFn(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool UnlockFn(IntPtr handle);

        private static readonly HandleFn GlobalLock = handle => handle;
        private static readonly UnlockFn GlobalUnlock = handle => false; // fixed memory holds no lock count
        private static readonly HandleFn GlobalSize = handle => new IntPtr(Size(handle));
    }

    [StandInFor("ole32")]
    internal static class Ole32StgMedium
    {
        private const int TYMED_HGLOBAL = 1, TYMED_ISTREAM = 4, TYMED_ISTORAGE = 8;

        // a STGMEDIUM's fields where the runtime marshals ComTypes.STGMEDIUM (Mono declares pUnkForRelease first)
        internal static readonly int Tymed = Marshal.OffsetOf<STGMEDIUM>(nameof(STGMEDIUM.tymed)).ToInt32();
        internal static readonly int Handle = Marshal.OffsetOf<STGMEDIUM>(nameof(STGMEDIUM.unionmember)).ToInt32();
        internal static readonly int Owner = Marshal.OffsetOf<STGMEDIUM>(nameof(STGMEDIUM.pUnkForRelease)).ToInt32();

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate void ReleaseStgMediumFn(IntPtr medium);

        // the medium's owner (pUnkForRelease) is released if it has one, else the medium itself is freed
        internal static readonly ReleaseStgMediumFn ReleaseStgMedium = medium =>
        {
            var tymed = Marshal.ReadInt32(medium, Tymed);
            var handle = Marshal.ReadIntPtr(medium, Handle);
            var owner = Marshal.ReadIntPtr(medium, Owner);
            if (owner != IntPtr.Zero)
            {
                Marshal.Release(owner);
            }
            else if (handle != IntPtr.Zero && tymed == TYMED_HGLOBAL)
            {
                Kernel32Global.Free(handle);
            }
            else if (handle != IntPtr.Zero && (tymed == TYMED_ISTREAM || tymed == TYMED_ISTORAGE))
            {
                Marshal.Release(handle);
            }
            Marshal.WriteInt32(medium, Tymed, 0); // TYMED_NULL
            Marshal.WriteIntPtr(medium, Handle, IntPtr.Zero);
            Marshal.WriteIntPtr(medium, Owner, IntPtr.Zero);
        };
    }
}
