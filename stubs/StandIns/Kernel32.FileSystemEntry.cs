// Stands in for the kernel32 exports that FileSystemEntry and FileSystemVolume call beyond those of
// the local folder end point (Kernel32.FileSystem.cs, whose handles and volumes these use): reparse
// point data and USN records (DeviceIoControl), attributes by path, renaming and deleting through a
// handle (SetFileInformationByHandle's FileRenameInfo and FileDispositionInfo, reached from there),
// and a volume's mount paths, free space, drive type and device. On the Linux file system: a symbolic
// link is an IO_REPARSE_TAG_SYMLINK reparse point, a directory on which another device is mounted is
// an IO_REPARSE_TAG_MOUNT_POINT one naming that volume, a volume's mount paths and device come from
// /proc/self/mountinfo, and read-only is the lack of the owner's write permission. Linux keeps no
// change journal: a file's USN is its status change time, which grows with each change as a USN does.
// A file marked for deletion is deleted at once rather than when its last handle closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Unix.Native;

namespace StandIns
{
    [StandInFor("kernel32")]
    internal static class Kernel32FileSystemEntry
    {
        private const int ERROR_INVALID_FUNCTION = 1, ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6;
        private const int ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122, ERROR_DIR_NOT_EMPTY = 145, ERROR_ALREADY_EXISTS = 183;
        private const int ERROR_MORE_DATA = 234, ERROR_NOT_A_REPARSE_POINT = 4390;
        private const int FSCTL_GET_REPARSE_POINT = 0x000900A8, FSCTL_READ_FILE_USN_DATA = 0x000900EB;
        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003, IO_REPARSE_TAG_SYMLINK = 0xA000000C;
        private const int SYMLINK_FLAG_RELATIVE = 1;
        private const int FILE_ATTRIBUTE_READONLY = 0x1, FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;
        private const int FileRenameInfo = 3, FileDispositionInfo = 4;
        private const int DRIVE_UNKNOWN = 0, DRIVE_NO_ROOT_DIR = 1, DRIVE_FIXED = 3, DRIVE_REMOTE = 4, DRIVE_CDROM = 5, DRIVE_RAMDISK = 6;
        private const long EpochFileTime = 116444736000000000; // 1970-01-01 as a FILETIME
        private const FilePermissions Write = FilePermissions.S_IWUSR | FilePermissions.S_IWGRP | FilePermissions.S_IWOTH;

        private static T Fail<T>(int error, T result)
        {
            StandIn.SetLastError(error);
            return result;
        }

        private static bool IsDirectory(Stat stat) => (stat.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFDIR;

        private static bool IsLink(Stat stat) => (stat.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFLNK;

        private static bool IsReadOnly(Stat stat) => (stat.st_mode & FilePermissions.S_IWUSR) == 0;

        private sealed class Mount
        {
            public string Path, Type, Source;
            public ulong Device;
        }

        private static List<Mount> Mounts()
        {
            var mounts = new List<Mount>();
            foreach (var line in File.ReadAllLines("/proc/self/mountinfo"))
            {
                var fields = line.Split(' ');
                var dash = Array.IndexOf(fields, "-");
                var path = fields[4].Replace("\\040", " ");
                if (dash < 0 || fields.Length < dash + 3 || Syscall.stat(path, out var stat) != 0)
                    continue;
                mounts.Add(new Mount { Path = path, Type = fields[dash + 1], Source = fields[dash + 2], Device = stat.st_dev });
            }
            return mounts;
        }

        private static Mount MountOfVolume(string volumeName) =>
            Kernel32FileSystem.TryParseVolumeName(volumeName, out var device) ? Mounts().FirstOrDefault(m => m.Device == device) : null;

        // --- reparse points and USN records ---

        private static byte[] ReparseData(string path)
        {
            if (Syscall.lstat(path, out var stat) != 0)
                return null;

            string substituteName, printName;
            uint tag;
            var flags = 0;
            if (IsLink(stat))
            {
                var target = new StringBuilder(4096);
                var length = Syscall.readlink(path, target);
                if (length < 0)
                    return null;
                printName = target.ToString(0, (int)length);
                var relative = !printName.StartsWith("/", StringComparison.Ordinal);
                substituteName = relative ? printName : @"\??\" + printName;
                flags = relative ? SYMLINK_FLAG_RELATIVE : 0;
                tag = IO_REPARSE_TAG_SYMLINK;
            }
            else if (IsDirectory(stat) && path != "/" && Syscall.stat(Path.GetDirectoryName(path.TrimEnd('/')) ?? "/", out var parent) == 0 && parent.st_dev != stat.st_dev)
            {
                // a volume mount point: the volume in the NT namespace, no print name
                substituteName = @"\??\" + Kernel32FileSystem.VolumeNameOf(stat.st_dev).Substring(4);
                printName = string.Empty;
                tag = IO_REPARSE_TAG_MOUNT_POINT;
            }
            else
            {
                return null;
            }

            // REPARSE_DATA_BUFFER: tag, data length, reserved, then the names' offsets and lengths (in bytes,
            // in the path buffer), a symbolic link's flags, and the path buffer (each name null-terminated)
            var names = Encoding.Unicode.GetBytes(substituteName + "\0" + printName + "\0");
            var header = tag == IO_REPARSE_TAG_SYMLINK ? 12 : 8;
            var data = new byte[8 + header + names.Length];
            BitConverter.GetBytes(tag).CopyTo(data, 0);
            BitConverter.GetBytes((ushort)(header + names.Length)).CopyTo(data, 4);
            BitConverter.GetBytes((ushort)0).CopyTo(data, 8);
            BitConverter.GetBytes((ushort)(substituteName.Length * 2)).CopyTo(data, 10);
            BitConverter.GetBytes((ushort)(substituteName.Length * 2 + 2)).CopyTo(data, 12);
            BitConverter.GetBytes((ushort)(printName.Length * 2)).CopyTo(data, 14);
            if (tag == IO_REPARSE_TAG_SYMLINK)
            {
                BitConverter.GetBytes(flags).CopyTo(data, 16);
            }
            names.CopyTo(data, 8 + header);
            return data;
        }

        // USN_RECORD_V2 of the file the path names
        private static byte[] UsnRecord(string path)
        {
            if (Syscall.stat(path, out var stat) != 0 || Syscall.stat(Path.GetDirectoryName(path) ?? "/", out var parent) != 0)
                return null;

            var name = Path.GetFileName(path);
            var record = new byte[(60 + name.Length * 2 + 7) & ~7];
            var changeTime = EpochFileTime + stat.st_ctime * 10000000 + stat.st_ctime_nsec / 100;
            var attributes = (IsDirectory(stat) ? FILE_ATTRIBUTE_DIRECTORY : 0) | (IsReadOnly(stat) ? FILE_ATTRIBUTE_READONLY : 0);
            BitConverter.GetBytes(record.Length).CopyTo(record, 0);
            BitConverter.GetBytes((ushort)2).CopyTo(record, 4);       // major version
            BitConverter.GetBytes(Kernel32FileSystem.FileId(path, stat, true)).CopyTo(record, 8);     // file reference number
            BitConverter.GetBytes(Kernel32FileSystem.FileId(Path.GetDirectoryName(path) ?? "/", parent, true)).CopyTo(record, 16);  // parent's
            BitConverter.GetBytes(changeTime).CopyTo(record, 24);     // USN
            BitConverter.GetBytes(changeTime).CopyTo(record, 32);     // time stamp
            BitConverter.GetBytes(attributes == 0 ? FILE_ATTRIBUTE_NORMAL : attributes).CopyTo(record, 52);
            BitConverter.GetBytes((ushort)(name.Length * 2)).CopyTo(record, 56);
            BitConverter.GetBytes((ushort)60).CopyTo(record, 58);
            Encoding.Unicode.GetBytes(name).CopyTo(record, 60);
            return record;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool DeviceIoControlFn(IntPtr device, int controlCode, IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

        private static readonly DeviceIoControlFn DeviceIoControl = (IntPtr device, int controlCode, IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped) =>
        {
            bytesReturned = 0;
            var path = Kernel32FileSystem.PathOf(device);
            if (path == null)
                return Fail(ERROR_INVALID_HANDLE, false);

            byte[] data;
            switch (controlCode)
            {
                case FSCTL_GET_REPARSE_POINT:
                    data = ReparseData(path);
                    if (data == null)
                        return Fail(ERROR_NOT_A_REPARSE_POINT, false);
                    break;
                case FSCTL_READ_FILE_USN_DATA:
                    data = UsnRecord(path);
                    if (data == null)
                        return Fail(ERROR_FILE_NOT_FOUND, false);
                    break;
                default:
                    return Fail(ERROR_INVALID_FUNCTION, false);
            }

            if (outBuffer == IntPtr.Zero || outBufferSize < data.Length)
                return Fail(ERROR_INSUFFICIENT_BUFFER, false);
            Marshal.Copy(data, 0, outBuffer, data.Length);
            bytesReturned = data.Length;
            return true;
        };

        // --- attributes, renaming and deleting ---

        // Only read-only has a Linux form; the other attributes are left as they are.
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate bool SetFileAttributesFn(string fileName, int attributes);

        private static readonly SetFileAttributesFn SetFileAttributes = (fileName, attributes) =>
        {
            var path = Paths.ToLinux(fileName ?? string.Empty);
            if (Syscall.stat(path, out var stat) != 0)
                return Fail(ERROR_FILE_NOT_FOUND, false);
            var mode = (attributes & FILE_ATTRIBUTE_READONLY) != 0 ? stat.st_mode & ~Write : stat.st_mode | FilePermissions.S_IWUSR;
            if (mode != stat.st_mode && Syscall.chmod(path, mode & FilePermissions.ALLPERMS) != 0)
                return Fail(ERROR_ACCESS_DENIED, false);
            return true;
        };

        /// <summary>
        /// SetFileInformationByHandle's FileRenameInfo (FILE_RENAME_INFO: ReplaceIfExists, RootDirectory, FileNameLength, FileName)
        /// and FileDispositionInfo (FILE_DISPOSITION_INFO: DeleteFile) for the handle opened on <paramref name="path"/>.
        /// </summary>
        internal static bool RenameOrDelete(string path, Action<string> setPath, int informationClass, IntPtr info, int size)
        {
            if (Syscall.lstat(path, out var stat) != 0)
                return Fail(ERROR_FILE_NOT_FOUND, false);

            if (informationClass == FileDispositionInfo)
            {
                if (size < 1 || Marshal.ReadByte(info) == 0)
                    return size >= 1 || Fail(ERROR_INVALID_PARAMETER, false);
                // as on Windows, a read-only file is not deleted
                if (!IsLink(stat) && IsReadOnly(stat))
                    return Fail(ERROR_ACCESS_DENIED, false);
                if (IsDirectory(stat) && Directory.EnumerateFileSystemEntries(path).Any())
                    return Fail(ERROR_DIR_NOT_EMPTY, false);
                return (IsDirectory(stat) ? Syscall.rmdir(path) : Syscall.unlink(path)) == 0 || Fail(ERROR_ACCESS_DENIED, false);
            }

            var nameLength = size >= 20 ? Marshal.ReadInt32(info, 16) : -1;
            if (nameLength <= 0 || size < 20 + nameLength)
                return Fail(ERROR_INVALID_PARAMETER, false);
            var replace = Marshal.ReadByte(info) != 0;
            var root = Marshal.ReadIntPtr(info, 8);
            var name = Marshal.PtrToStringUni(info + 20, nameLength / 2);
            string destination;
            if (root != IntPtr.Zero)
            {
                var rootPath = Kernel32FileSystem.PathOf(root);
                if (rootPath == null)
                    return Fail(ERROR_INVALID_HANDLE, false);
                destination = Path.Combine(rootPath, Paths.ToLinux(name));
            }
            else
            {
                // a name alone renames in the same folder
                destination = name.IndexOfAny(new[] { '\\', '/' }) < 0 ? Path.Combine(Path.GetDirectoryName(path) ?? "/", name) : Paths.ToLinux(name);
            }

            if (destination != path && Syscall.lstat(destination, out var existing) == 0)
            {
                if (!replace)
                    return Fail(ERROR_ALREADY_EXISTS, false);
                if (IsDirectory(existing))
                    return Fail(ERROR_ACCESS_DENIED, false);
            }
            if (Syscall.rename(path, destination) != 0)
                return Fail(Stdlib.GetLastError() == Errno.ENOENT ? ERROR_PATH_NOT_FOUND : ERROR_ACCESS_DENIED, false);
            setPath(destination);
            Kernel32FileSystem.Remember(destination); // found again by its id
            return true;
        }

        // --- volumes ---

        // the paths the volume is mounted on, each ending with a separator, each null-terminated, then a null
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate bool GetVolumePathNamesForVolumeNameFn(string volumeName, IntPtr volumePathNames, int bufferLength, out int returnLength);

        private static readonly GetVolumePathNamesForVolumeNameFn GetVolumePathNamesForVolumeName = (string volumeName, IntPtr volumePathNames, int bufferLength, out int returnLength) =>
        {
            returnLength = 0;
            if (volumeName == null || !Kernel32FileSystem.TryParseVolumeName(volumeName, out var device))
                return Fail(ERROR_INVALID_PARAMETER, false);
            var paths = Mounts().Where(m => m.Device == device).Select(m => m.Path.EndsWith("/", StringComparison.Ordinal) ? m.Path : m.Path + "/").Distinct();
            var list = string.Concat(paths.Select(p => p + "\0")) + "\0";
            returnLength = list.Length;
            if (volumePathNames == IntPtr.Zero || bufferLength < list.Length)
                return Fail(ERROR_MORE_DATA, false);
            Marshal.Copy(list.ToCharArray(), 0, volumePathNames, list.Length);
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate bool GetDiskFreeSpaceExFn(string directoryName, out ulong freeBytesAvailableToCaller, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);

        private static readonly GetDiskFreeSpaceExFn GetDiskFreeSpaceEx = (string directoryName, out ulong available, out ulong total, out ulong free) =>
        {
            available = total = free = 0;
            var path = directoryName == null ? Environment.CurrentDirectory : MountOfVolume(directoryName)?.Path ?? Paths.ToLinux(directoryName);
            if (Syscall.statvfs(path, out var s) != 0)
                return Fail(ERROR_PATH_NOT_FOUND, false);
            available = s.f_bavail * s.f_frsize;
            total = s.f_blocks * s.f_frsize;
            free = s.f_bfree * s.f_frsize;
            return true;
        };

        // a volume's root (its GUID path or a path it is mounted on), typed by its file system
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int GetDriveTypeFn(string rootPathName);

        private static readonly GetDriveTypeFn GetDriveType = rootPathName =>
        {
            var mounts = Mounts();
            var mount = rootPathName == null ? null : MountOfVolume(rootPathName);
            if (mount == null && rootPathName != null)
            {
                var path = Paths.ToLinux(rootPathName);
                mount = mounts.LastOrDefault(m => m.Path == path);
            }
            if (mount == null)
                return DRIVE_NO_ROOT_DIR;
            switch (mount.Type)
            {
                case "ext2": case "ext3": case "ext4": case "xfs": case "btrfs": case "zfs": case "f2fs": case "overlay": case "vfat": case "exfat": case "ntfs": case "fuseblk":
                    return DRIVE_FIXED;
                case "nfs": case "nfs4": case "cifs": case "smb3": case "9p": case "fuse.sshfs":
                    return DRIVE_REMOTE;
                case "iso9660": case "udf":
                    return DRIVE_CDROM;
                case "tmpfs": case "ramfs":
                    return DRIVE_RAMDISK;
                default:
                    return DRIVE_UNKNOWN;
            }
        };

        // "Volume{GUID}" gives the device the volume is mounted from (the mount's source), then a second null
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int QueryDosDeviceFn(string deviceName, IntPtr targetPath, int max);

        private static readonly QueryDosDeviceFn QueryDosDevice = (deviceName, targetPath, max) =>
        {
            var mount = deviceName == null ? null : MountOfVolume(@"\\?\" + deviceName + @"\");
            if (mount == null)
                return Fail(ERROR_FILE_NOT_FOUND, 0);
            var list = mount.Source + "\0\0";
            if (max < list.Length)
                return Fail(ERROR_INSUFFICIENT_BUFFER, 0);
            Marshal.Copy(list.ToCharArray(), 0, targetPath, list.Length);
            return list.Length;
        };
    }
}
