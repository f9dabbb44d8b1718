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

        [Theory]
        [InlineData(" friday ", DayOfWeek.Friday)]
        [InlineData(5L, DayOfWeek.Friday)]
        [InlineData("9", null)]
        [InlineData("Someday", null)]
        [InlineData(" ", null)]
        [InlineData(null, null)]
        public void ChangeTypeToAnEnumTakesNamesAndDefinedNumbers(object input, DayOfWeek? expected)
        {
            Assert.Equal(expected, input.ChangeType<DayOfWeek?>());
        }

        [Fact]
        public void ChangeTypeToAFlagsEnumTakesListsAndAnyNumber()
        {
            Assert.Equal(FileAttributes.ReadOnly | FileAttributes.Hidden, "readonly, Hidden".ChangeType<FileAttributes>());
            Assert.Equal((FileAttributes)0x40000000, 0x40000000.ChangeType<FileAttributes>());
        }

        [Fact]
        public void ChangeTypeFallsBackOnlyWhenTheValueDoesNotConvert()
        {
            Assert.Equal(-1, "x".ChangeType(-1));
            Assert.Equal(-1, ((object)null).ChangeType(-1));
            Assert.Equal(-1, DBNull.Value.ChangeType(-1));
            Assert.Null(DBNull.Value.ChangeType<int?>(5));
            Assert.Equal(12, " 12 ".ChangeType<int?>());
            Assert.True("1".ChangeType<bool>());
            Assert.True("yes".ChangeType(true));
            Assert.Equal(1.5, "1.5".ChangeType<double>());

            var guid = Guid.NewGuid();
            Assert.Equal(guid, guid.ToByteArray().ChangeType<Guid>());
            Assert.Equal(guid, guid.ToString("B").ChangeType<Guid>());
            Assert.Equal("0AFF", new byte[] { 10, 255 }.ChangeType<string>());
            Assert.False(Conversions.TryChangeType("x", out Guid _));
        }

        [Theory]
        [InlineData(null, true, null)]
        [InlineData("  ", true, null)]
        [InlineData(" a ", false, " a ")]
        public void NullifyGivesNullForEmptyText(string text, bool trim, string expected)
        {
            Assert.Equal(expected, text.Nullify(trim));
        }

        [Theory]
        [InlineData("Abc", " aBC ", true, true)]
        [InlineData("Abc", " aBC ", false, false)]
        [InlineData(null, null, true, true)]
        public void EqualsIgnoreCaseComparesOrdinallyAndTrims(string a, string b, bool trim, bool expected)
        {
            Assert.Equal(expected, a.EqualsIgnoreCase(b, trim));
        }

        [Theory]
        [InlineData(int.MaxValue, "00017FFF")]
        [InlineData(2, "0001...")]
        public void ToHexaCutsAtTheCount(int count, string expected)
        {
            Assert.Equal(expected, Conversions.ToHexa(new byte[] { 0, 1, 0x7F, 0xFF }, count));
        }

        [Fact]
        public void SplitToListKeepsThePartsThatConvert()
        {
            Assert.Equal(new[] { 1, 3 }, Conversions.SplitToList<int>(" 1, x,,3 ", ','));
        }

        [Fact]
        public void FileTimesAreUtcAndNeverNegative()
        {
            var epoch = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Assert.Equal(0, Conversions.ToPositiveFileTime(epoch.AddDays(-1)));
            Assert.Equal(0, Conversions.ToPositiveFileTime(DateTime.MinValue));
            var date = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            Assert.Equal(date.ToFileTimeUtc(), Conversions.ToPositiveFileTime(date.ToLocalTime()));

            var ft = Conversions.ToFileTime(0x1_8000_0001L);
            Assert.Equal(unchecked((int)0x8000_0001), ft.dwLowDateTime);
            Assert.Equal(1, ft.dwHighDateTime);
        }

        [Fact]
        public void ToStructureChecksTheLength()
        {
            Assert.Equal(0x04030201, new byte[] { 0, 1, 2, 3, 4 }.ToStructure<int>(1));
            Assert.Equal(0, new byte[] { 1, 2, 3 }.ToStructure<int>(0, false));
            Assert.Throws<ArgumentException>(() => new byte[] { 1, 2, 3, 4 }.ToStructure<int>(1));
        }

        [Fact]
        public void NormalizePathMakesTheLongFormAndDenormalizePathUndoesIt()
        {
            Assert.Equal(@"\\?\C:\a\b", IOUtilities.NormalizePath(@"\\?\C:\a\b\"));
            Assert.Equal(@"\\server\share\a", IOUtilities.DenormalizePath(@"\\?\UNC\server\share\a"));
            Assert.Equal(@"C:\a", IOUtilities.DenormalizePath(@"\\?\C:\a"));
            Assert.Equal(@"C:\a", IOUtilities.DenormalizePath(@"C:\a"));

            var dir = Path.Combine(Path.GetTempPath(), "a");
            var normalized = IOUtilities.NormalizePath(Path.Combine(Path.GetTempPath(), "x", "..", "a") + Path.DirectorySeparatorChar);
            Assert.StartsWith(@"\\?\", normalized);
            Assert.Equal(dir, IOUtilities.DenormalizePath(normalized));
        }

        [Theory]
        [InlineData(@"C:\a", @"c:\A\b\c\", @"b\c")]
        [InlineData(@"C:\a\", @"C:\a\b", "b")]
        [InlineData(@"Root\a", @"Root\a/b", "b")]
        [InlineData(@"C:\a", @"C:\a\", null)]
        [InlineData(@"C:\a", @"C:\ab", null)]
        [InlineData(null, @"C:\a", null)]
        public void PathIsChildIsStrictlyUnderTheParent(string parent, string child, string relativePath)
        {
            Assert.Equal(relativePath != null, IOUtilities.PathIsChild(parent, child, false, out var relative));
            Assert.Equal(relativePath, relative);
        }

        [Fact]
        public void PathIsChildNormalizesBothPaths()
        {
            var parent = Path.Combine(Path.GetTempPath(), "p");
            Assert.True(IOUtilities.PathIsChild(parent + Path.DirectorySeparatorChar, Path.Combine(parent, "x", "..", "y")));
            Assert.False(IOUtilities.PathIsChild(parent, Path.Combine(parent, "x", "..")));
        }

        [Theory]
        [InlineData("a.txt", true)]
        [InlineData("con", false)]
        [InlineData("COM1.txt", false)]
        [InlineData("console", true)]
        [InlineData("a.", false)]
        [InlineData("a ", false)]
        [InlineData(null, false)]
        [InlineData("a:b", false)]
        [InlineData("a\tb", false)]
        public void PathIsValidFileNameFollowsWindowsRules(string name, bool expected)
        {
            Assert.Equal(expected, IOUtilities.PathIsValidFileName(name));
        }

        [Theory]
        [InlineData("a:b/c", null, null, "a_b_c")]
        [InlineData("a*b", null, "%{0}", "a%*b")]
        [InlineData("nul.txt", null, null, "_nul.txt")]
        [InlineData("aux", "{0}-", null, "aux-")]
        [InlineData("ok", null, null, "ok")]
        public void PathToValidFileNameReplacesInvalidCharactersAndReservedNames(string name, string reservedNameFormat, string reservedCharFormat, string expected)
        {
            Assert.Equal(expected, IOUtilities.PathToValidFileName(name, reservedNameFormat, reservedCharFormat));
        }

        [Theory]
        [InlineData(@"C:\a.b\c", "")]
        [InlineData(@"C:\a\c.tar.gz", ".gz")]
        public void PathGetExtensionLooksOnlyAtTheLastPart(string path, string expected)
        {
            Assert.Equal(expected, IOUtilities.PathGetExtension(path));
        }

        [Fact]
        public void FileCreateDirectoryCreatesTheFolderThatHoldsThePath()
        {
            var root = Path.Combine(Path.GetTempPath(), "vvt" + Guid.NewGuid().ToString("N"));
            try
            {
                var file = Path.Combine(root, "a", "b", "f.txt");
                IOUtilities.FileCreateDirectory(file);
                Assert.True(Directory.Exists(Path.Combine(root, "a", "b")));
                Assert.False(Directory.Exists(file));
                Assert.False(File.Exists(file));

                File.WriteAllText(Path.Combine(root, "src"), "data");
                Assert.True(IOUtilities.FileOverwrite(Path.Combine(root, "src"), Path.Combine(root, "c", "dst"), ensureParentPathExists: true));
                Assert.Equal("data", File.ReadAllText(Path.Combine(root, "c", "dst")));
                Assert.True(IOUtilities.DirectoryDelete(root, true));
                Assert.False(IOUtilities.DirectoryDelete(root, true));
            }
            finally
            {
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, true);
                }
            }
        }

        [Fact]
        public void CopyToStopsAtTheCount()
        {
            var input = new MemoryStream(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            var output = new MemoryStream();
            Assert.Equal(30, IOUtilities.CopyTo(input, output, 30, 7));
            Assert.Equal(Enumerable.Range(0, 30).Select(i => (byte)i), output.ToArray());
            Assert.Equal(70, IOUtilities.CopyToAsync(input, output, default).Result);
            Assert.Equal(100, output.Length);
        }

        [Fact]
        public void WrapSharingViolationsRetriesOnlySharingAndLockViolations()
        {
            var calls = 0;
            IOUtilities.WrapSharingViolations(() =>
            {
                if (++calls < 3)
                    throw new IOException("busy", unchecked((int)0x80070020));
            }, waitTime: 0);
            Assert.Equal(3, calls);

            calls = 0;
            Assert.Throws<IOException>(() => IOUtilities.WrapSharingViolations(() => { calls++; throw new IOException("locked", unchecked((int)0x80070021)); }, maxTry: 4, waitTime: 0));
            Assert.Equal(4, calls);

            calls = 0;
            Assert.Throws<IOException>(() => IOUtilities.WrapSharingViolations(() => { calls++; throw new IOException("busy", unchecked((int)0x80070020)); }, (e, i) => i < 1, waitTime: 0));
            Assert.Equal(2, calls);

            calls = 0;
            Assert.Throws<IOException>(() => IOUtilities.WrapSharingViolations(() => { calls++; throw new IOException("other"); }, waitTime: 0));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void CircularCollectionEvictsTheOldestItem()
        {
            var items = new CircularCollection<string>(3);
            Assert.Null(items.Add("a"));
            Assert.Null(items.Add("b"));
            Assert.Null(items.Add("c"));
            Assert.Equal("a", items.Add("d"));
            Assert.Equal("b", items.Add("e"));
            Assert.Equal(new[] { "c", "d", "e" }, items);
            Assert.Equal(new[] { "e", "d", "c" }, items.ReverseEnumerate());

            items.Clear();
            Assert.Empty(items);
            Assert.Null(items.Add("f"));
            Assert.Equal(new[] { "f" }, items);
        }

        [Fact]
        public void ConcurrentListToListTakesAndClears()
        {
            var list = new ConcurrentList<int>();
            list.AddRange(new[] { 1, 2, 3 });
            Assert.Equal(new[] { 1, 2, 3 }, list.ToList(false));
            Assert.Equal(3, list.Count);
            Assert.Equal(new[] { 1, 2, 3 }, list.ToList(true));
            Assert.Empty(list);

            list.Add(4);
            foreach (var i in list)
            {
                list.Add(i + 1); // enumerates a snapshot
            }
            Assert.Equal(new[] { 4, 5 }, list.ToArray(true));
            Assert.Empty(list);
        }

        [Fact]
        public void PathSegmentListParsesUncLongAndDevicePaths()
        {
            var unc = new PathSegmentList(P(@"\\host\share\dir\f.txt"));
            Assert.True(unc.IsUnc && unc.IsAbsolute && !unc.IsLong);
            Assert.Equal(new[] { "", "", "host", "share", "dir", "f.txt" }, unc.Segments);
            Assert.Equal(new[] { P(@"\\host\share\dir"), P(@"\\host\share") }, unc.Parents.Select(p => p.FullPath));

            var longUnc = new PathSegmentList(P(@"\\?\UNC\host\share\dir\"));
            Assert.True(longUnc.IsUnc && longUnc.IsLong);
            Assert.Equal(P(@"\\?\UNC\host\share\dir"), longUnc.FullPath);
            Assert.Equal(P(@"\\?\UNC\host\share"), longUnc.Parent.FullPath);
            Assert.Null(longUnc.Parent.Parent);

            var device = new PathSegmentList(P(@"\\.\device\x"));
            Assert.True(device.IsDevice && !device.IsUnc);
            Assert.Null(device.Parent.Parent);

            var rooted = new PathSegmentList(P(@"\dir\f"));
            Assert.True(rooted.IsAbsolute && !rooted.IsUnc);
            Assert.Equal(P(@"\dir"), rooted.Parent.FullPath);
            Assert.Equal(P(@"\"), rooted.Parent.Parent.FullPath);
        }

        [Theory]
        [InlineData(@"\\host")]
        [InlineData(@"\\host\")]
        [InlineData(@"\\?\UNC\host")]
        [InlineData(@"\\?\")]
        [InlineData(@"a\\b")]
        [InlineData(@"a\con")]
        [InlineData(@"a\b*")]
        public void PathSegmentListRejectsIncompleteRootsAndInvalidNames(string path)
        {
            Assert.Throws<ArgumentException>(() => new PathSegmentList(P(path)));
        }

        [Fact]
        public void PathSegmentListComparesAndCombinesSegments()
        {
            var path = new PathSegmentList(P(@"Docs\Sub\a.txt"));
            Assert.True(path.IsRelative);
            Assert.Equal(path, new PathSegmentList(P(@"docs\SUB\A.TXT\")));
            Assert.Equal(path.GetHashCode(), new PathSegmentList(P(@"docs\SUB\A.TXT")).GetHashCode());
            Assert.False(new PathSegmentList(P(@"docs\SUB\A.TXT"), StringComparer.Ordinal).Equals(path));
            Assert.Null(new PathSegmentList("a").Parent);

            Assert.True(path.StartWith(new PathSegmentList("DOCS"), false, out var child));
            Assert.Equal(P(@"Sub\a.txt"), child.FullPath);
            Assert.False(path.StartWith(path, false, out child));
            Assert.True(path.StartWith(path, true, out child));
            Assert.Null(child);
            Assert.False(path.StartWith(new PathSegmentList("Doc"), true, out _));

            var combined = path.Parent.Combine(new PathSegmentList(P(@"b\c")));
            Assert.Equal(P(@"Docs\Sub\b\c"), combined.FullPath);
            Assert.Equal(P(@"Docs\Sub\b"), combined.Parent.FullPath);
            var absolute = new PathSegmentList(P(@"\x"));
            Assert.Equal(absolute, path.Combine(absolute));
            Assert.Equal(path, path.Clone());
        }

        [Fact]
        public void WatcherFileIdsRoundTripThroughGuids()
        {
            const ulong id = 0x0123456789ABCDEFUL;
            var guid = LocalFileSystemWatcher.ToGuidId(id);
            Assert.Equal(id, LocalFileSystemWatcher.ToUInt64Id(guid));
            Assert.Equal(new byte[8], guid.ToByteArray().Skip(8));
        }
    }
}
