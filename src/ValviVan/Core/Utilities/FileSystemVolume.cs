using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Represents a file system volume.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A volume represents a disk volume or the file system that corresponds to a disk volume,
    /// or it represents any non-disk volume, such as a virtual disk or a CD-ROM drive.
    /// <see cref="FileSystemVolume"/> encapsulates information about the volume and provides
    /// methods that support enumerating volumes on a system.
    /// </para>
    /// <para>
    /// References:
    /// <list type="bullet">
    /// <item><description>
    /// <a href="https://docs.microsoft.com/en-us/windows/win32/fileio/displaying-volume-paths">Displaying Volume Paths.</a>
    /// </description></item>
    /// <item><description>
    /// <a href="https://docs.microsoft.com/en-us/windows/win32/api/fileapi/nf-fileapi-findfirstvolumew">FindFirstVolumeW function.</a>
    /// </description></item>
    /// </list>
    /// </para>
    /// </remarks>
    public sealed class FileSystemVolume
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemVolume"/> class.
        /// </summary>
        /// <param name="volumeGuid">The globally unique identifier for the volume.</param>
        /// <param name="throwOnError">Specifies whether errors should be reported.</param>
        private FileSystemVolume(string volumeGuid, bool throwOnError)
        {
            // The lazy members are created before any early return, so DeviceName, PathNames and
            // the free-space properties still work when GetVolumeInformation fails and the
            // constructor returns early.
            _pathNames = new Lazy<string[]>(GetPathNames);
            _deviceName = new Lazy<string>(GetDeviceName);
            // throwOnError is captured here, so a GetDiskFreeSpaceEx failure is reported or
            // swallowed on first access to a free-space property, not at construction.
            _freeSpace = new Lazy<Tuple<ulong, ulong, ulong>>(() => GetFreeSpace(throwOnError));

            Guid = volumeGuid;

            // The capacity is passed as the buffer size in characters, so both buffers allow
            // MAX_PATH characters plus the terminating null.
            var volumeNameBuffer = new StringBuilder(MAX_PATH + 1);
            var fileSystemNameBuffer = new StringBuilder(MAX_PATH + 1);

            if (!GetVolumeInformation(Guid, volumeNameBuffer, volumeNameBuffer.Capacity, out int serialNumber, out int maximumComponentLength, out FileSystemVolumeFlags flags, fileSystemNameBuffer, fileSystemNameBuffer.Capacity))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // With throwOnError false, the instance keeps Name and FileSystemName null and
                // SerialNumber, MaximumComponentLength and Flags zero. Callers cannot tell such a
                // volume from one that really reports zero values.
                return; // Some volumes cannot be accessed (empty drive, protected system folders)
            }

            Name = volumeNameBuffer.ToString();
            SerialNumber = serialNumber;
            MaximumComponentLength = maximumComponentLength;
            Flags = flags;
            FileSystemName = fileSystemNameBuffer.ToString();
        }

        /// <summary>
        /// Volume GUID paths returned by FindFirstVolume and FindNextVolume start with this prefix.
        /// GetDeviceName strips it before calling QueryDosDevice.
        /// </summary>
        internal const string _prefix = @"\\?\";
        private readonly Lazy<string[]> _pathNames;
        private readonly Lazy<string> _deviceName;
        private readonly Lazy<Tuple<ulong, ulong, ulong>> _freeSpace;
        #region Windows API

        const int ERROR_NO_MORE_FILES = 18;
        const int MAX_PATH = 260;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindFirstVolume(StringBuilder lpszVolumeName, int cchBufferLength);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool FindNextVolume(IntPtr hFindVolume, StringBuilder lpszVolumeName, int cchBufferLength);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FindVolumeClose(IntPtr hFindVolume);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumePathNamesForVolumeName(string lpszVolumeName, string lpszVolumePathNames, int cchBufferLength, out int lpcchReturnLength);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize,
           out int lpVolumeSerialNumber, out int lpMaximumComponentLength, out FileSystemVolumeFlags lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailableToCaller, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern DriveType GetDriveType(string drive);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        #endregion

        /// <summary>
        /// Gets a string representation of the volume GUID.
        /// </summary>
        /// <returns>
        /// The path to the mounted volume.
        /// </returns>
        public override string ToString() => Guid;

        /// <summary>
        /// Gets the volume's globally unique identifier (GUID).
        /// </summary>
        public string Guid { get; }

        /// <summary>
        /// Gets the drive name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the file system name; for example, FAT or NTFS.
        /// </summary>
        public string FileSystemName { get; }

        /// <summary>
        /// Gets the serial number of the volume.
        /// </summary>
        public int SerialNumber { get; }

        /// <summary>
        /// Gets the maximum allowable component length, in TCHARs.
        /// </summary>
        public int MaximumComponentLength { get; }

        /// <summary>
        /// Gets flags describing the volume.
        /// </summary>
        public FileSystemVolumeFlags Flags { get; }

        /// <summary>
        /// Gets the MS-DOS device name of the volume.
        /// </summary>
        public string DeviceName => _deviceName.Value;

        /// <summary>
        /// Gets the paths in which the volume is mounted.
        /// </summary>
        public string[] PathNames => _pathNames.Value;

        /// <summary>
        /// Gets the total number, in bytes, of free bytes on the disk that are available to the user associated with the calling thread.
        /// </summary>
        public ulong FreeBytesAvailableToCaller => _freeSpace.Value.Item1;

        /// <summary>
        /// Gets the total number, in bytes, of bytes on the disk.
        /// </summary>
        public ulong TotalNumberOfBytes => _freeSpace.Value.Item2;

        /// <summary>
        /// Gets the total number, in bytes, of free bytes on the disk.
        /// </summary>
        public ulong TotalNumberOfFreeBytes => _freeSpace.Value.Item3;

        /// <summary>
        /// Gets the type of volume media.
        /// </summary>
        public DriveType DriveType => GetDriveType(Guid);

        /// <summary>
        /// Gets a list of logical drive paths for the given volume.
        /// </summary>
        public IEnumerable<string> LogicalDrives => this.PathNames.Where(s => s.Length > 0);

        /// <summary>
        /// Returns the file system volumes that exist in the specified directory structure.
        /// </summary>
        /// <param name="throwOnError">true to throw an exception that corresponds to the last Windows error if an error occurs; otherwise, false to skip the current volume.</param>
        /// <returns>
        /// A collection of <see cref="FileSystemVolume"/> objects.
        /// </returns>
        public static IEnumerable<FileSystemVolume> EnumerateAll(bool throwOnError = true)
        {
            // The same StringBuilder is reused for every volume. Each constructor call copies it
            // with ToString before FindNextVolume overwrites it.
            var name = new StringBuilder(256);
            // The length 256 must match the StringBuilder capacity, or the API could write past
            // the buffer.
            IntPtr handle = FindFirstVolume(name, 256);
            if (handle == FileSystemEntry.INVALID_HANDLE_VALUE)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // This is an iterator, so the finally block runs when enumeration ends or the caller
            // disposes the enumerator. A consumer that stops early without disposing leaks the
            // find handle.
            try
            {
                do
                {
                    yield return new FileSystemVolume(name.ToString(), throwOnError);
                }
                while (FindNextVolume(handle, name, 256));

                // FindNextVolume returning false is normal at the end of the list. Only an error
                // other than ERROR_NO_MORE_FILES is thrown.
                int lastError = Marshal.GetLastWin32Error();
                if (lastError != ERROR_NO_MORE_FILES)
                {
                    throw new Win32Exception(lastError);
                }
            }
            finally
            {
                FindVolumeClose(handle);
            }
        }

        /// <summary>
        /// Retrieves free space information for a volume.
        /// </summary>
        /// <param name="throwOnError">true to throw an exception that corresponds to the last Windows error if an error occurs; otherwise, false to skip the current volume.</param>
        /// <returns>
        /// A tuple containing free space information.
        /// </returns>
        private Tuple<ulong, ulong, ulong> GetFreeSpace(bool throwOnError)
        {
            ulong freeBytesAvailableToCaller;
            ulong totalNumberOfBytes;
            ulong totalNumberOfFreeBytes;

            // When the call fails and throwOnError is false, the out values are whatever the call
            // left in them. The tuple is still cached and returned.
            if (!GetDiskFreeSpaceEx(Guid, out freeBytesAvailableToCaller, out totalNumberOfBytes, out totalNumberOfFreeBytes))
            {
                if (throwOnError)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Some volumes cannot be accessed (empty drive, protected system folders)
            }

            return new Tuple<ulong, ulong, ulong>(freeBytesAvailableToCaller, totalNumberOfBytes, totalNumberOfFreeBytes);
        }

        /// <summary>
        /// Retrieves MS-DOS device name for a volume.
        /// </summary>
        /// <returns>
        /// MS-DOS device name.
        /// </returns>
        private string GetDeviceName()
        {
            // Without the \\?\ prefix there is no name QueryDosDevice accepts, so null means no
            // device name rather than an error.
            if (!Guid.StartsWith(_prefix))
            {
                return null;
            }

            string volumeName = Guid.Substring(_prefix.Length);
            // QueryDosDevice rejects a trailing backslash. For example, \\?\Volume{...}\ becomes
            // Volume{...}.
            if (volumeName.EndsWith(@"\"))
            {
                volumeName = volumeName.Substring(0, volumeName.Length - 1);
            }

            var result = new StringBuilder(MAX_PATH + 1);
            // Unlike the constructor, this always throws on failure and does not honour
            // throwOnError.
            if (QueryDosDevice(volumeName, result, result.Capacity) == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return result.ToString();
        }

        /// <summary>
        /// Retrieves all paths in which the volume is mounted.
        /// </summary>
        /// <exception cref="Win32Exception">An attempt to retrieve path names failed.</exception>
        /// <returns>
        /// A collection of path names.
        /// </returns>
        private string[] GetPathNames()
        {
            int bufferLength;
            // The first call, with a null buffer, only asks for the required length in characters.
            // A zero length is treated as failure.
            GetVolumePathNamesForVolumeName(Guid, null, 0, out bufferLength);
            if (bufferLength == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The string is used as a writable native buffer of bufferLength null characters.
            var names = new string('\0', bufferLength);
            int totalLength;
            // The returned list holds null-terminated paths followed by an extra null.
            if (!GetVolumePathNamesForVolumeName(Guid, names, names.Length + 1, out totalLength))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Expected multiple paths in string "\0\0"
            return names.Split(new char[] { '\0' });
        }
    }
}
