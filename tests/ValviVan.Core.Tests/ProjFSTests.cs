/*
 * Runs a projected file system over a temporary folder and checks it through ProjectedFSLib calls.
 * The calls cover listing and reading, the notifications that creating, renaming and deleting send
 * back, the placeholder version that carries a file's length and write time, and file data written
 * in uneven pieces. WithProvider gives each test a fresh source and root, starts a MirrorProvider
 * on the root, runs the body, then disposes the provider before deleting the folders.
 * MirrorProvider projects the source folder and records the versions, notifications and errors the
 * tests assert on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIns;
using ValviVan.Core.ProjFS;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ProjFSTests
    {
        // projects the files of a folder, and items given by name
        private sealed class MirrorProvider : ProjectedFileSystemProvider
        {
            /// <summary>
            /// Folder whose contents are projected; relative paths from the library are resolved
            /// under it.
            /// </summary>
            private readonly string _source;
            /// <summary>
            /// Looked up by relative path before the base lookup, so a test can project an item
            /// that has no file in the source folder.
            /// </summary>
            public readonly Dictionary<string, ProjectedFileSystemItem> Items = new Dictionary<string, ProjectedFileSystemItem>();
            /// <summary>
            /// Provider errors are collected here instead of handled, and each test ends by
            /// asserting the list is empty.
            /// </summary>
            public readonly List<Exception> Errors = new List<Exception>();
            public readonly List<PRJ_PLACEHOLDER_VERSION_INFO> Versions = new List<PRJ_PLACEHOLDER_VERSION_INFO>();
            public readonly List<string> Notifications = new List<string>();

            public ProjectedFileSystem FileSystem => ProjectedFileSystem;

            public MirrorProvider(string source)
            {
                _source = source;
            }

            /// <summary>
            /// Lists the real folder under the source after turning the library's backslash
            /// separators into the platform's, wrapping each entry in a FileSystemItem.
            /// </summary>
            public override IEnumerable<ProjectedFileSystemItem> EnumerateItems(string relativePath, string searchExpression) =>
                new DirectoryInfo(Path.Combine(_source, relativePath.Replace('\\', Path.DirectorySeparatorChar))).EnumerateFileSystemInfos().Select(i => new FileSystemItem(i));

            public override ProjectedFileSystemItem GetItem(string relativePath) =>
                Items.TryGetValue(relativePath, out var item) ? item : base.GetItem(relativePath);

            protected override void OnGetPlaceholderInfo(object sender, ProjectedGetPlaceholderInfoEventArgs e)
            {
                // Recorded before the base handling runs, in arrival order.
                Versions.Add(e.VersionInfo);
                base.OnGetPlaceholderInfo(sender, e);
            }

            protected override void OnNotification(object sender, ProjectedNotificationEventArgs e)
            {
                base.OnNotification(sender, e);
                // Recorded after the base handling; Substring(17) drops a 17-character prefix of
                // the notification name, leaving names such as NEW_FILE_CREATED, and a null
                // destination leaves a trailing space, as in "new.txt ".
                Notifications.Add(e.Notification.ToString().Substring(17) + " " + e.FilePath + " " + e.DestinationFilePath);
            }

            protected override void OnProviderError(object sender, ProjectedFileSystemProviderErrorEventArgs e) => Errors.Add(e.Exception);
        }

        // writes its content in pieces of the given sizes, each from an array of its own
        private sealed class ChunkedItem : ProjectedFileSystemItem
        {
            private readonly byte[] _content;
            private readonly int[] _chunks;

            public ChunkedItem(string name, byte[] content, int[] chunks)
                : base(name)
            {
                _content = content;
                _chunks = chunks;
                // Length is the size the projection reports for the item; in the tests below it
                // equals the total of the chunks.
                Length = content.Length;
                Attributes = FileAttributes.Normal;
                CreationTime = LastAccessTime = LastWriteTime = ChangeTime = DateTime.Now;
            }

            /// <summary>
            /// Writes the whole content from its start on each call, whatever fileOffset and count
            /// ask, in pieces of the given sizes; chunks {1, 2, 3, 4095} make four Write calls,
            /// 4101 bytes in all.
            /// </summary>
            public override void WriteData(Stream output, long fileOffset, int count, int prefferedBufferAlignment)
            {
                var offset = 0;
                foreach (var chunk in _chunks)
                {
                    output.Write(_content.Skip(offset).Take(chunk).ToArray(), 0, chunk);
                    offset += chunk;
                }
            }
        }

        /// <summary>
        /// Bytes (i * 7 + seed) cut to a byte, so Bytes(3, 1) is {1, 8, 15}; different seeds give
        /// different contents for the same length.
        /// </summary>
        private static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();

        private static void WithProvider(Action<MirrorProvider, string, string> test)
        {
            TestHost.Ensure();
            var dir = Path.Combine(Path.GetTempPath(), "vvp" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(dir, "source");
            var root = Path.Combine(dir, "root");
            Directory.CreateDirectory(source);
            try
            {
                // The using block ends inside try, so the provider is disposed before the finally
                // deletes the folder it projects into.
                using (var provider = new MirrorProvider(source))
                {
                    provider.Start(root);
                    test(provider, source, root);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ProviderProjectsAFolderThatProgramsListAndRead()
        {
            WithProvider((provider, source, root) =>
            {
                var big = Bytes(10000, 1);
                File.WriteAllBytes(Path.Combine(source, "big.bin"), big);
                File.WriteAllBytes(Path.Combine(source, "small.txt"), Bytes(100, 2));
                Directory.CreateDirectory(Path.Combine(source, "sub"));
                File.WriteAllBytes(Path.Combine(source, "sub", "data.bin"), Bytes(70000, 3));

                // Sorted by name so the assertions below compare in a fixed order; the folder
                // entry reports size 0.
                var entries = ProjectedFSLib.Enumerate(root, "").OrderBy(e => e.Name).ToList();
                Assert.Equal(new[] { "big.bin", "small.txt", "sub" }, entries.Select(e => e.Name));
                Assert.Equal(new[] { 10000L, 100L, 0L }, entries.Select(e => e.Size));
                Assert.Equal(new[] { false, false, true }, entries.Select(e => e.IsDirectory));
                Assert.Equal(new[] { "data.bin" }, ProjectedFSLib.Enumerate(root, "sub").Select(e => e.Name));

                // the provider implements no GetItem: the library finds items among their folder's
                Assert.Equal(big, ProjectedFSLib.Read(root, "big.bin"));
                Assert.Equal(Bytes(100, 2), ProjectedFSLib.Read(root, "small.txt"));
                Assert.Equal(Bytes(70000, 3), ProjectedFSLib.Read(root, "sub/data.bin"));
                // Reads 1808 bytes (10000 - 8192) from offset 8192; the returned array starts with
                // 8192 zero bytes and then holds the requested range, as the two asserts check.
                var tail = ProjectedFSLib.Read(root, "big.bin", 8192, 10000 - 8192);
                Assert.Equal(new byte[8192], tail.Take(8192));
                Assert.Equal(big.Skip(8192), tail.Skip(8192));
                // A missing name reads as null, at the root and in a subfolder alike.
                Assert.Null(ProjectedFSLib.Read(root, "missing"));
                Assert.Null(ProjectedFSLib.Read(root, "sub/missing"));
                Assert.Empty(provider.Errors);
            });
        }

        [Fact]
        public void ProgramsMakingRenamingAndDeletingFilesAreNotified()
        {
            WithProvider((provider, source, root) =>
            {
                File.WriteAllBytes(Path.Combine(source, "a.txt"), Bytes(10, 1));
                Directory.CreateDirectory(Path.Combine(source, "sub"));
                File.WriteAllBytes(Path.Combine(source, "sub", "b.txt"), Bytes(10, 2));

                ProjectedFSLib.Write(root, "new.txt", Bytes(5, 3));
                ProjectedFSLib.Rename(root, "a.txt", "c.txt");
                ProjectedFSLib.Delete(root, "sub/b.txt");
                Assert.Equal(new[]
                {
                    "NEW_FILE_CREATED new.txt ", "FILE_HANDLE_CLOSED_FILE_MODIFIED new.txt ",
                    "PRE_RENAME a.txt c.txt", "FILE_RENAMED a.txt c.txt",
                    "PRE_DELETE sub\\b.txt ", "FILE_HANDLE_CLOSED_FILE_DELETED sub\\b.txt ",
                }, provider.Notifications);
                Assert.Empty(provider.Errors);

                // the library deleted the tombstones that the rename and the delete left
                Assert.Equal(PRJ_FILE_STATE.PRJ_FILE_STATE_UNKNOWN, ProjectedFileSystem.GetOnDiskFileState(Path.Combine(root, "a.txt")));
                // With its tombstone gone, sub\b.txt projects again from the unchanged source
                // file.
                Assert.Equal(Bytes(10, 2), ProjectedFSLib.Read(root, "sub/b.txt"));
            });
        }

        [Fact]
        public void PlaceholderVersionCarriesTheFileIdentityBackToTheProvider()
        {
            WithProvider((provider, source, root) =>
            {
                var path = Path.Combine(source, "f.bin");
                File.WriteAllBytes(path, Bytes(300, 3));
                var lastWrite = new DateTime(2021, 2, 3, 4, 5, 6);
                File.SetLastWriteTime(path, lastWrite);

                ProjectedFSLib.Read(root, "f.bin");

                // the file data request comes with the version written in the placeholder
                Assert.Equal(2, provider.Versions.Count);
                Assert.Equal(new byte[128], provider.Versions[0].ContentID);
                var contentId = provider.Versions[1].ContentID;
                // In that content id the length 300 is an Int64 at byte 4 and the last write
                // time's ticks an Int64 at byte 12.
                Assert.Equal(300, BitConverter.ToInt64(contentId, 4));
                Assert.Equal(lastWrite.Ticks, BitConverter.ToInt64(contentId, 12));
                // ToString gives the content id in hex, a dot, then 256 '0' characters.
                Assert.Equal(Conversions.ToHexa(contentId) + "." + new string('0', 256), provider.Versions[1].ToString());

                // the file changed: its placeholder takes the new version, and programs read the new content
                File.WriteAllBytes(path, Bytes(5000, 4));
                // UpdateFileIfNeeded, given the item read from disk again, returns NONE as the
                // placeholder takes the new 5000-byte version.
                Assert.Equal(PRJ_UPDATE_FAILURE_CAUSES.PRJ_UPDATE_FAILURE_CAUSE_NONE, provider.FileSystem.UpdateFileIfNeeded("f.bin", FileSystemItem.Get(path)));
                Assert.Equal(Bytes(5000, 4), ProjectedFSLib.Read(root, "f.bin"));
                Assert.Equal(5000, BitConverter.ToInt64(provider.Versions.Last().ContentID, 4));
            });
        }

        /// <summary>
        /// Sizes below, at and across 4096: 100, exactly 4096, 12000 in three pieces, 4101 ending
        /// one byte past 4096, and 20100 with a large second piece.
        /// </summary>
        [Theory]
        [InlineData(new[] { 100 })]
        [InlineData(new[] { 4096 })]
        [InlineData(new[] { 5000, 4000, 3000 })]
        [InlineData(new[] { 1, 2, 3, 4095 })]
        [InlineData(new[] { 100, 20000 })]
        public void FileDataGoesOutInWholeAlignedUnitsWhateverThePieces(int[] chunks)
        {
            WithProvider((provider, source, root) =>
            {
                var content = Bytes(chunks.Sum(), 5);
                // Registered under the name the read uses, so GetItem returns it even though the
                // source folder has no such file.
                provider.Items.Add("chunked", new ChunkedItem("chunked", content, chunks));
                Assert.Equal(content, ProjectedFSLib.Read(root, "chunked"));
                Assert.Empty(provider.Errors);
            });
        }
    }
}
