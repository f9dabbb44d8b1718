/*
 * Tests how PathSegmentList parses UNC, long-prefixed, device, rooted and relative paths, plus its
 * case-insensitive equality, prefix matching and combining. It also checks that
 * LocalFileSystemWatcher raises no events when simply started and stopped, and that it maps 64-bit
 * file ids to Guids and back. Paths are written Windows-style and converted to the running
 * platform's separator by P.
 */
using System;
using System.IO;
using System.Linq;
using ValviVan.Core.Utilities;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class UtilitiesTests
    {
        // Windows paths in the separator of the running platform (PathSegmentList splits on it)
        private static string P(string path) => path.Replace('\\', Path.DirectorySeparatorChar);

        [Fact]
        public void PathSegmentListParsesUncLongAndDevicePaths()
        {
            // The two leading separators give two empty segments, followed by host, share, dir and
            // file. Parents stop at the share, since host and share form the root.
            var unc = new PathSegmentList(P(@"\\host\share\dir\f.txt"));
            Assert.True(unc.IsUnc && unc.IsAbsolute && !unc.IsLong);
            Assert.Equal(new[] { "", "", "host", "share", "dir", "f.txt" }, unc.Segments);
            Assert.Equal(new[] { P(@"\\host\share\dir"), P(@"\\host\share") }, unc.Parents.Select(p => p.FullPath));

            // The trailing separator is dropped from FullPath, and the share has no parent because
            // it is the root.
            var longUnc = new PathSegmentList(P(@"\\?\UNC\host\share\dir\"));
            Assert.True(longUnc.IsUnc && longUnc.IsLong);
            Assert.Equal(P(@"\\?\UNC\host\share\dir"), longUnc.FullPath);
            Assert.Equal(P(@"\\?\UNC\host\share"), longUnc.Parent.FullPath);
            Assert.Null(longUnc.Parent.Parent);

            // A device path is not UNC, and its parent's parent is null, so the device segment
            // acts as the root.
            var device = new PathSegmentList(P(@"\\.\device\x"));
            Assert.True(device.IsDevice && !device.IsUnc);
            Assert.Null(device.Parent.Parent);

            var rooted = new PathSegmentList(P(@"\dir\f"));
            Assert.True(rooted.IsAbsolute && !rooted.IsUnc);
            Assert.Equal(P(@"\dir"), rooted.Parent.FullPath);
            // A rooted path without a drive climbs up to the bare separator.
            Assert.Equal(P(@"\"), rooted.Parent.Parent.FullPath);
        }

        /// <summary>
        /// These rows are rejected in turn: a host without a share, a long UNC prefix with only a
        /// host, a bare long prefix, and an empty segment from a doubled separator.
        /// </summary>
        [Theory]
        [InlineData(@"\\host")]
        [InlineData(@"\\?\UNC\host")]
        [InlineData(@"\\?\")]
        [InlineData(@"a\\b")]
        public void PathSegmentListRejectsIncompleteRootsAndInvalidNames(string path)
        {
            Assert.Throws<ArgumentException>(() => new PathSegmentList(P(path)));
        }

        [Fact]
        public void PathSegmentListComparesAndCombinesSegments()
        {
            var path = new PathSegmentList(P(@"Docs\Sub\a.txt"));
            Assert.True(path.IsRelative);
            // The default comparison ignores case and a trailing separator, and equal lists hash
            // equally; an ordinal comparer makes the same text unequal.
            Assert.Equal(path, new PathSegmentList(P(@"docs\SUB\A.TXT\")));
            Assert.Equal(path.GetHashCode(), new PathSegmentList(P(@"docs\SUB\A.TXT")).GetHashCode());
            Assert.False(new PathSegmentList(P(@"docs\SUB\A.TXT"), StringComparer.Ordinal).Equals(path));
            // A single relative segment has no parent.
            Assert.Null(new PathSegmentList("a").Parent);

            // StartWith matches whole segments ignoring case and returns the rest as child. A list
            // matches itself only when the second argument allows it, and then child is null;
            // "Doc" fails because it is only part of a segment.
            Assert.True(path.StartWith(new PathSegmentList("DOCS"), false, out var child));
            Assert.Equal(P(@"Sub\a.txt"), child.FullPath);
            Assert.False(path.StartWith(path, false, out child));
            Assert.True(path.StartWith(path, true, out child));
            Assert.Null(child);
            Assert.False(path.StartWith(new PathSegmentList("Doc"), true, out _));

            // Combining appends segments, but combining with an absolute path yields that absolute
            // path.
            var combined = path.Parent.Combine(new PathSegmentList(P(@"b\c")));
            Assert.Equal(P(@"Docs\Sub\b\c"), combined.FullPath);
            Assert.Equal(P(@"Docs\Sub\b"), combined.Parent.FullPath);
            var absolute = new PathSegmentList(P(@"\x"));
            Assert.Equal(absolute, path.Combine(absolute));
            Assert.Equal(path, path.Clone());
        }

        [Fact]
        public void StoppingAWatcherIsNoErrorNorABufferTooSmall()
        {
            TestHost.Ensure();
            // Uses a fresh directory; the watcher is started and stopped at once.
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vvwatch-" + Guid.NewGuid().ToString("N"))).FullName;
            var raised = new System.Collections.Generic.List<string>();
            using (var watcher = new LocalFileSystemWatcher(directory))
            {
                watcher.Error += (s, e) => raised.Add("Error");
                watcher.BufferTooSmall += (s, e) => raised.Add("BufferTooSmall");
                watcher.Start();
                watcher.Stop();
            }
            Directory.Delete(directory);
            // Stopping must raise neither Error nor BufferTooSmall.
            Assert.Empty(raised);
        }

        [Fact]
        public void WatcherFileIdsRoundTripThroughGuids()
        {
            const ulong id = 0x0123456789ABCDEFUL;
            // The id fills the first eight bytes of the Guid and the last eight stay zero;
            // converting back gives the same number.
            var guid = LocalFileSystemWatcher.ToGuidId(id);
            Assert.Equal(id, LocalFileSystemWatcher.ToUInt64Id(guid));
            Assert.Equal(new byte[8], guid.ToByteArray().Skip(8));
        }
    }
}
