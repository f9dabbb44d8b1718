/*
 * Round-trips shell clipboard formats through ShellDataObjectFormat: id lists under a common
 * folder, dropped file names in wide and ANSI form, file contents from descriptors, formats
 * inherited from an inner data object, and name-based parsing of known formats, including
 * malformed data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ShellDataObjectTests
    {
        [Fact]
        public void ShellIdListFormatCarriesItemsUnderTheirCommonFolder()
        {
            TestHost.Ensure();
            var root = new KeyShellItemId("root");
            var x = new ShellItemIdList(root, new KeyShellItemId(1));
            var y = new ShellItemIdList(root, new KeyShellItemId(2), new KeyShellItemId(3));

            var bytes = ShellDataObjectFormat.BuildCFSTR_SHELLIDLISTAsByteArray(new[] { x, y });
            // The id list format begins with a 32-bit item count, here 2.
            Assert.Equal(2, BitConverter.ToInt32(bytes, 0));
            // Both lists start with the same root id, so that id becomes the folder and the items
            // come back as the whole lists.
            var items = ShellDataObjectFormat.ParseCFSTR_SHELLIDLISTFormatData(bytes, out var folder);
            Assert.Equal(new ShellItemIdList(root), folder);
            Assert.Equal(new[] { x, y }, items);
            Assert.True(ShellDataObjectFormat.TryParseDataUsingKnownFormats(ShellDataObjectFormat.CFSTR_SHELLIDLIST, bytes, out object parsed));
            Assert.Equal(new[] { x, y }, (IEnumerable<ShellItemIdList>)parsed);

            // without a common first id, the Desktop (the empty list) is the folder
            var z = new ShellItemIdList(new KeyShellItemId(9));
            items = ShellDataObjectFormat.ParseCFSTR_SHELLIDLISTFormatData(ShellDataObjectFormat.BuildCFSTR_SHELLIDLISTAsByteArray(new[] { x, z }), out folder);
            // x and z share no first id, so the folder is the terminator-only list.
            Assert.True(folder.IsTerminator);
            Assert.Equal(new[] { x, z }, items);

            bytes[0] = 200; // more items than offsets
            // With throwOnError false the bad count gives an empty result; by default it throws
            // ArgumentException.
            Assert.Empty(ShellDataObjectFormat.ParseCFSTR_SHELLIDLISTFormatData(bytes, throwOnError: false));
            Assert.Throws<ArgumentException>(() => ShellDataObjectFormat.ParseCFSTR_SHELLIDLISTFormatData(bytes));
        }

        [Fact]
        public void DropFilesFormatGivesBackEveryName()
        {
            var wide = ShellDataObjectFormat.BuildCF_HDROPAsByteArray(new[] { "a", " ", "bc", @"C:\dir\file.txt" });
            // A 20-byte header, then UTF-16 names with terminators: "a" is 4 bytes, "bc" 6, the
            // 15-character path 32, plus a final 2-byte terminator; the whitespace name is
            // skipped.
            Assert.Equal(20 + 4 + 6 + 32 + 2, wide.Length);
            Assert.Equal(new[] { "a", "bc", @"C:\dir\file.txt" }, ShellDataObjectFormat.ParseCF_HDROPFormatData(wide));
            // When no usable name is left, nothing is built and the result is null.
            Assert.Null(ShellDataObjectFormat.BuildCF_HDROPAsByteArray(new[] { "" }));

            // ANSI names: DROPFILES { pFiles = 20, pt, fNC, fWide = 0 } then "a\0bc\0\0"
            var ansi = new byte[20].Concat(Encoding.ASCII.GetBytes("a\0bc\0\0")).ToArray();
            // pFiles is the offset of the first name, right after the 20-byte header.
            ansi[0] = 20;
            Assert.Equal(new[] { "a", "bc" }, ShellDataObjectFormat.ParseCF_HDROPFormatData(ansi));
            Assert.True(ShellDataObjectFormat.TryParseDataUsingKnownFormats("FileDrop", ansi, out object names));
            Assert.Equal(new[] { "a", "bc" }, (IEnumerable<string>)names);
        }

        [Fact]
        public void FileContentsAreRealizedFromADescriptorThatGivesItsStreamOnDemand()
        {
            TestHost.Ensure();
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "hello");
            try
            {
                var data = ShellDataObject.CreateShellDataObject();
                FileStream opened = null;
                // The callback opens the file only when the stream is asked for, and keeps the
                // stream so the test can check later that it was closed.
                var descriptor = Utilities.FileStreamDescriptor.FromFileInfo(new FileInfo(path), d => opened = File.OpenRead(path));
                // With realizeStreams set, the content is read into the data object at once.
                Assert.Equal(0, ShellDataObjectFormat.SetCFSTR_FILECONTENTS(data, new[] { descriptor }, realizeStreams: true));
                Assert.Equal("hello", new StreamReader(Assert.Single(ShellDataObjectFormat.GetCFSTR_FILECONTENTS(data)).Stream).ReadToEnd());
                Assert.False(opened.CanRead); // the file is closed once copied

                // a stream that cannot be opened: an error, the descriptors freed once, by the data object
                var gone = Utilities.FileStreamDescriptor.FromFilePath(path);
                File.Delete(path);
                // The file is deleted before the call, so opening the stream fails and the result
                // is a negative HRESULT.
                Assert.True(ShellDataObjectFormat.SetCFSTR_FILECONTENTS(ShellDataObject.CreateShellDataObject(), new[] { gone }, true, false) < 0);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AShellDataObjectGivesTheFormatsOfItsInnerObject()
        {
            TestHost.Ensure();
            var inner = ShellDataObject.CreateDataObject();
            Assert.Equal(0, ShellDataObjectFormat.SetHGlobalFormat(inner, "Inner Format", new byte[] { 1, 2, 3 }));

            // The shell data object wraps the inner one, so it serves the inner format next to its
            // own dropped-file list for the temp folder.
            var data = ShellDataObject.CreateShellDataObject(new[] { WindowsShell.Item.FromParsingName(Path.GetTempPath()) }, (IDataObject)inner);
            Assert.Equal(new byte[] { 1, 2, 3 }, ShellDataObjectFormat.GetBytes(data, "Inner Format"));
            Assert.Equal(Path.GetTempPath().TrimEnd('/'), Assert.Single(ShellDataObjectFormat.GetCF_HDROP(data))); // and its own
        }

        [Theory]
        [InlineData(ShellDataObjectFormat.CFSTR_PREFERREDDROPEFFECT, new byte[] { 2, 0, 0, 0 }, "Move")]
        [InlineData("13", new byte[] { (byte)'h', 0, (byte)'i', 0, 0, 0 }, "hi")]
        [InlineData("HTML Format", new byte[] { (byte)'<', (byte)'b', (byte)'>', (byte)'x', (byte)'<', (byte)'/', (byte)'b', (byte)'>', 0 }, "<b>x</b>")]
        [InlineData("Shell Object Offsets", new byte[] { 1, 0, 0, 0, 2, 0, 0 }, null)] // a pair cut short
        [InlineData(ShellDataObjectFormat.CFSTR_FILEDESCRIPTORW, new byte[] { 1, 0, 0, 0, 0 }, null)] // one descriptor announced, none there
        public void KnownFormatsAreParsedByName(string name, byte[] data, string expected)
        {
            // A null expected value marks malformed data, which must throw an ArgumentException
            // kind, not just return false.
            if (expected == null)
            {
                Assert.ThrowsAny<ArgumentException>(() => ShellDataObjectFormat.TryParseDataUsingKnownFormats(name, data, out object _));
                return;
            }
            Assert.True(ShellDataObjectFormat.TryParseDataUsingKnownFormats(name, data, out object value));
            Assert.Equal(expected, value.ToString());
        }
    }
}
