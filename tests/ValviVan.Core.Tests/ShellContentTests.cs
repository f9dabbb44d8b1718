/*
 * Checks that the file, in-memory string and stream kinds of ShellContent read, seek and report
 * length alike over the same ten ASCII digits.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ShellContentTests
    {
        /// <summary>
        /// Any kind name other than "file" or "memory" gives stream content; file content uses a
        /// temp file that the finally block deletes.
        /// </summary>
        private static ShellContent Create(string kind, byte[] bytes)
        {
            switch (kind)
            {
                case "file":
                    var path = Path.GetTempFileName();
                    File.WriteAllBytes(path, bytes);
                    return new FileShellContent(path);
                case "memory":
                    return new MemoryShellContent(Encoding.UTF8.GetString(bytes));
                default:
                    return new StreamShellContent(new MemoryStream(bytes));
            }
        }

        [Theory]
        [InlineData("file")]
        [InlineData("memory")]
        [InlineData("stream")]
        public void ContentIsReadAndSeekedFromEachOrigin(string kind)
        {
            var content = Create(kind, Encoding.ASCII.GetBytes("0123456789"));
            var buffer = new byte[4];
            string Read(int count) => Encoding.ASCII.GetString(buffer, 0, content.Read(buffer, count));
            try
            {
                Assert.Equal(10, content.Length);
                Assert.Equal("0123", Read(4));
                // After reading four bytes the position is 4, and seeking 2 from there gives 6.
                Assert.Equal(6, content.Seek(2, SeekOrigin.Current));
                Assert.Equal("67", Read(2));
                // Seeking -3 from the end of 10 bytes lands on 7, so a 4-byte read returns only
                // the three bytes left.
                Assert.Equal(7, content.Seek(-3, SeekOrigin.End));
                Assert.Equal("789", Read(4));
                Assert.Equal("", Read(4));
                Assert.Equal(1, content.Seek(1, SeekOrigin.Begin));
                Assert.Equal("1", Read(1));
                // Seeking past the end is allowed and leaves reads empty and the underlying stream
                // at 20, while a negative position throws.
                Assert.Equal(20, content.Seek(20, SeekOrigin.Begin));
                Assert.Equal("", Read(4));
                Assert.Equal(20, content.GetContentStream().Position);
                Assert.ThrowsAny<IOException>(() => content.Seek(-1, SeekOrigin.Begin));
            }
            finally
            {
                (content as IDisposable)?.Dispose();
                (content as FileShellContent)?.Info.Delete();
            }
        }
    }
}
