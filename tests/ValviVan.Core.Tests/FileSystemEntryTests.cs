/*
 * Tests FileSystemEntry and FileSystemVolume: finding, renaming, changing the attributes of and
 * deleting entries by volume GUID plus file id, renaming by path, enumerating volumes with their
 * space figures, and reading symbolic links, mount points and USNs. GetIdWithVolumeGuid turns a
 * path into the (volume, id) pair that the ById calls take. Each test uses its own temp folder;
 * Dispose first resets the attributes of every file so that a read-only file left by a test does
 * not stop the recursive delete.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ValviVan.Core.Utilities;
using Xunit;

namespace ValviVan.Core.Tests
{
    public sealed class FileSystemEntryTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "FileSystemEntryTests-" + Guid.NewGuid().ToString("N"));

        public FileSystemEntryTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            foreach (var file in Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// symlink from libc creates the link that the reparse-point test reads back; it returns 0
        /// on success.
        /// </summary>
        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        private string NewFile(string name, string text = "content")
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void EntriesAreFoundRenamedProtectedAndDeletedById()
        {
            var path = NewFile("a.txt");
            var (volume, id) = FileSystemEntry.GetIdWithVolumeGuid(path);

            var entry = FileSystemEntry.FromId(volume, id);
            Assert.Equal(path, entry.FullName);
            // The size is 7 because NewFile writes its default text "content", seven characters.
            Assert.Equal(7, entry.Size);

            // The id stays the same across the rename, so looking it up again finds the new name.
            Assert.True(FileSystemEntry.RenameById(volume, id, "b.txt"));
            Assert.False(File.Exists(path));
            Assert.Equal(Path.Combine(_folder, "b.txt"), FileSystemEntry.FromId(volume, id).FullName);

            FileSystemEntry.SetAttributesById(volume, id, FileAttributes.ReadOnly);
            Assert.True(FileSystemEntry.GetAttributesById(volume, id).HasFlag(FileAttributes.ReadOnly));
            // a read-only entry is only deleted when unprotected first
            Assert.Equal(5, Assert.Throws<Win32Exception>(() => FileSystemEntry.DeleteById(volume, id)).NativeErrorCode);
            // The same delete succeeds when unprotect is true.
            Assert.True(FileSystemEntry.DeleteById(volume, id, unprotect: true));
            Assert.False(FileSystemEntry.ExistsById(volume, id));
        }

        [Fact]
        public void AnUnknownIdIsAMissingPath()
        {
            var (volume, _) = FileSystemEntry.GetIdWithVolumeGuid(_folder);

            // An id made up for the test and held by no file throws with this native code by
            // default; with false as the third argument the lookup returns null instead.
            Assert.Equal(3, Assert.Throws<Win32Exception>(() => FileSystemEntry.FromId(volume, new Guid(0x7FFFFFF0, 0, 0, new byte[8]))).NativeErrorCode);
            Assert.Null(FileSystemEntry.FromId(volume, new Guid(0x7FFFFFF0, 0, 0, new byte[8]), false));
        }

        [Fact]
        public void RenameByPathDoesNotReplaceAnExistingEntry()
        {
            var path = NewFile("a.txt", "a");
            NewFile("b.txt", "b");

            // With false as the third argument, renaming onto the existing b.txt returns false and
            // b.txt keeps its text.
            Assert.False(FileSystemEntry.RenameByPath(path, "b.txt", false));
            Assert.Equal("b", File.ReadAllText(Path.Combine(_folder, "b.txt")));
            Assert.True(FileSystemEntry.RenameByPath(path, "c.txt"));
            Assert.Equal("a", File.ReadAllText(Path.Combine(_folder, "c.txt")));
        }

        [Fact]
        public void VolumesAreEnumeratedWithTheirPathsDeviceAndSpace()
        {
            var (guid, _) = FileSystemEntry.GetIdWithVolumeGuid(_folder);

            var volume = FileSystemVolume.EnumerateAll().Single(v => v.Guid == guid);
            // the folder's volume is mounted on a path the folder is under
            var root = volume.LogicalDrives.OrderByDescending(p => p.Length).First(p => (_folder + "/").StartsWith(p, StringComparison.Ordinal));
            var drive = new DriveInfo(root);
            Assert.Equal((ulong)drive.TotalSize, volume.TotalNumberOfBytes);
            // Free bytes must lie between the bytes available to the caller and the total size.
            Assert.InRange(volume.TotalNumberOfFreeBytes, volume.FreeBytesAvailableToCaller, volume.TotalNumberOfBytes);
            Assert.NotEmpty(volume.DeviceName);
            Assert.Contains(volume.DriveType, new[] { DriveType.Fixed, DriveType.Ram });
        }

        [Theory]
        [InlineData("/absolute", @"\??\", SYMLINK_FLAGS.SYMLINK_FLAG_NONE)]
        [InlineData("relative/target", "", SYMLINK_FLAGS.SYMLINK_FLAG_RELATIVE)]
        public void SymbolicLinksAreReadFromTheirReparsePoint(string target, string substitutePrefix, SYMLINK_FLAGS flags)
        {
            var link = Path.Combine(_folder, "link");
            Assert.Equal(0, symlink(target, link));

            // An absolute target is expected with the \??\ prefix in its substitute name and no
            // flags, and a relative one with no prefix and the relative flag.
            var symbolicLink = FileSystemEntry.GetSymbolicLink(link);

            Assert.Equal(target, symbolicLink.PrintName);
            Assert.Equal(substitutePrefix + target, symbolicLink.SubstituteName);
            Assert.Equal(flags, symbolicLink.Flags);
            // A symbolic link is not a mount point, so GetMountPoint gives null.
            Assert.Null(FileSystemEntry.GetMountPoint(link));
        }

        [Fact]
        public void AMountedFolderIsAMountPointOfItsVolume()
        {
            // The volume whose path names include "/proc/" is the one mounted on that folder.
            var proc = FileSystemVolume.EnumerateAll().Single(v => v.PathNames.Contains("/proc/"));

            // The expected substitute name is \??\ followed by the volume's GUID string from its
            // fifth character on.
            Assert.Equal(@"\??\" + proc.Guid.Substring(4), FileSystemEntry.GetMountPoint("/proc").SubstituteName);
            // With false, a plain folder gives null rather than an error, whereas
            // GetReparsePointData on the same folder throws.
            Assert.Null(FileSystemEntry.GetMountPoint(_folder, false));
            Assert.Equal(4390, Assert.Throws<Win32Exception>(() => FileSystemEntry.GetReparsePointData(_folder)).NativeErrorCode); // not a reparse point
        }

        [Fact]
        public void TheUsnGrowsWhenTheFileChanges()
        {
            var path = NewFile("a.txt");
            var usn = FileSystemEntry.GetUsn(path);

            Thread.Sleep(20);
            File.AppendAllText(path, "more");

            // Appending changes the file, so its USN read again must be greater, and FromPath must
            // report the same USN as GetUsn.
            Assert.True(FileSystemEntry.GetUsn(path) > usn);
            Assert.Equal(FileSystemEntry.GetUsn(path), FileSystemEntry.FromPath(path).Usn);
        }
    }
}
