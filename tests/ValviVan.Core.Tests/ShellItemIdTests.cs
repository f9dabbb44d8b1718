/*
 * Tests the byte layout of shell item ids and id lists. KeyShellItemId subclasses turn into bytes,
 * and KeyShellItemId.From parses them back, picking the typed subclass from a magic and type
 * header. File-system ids made by ShellItemId.FromFileSystem must give back their name and SFGAO
 * flags, and raw payloads are wrapped with a two-byte size and padded. ShellItemIdListTests builds
 * lists of ids, round-trips them through bytes and CoTaskMem pointers, checks parent, child and
 * relative-list arithmetic, and checks that adding ids refreshes the cached data, parent and hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsShell;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class ShellItemIdTests
    {
        [Fact]
        public void KeyIdsKeepTheirTypedValueThroughTheirBytes()
        {
            var guid = Guid.NewGuid();
            // Each case pairs an id with the subclass and boxed value that parsing its bytes must
            // give back; values near type limits and the empty string cover the edges.
            var cases = new (KeyShellItemId Id, Type Class, object Value)[]
            {
                (new SByteKeyShellItemId(-5), typeof(SByteKeyShellItemId), (sbyte)-5),
                (new ByteKeyShellItemId(250), typeof(ByteKeyShellItemId), (byte)250),
                (new Int16KeyShellItemId(-300), typeof(Int16KeyShellItemId), (short)-300),
                (new UInt16KeyShellItemId(60000), typeof(UInt16KeyShellItemId), (ushort)60000),
                (new Int32KeyShellItemId(-70000), typeof(Int32KeyShellItemId), -70000),
                (new UInt32KeyShellItemId(4000000000), typeof(UInt32KeyShellItemId), 4000000000u),
                (new Int64KeyShellItemId(-5000000000), typeof(Int64KeyShellItemId), -5000000000L),
                (new UInt64KeyShellItemId(ulong.MaxValue - 1), typeof(UInt64KeyShellItemId), ulong.MaxValue - 1),
                (new IntPtrKeyShellItemId(new IntPtr(0x12345678)), typeof(IntPtrKeyShellItemId), new IntPtr(0x12345678)),
                (new GuidKeyShellItemId(guid), typeof(GuidKeyShellItemId), guid),
                (new StringKeyShellItemId("héllo"), typeof(StringKeyShellItemId), "héllo"),
                (new StringKeyShellItemId(""), typeof(StringKeyShellItemId), ""),
            };

            foreach (var (id, type, value) in cases)
            {
                // The size includes padding: it is a multiple of four and equals the data length.
                Assert.Equal(0, id.Size % 4);
                Assert.Equal(id.Data.Length, id.Size);
                Assert.True(id.IsKnown);
                // A copy of the bytes is parsed, so the parsed id cannot share the original array.
                var parsed = KeyShellItemId.From((byte[])id.Data.Clone());
                Assert.IsType(type, parsed);
                Assert.Equal(value, parsed.Value);
                // Equality and hash follow the bytes, so an id rebuilt from its data equals the
                // original.
                Assert.Equal(id, parsed);
                Assert.Equal(id.GetHashCode(), parsed.GetHashCode());
                // a list of server ids is recognised as the server's own
                Assert.True(new ShellItemIdList(id).ContainsKnownId);
            }
        }

        /// <summary>
        /// Each row is an eight-byte id with size 8. The first row is valid; changing the magic
        /// byte or the type byte makes it unrecognised, and the last row declares size 4 but
        /// carries only three bytes.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 8, 0, 174, 5, 1, 0, 0, 0 }, true)]
        [InlineData(new byte[] { 8, 0, 175, 5, 1, 0, 0, 0 }, false)] // other magic: another extension's id
        [InlineData(new byte[] { 8, 0, 174, 99, 1, 0, 0, 0 }, false)] // unknown type
        [InlineData(new byte[] { 4, 0, 174 }, false)]
        public void KeyIdsAreRecognisedByMagicAndType(byte[] data, bool valid)
        {
            // Passing false makes From return null for unrecognised data; the one-argument form
            // throws ValviVanException instead, as checked next.
            Assert.Equal(valid, KeyShellItemId.From(data, false) != null);
            if (!valid)
            {
                Assert.Throws<ValviVanException>(() => KeyShellItemId.From(data));
            }
        }

        [Fact]
        public void FileSystemIdsGiveBackTheirNameAndAttributes()
        {
            // The name has a space and non-ASCII letters, and the attributes mark a hidden
            // directory.
            var (name, attributes) = ("dossier été", FileAttributes.Directory | FileAttributes.Hidden);
            var id = ShellItemId.FromFileSystem(name, attributes);

            Assert.Equal(0, id.Size % 4);
            Assert.True(id.IsKnown);
            // The flags read back must include SFGAO_FILESYSTEM. They must also hold SFGAO_FOLDER
            // for a directory and SFGAO_STREAM otherwise, plus SFGAO_HIDDEN when the hidden
            // attribute was set.
            Assert.True(id.TryGetFileSystemName(out var read, out var sfgao));
            Assert.Equal(name, read);
            Assert.True(sfgao.HasFlag(SFGAO.SFGAO_FILESYSTEM));
            Assert.Equal(attributes.HasFlag(FileAttributes.Directory), sfgao.HasFlag(SFGAO.SFGAO_FOLDER));
            Assert.Equal(!attributes.HasFlag(FileAttributes.Directory), sfgao.HasFlag(SFGAO.SFGAO_STREAM));
            Assert.Equal(attributes.HasFlag(FileAttributes.Hidden), sfgao.HasFlag(SFGAO.SFGAO_HIDDEN));
        }

        [Fact]
        public void FileSystemIdsOfTheFirstLayoutAndTruncatedOnesAreRead()
        {
            // size 12, magic 0xe1d2c3a4, name length 3, "ab\0", pad
            var v1 = new byte[] { 12, 0, 0xa4, 0xc3, 0xd2, 0xe1, 3, 0, (byte)'a', (byte)'b', 0, 0xcc };
            Assert.True(ShellItemId.FromData(v1).TryGetFileSystemName(out var name, out var sfgao));
            Assert.Equal("ab", name);
            Assert.True(sfgao.HasFlag(SFGAO.SFGAO_STREAM));

            // A name length of 5 from offset 8 would need bytes up to offset 12, but the id has
            // only 12 bytes (last index 11), so reading fails and the flags come back as
            // SFGAO_NONE.
            v1[6] = 5; // the name would run past the id
            Assert.False(ShellItemId.FromData(v1).TryGetFileSystemName(out _, out sfgao));
            Assert.Equal(SFGAO.SFGAO_NONE, sfgao);

            // Overwriting byte 10 of an id from the current layout must make the name read fail
            // rather than return a wrong name.
            var v2 = ShellItemId.FromFileSystem("abcd.txt", FileAttributes.Normal).Data;
            v2[10] = 200;
            Assert.False(ShellItemId.FromData(v2).TryGetFileSystemName(out _));
            // Seven arbitrary payload bytes do not form a known id.
            Assert.False(ShellItemId.FromPayload(new byte[] { 1, 2, 3, 4, 5, 6, 7 }).IsKnown);
        }

        [Fact]
        public void PayloadsArePaddedAndSizesChecked()
        {
            // Five payload bytes plus the two-byte size header make 7, which is padded to 8 with
            // one 0xCC byte. The header holds 8, and Payload returns everything after the header,
            // pad included.
            var id = ShellItemId.FromPayload(new byte[] { 9, 8, 7, 6, 5 });
            Assert.Equal(new byte[] { 8, 0, 9, 8, 7, 6, 5, 0xCC }, id.Data);
            Assert.Equal(new byte[] { 9, 8, 7, 6, 5, 0xCC }, id.Payload);
            // The second argument skips that many payload bytes: from {7,6,5} with 1 only {6,5}
            // remain, so a size of 4 needs no padding.
            Assert.Equal(new byte[] { 4, 0, 6, 5 }, ShellItemId.FromPayload(new byte[] { 7, 6, 5 }, 1).Data);

            // A null payload and a two-byte data of size zero both give the shared Terminator
            // instance.
            Assert.Same(ShellItemId.Terminator, ShellItemId.FromPayload(null));
            Assert.Same(ShellItemId.Terminator, ShellItemId.FromData(new byte[2]));
            // Skipping 4 bytes of a three-byte payload, and data whose header says 6 when only 4
            // bytes exist, both throw ArgumentException.
            Assert.Throws<ArgumentException>(() => ShellItemId.FromPayload(new byte[3], 4));
            Assert.Throws<ArgumentException>(() => ShellItemId.FromData(new byte[] { 6, 0, 1, 2 }));
            // A 65533-byte payload plus the header is 65535 bytes, and padding to a multiple of
            // four makes 65536, which exceeds the 16-bit size; a 65535-character string key
            // overflows too, so both throw.
            Assert.Throws<ValviVanException>(() => ShellItemId.FromPayload(new byte[ushort.MaxValue - 2]));
            Assert.Throws<ValviVanException>(() => new StringKeyShellItemId(new string('x', ushort.MaxValue)));
        }

        [Fact]
        public void EqualIdsHashEqually()
        {
            // a terminator longer than two bytes has size 0 too: it equals the shared one
            var longTerminator = ShellItemId.FromData(new byte[4]);
            Assert.True(longTerminator.IsTerminator);
            Assert.Equal(ShellItemId.Terminator, longTerminator);
            Assert.Equal(ShellItemId.Terminator.GetHashCode(), longTerminator.GetHashCode());
            // Payloads that differ in one byte must be unequal through the operator.
            Assert.True(ShellItemId.FromPayload(new byte[] { 1, 2 }) != ShellItemId.FromPayload(new byte[] { 1, 3 }));
        }
    }

    public class ShellItemIdListTests
    {
        /// <summary>
        /// Three ids with different key types: a string, an integer and a random Guid.
        /// </summary>
        private static readonly ShellItemId A = new KeyShellItemId("a");
        private static readonly ShellItemId B = new KeyShellItemId(2);
        private static readonly ShellItemId C = new KeyShellItemId(Guid.NewGuid());

        [Fact]
        public void BytesAndPointersGiveBackTheSameList()
        {
            var list = new ShellItemIdList(A, B, C);
            Assert.Equal(3, list.IdCount);
            // A list's size is the sum of its ids plus a two-byte terminator, and its data ends
            // with two zero bytes.
            Assert.Equal(A.Size + B.Size + C.Size + 2, list.Size);
            Assert.Equal(A.Data.Concat(B.Data).Concat(C.Data).Concat(new byte[2]), list.Data);

            // Two junk bytes are prepended, and the offset of 2 skips them, so parsing starts at
            // the first id.
            var fromBytes = new ShellItemIdList(new byte[] { 0xff, 0xff }.Concat(list.Data).ToArray(), 2);
            Assert.Equal(list, fromBytes);
            Assert.Equal(list.GetHashCode(), fromBytes.GetHashCode());

            // The pointer is CoTaskMem memory and is freed in finally.
            var pointer = list.CopyToPointer(out var size);
            try
            {
                Assert.Equal(list.Size, size);
                Assert.Equal(list, ShellItemIdList.FromPointer(pointer));
                Assert.Equal(list, ShellItemIdList.FromPointer(pointer, size));
                // A size two bytes short or four bytes long is rejected, so the size passed must
                // match the list's bytes exactly.
                Assert.Throws<ArgumentException>(() => ShellItemIdList.FromPointer(pointer, size - 2));
                Assert.Throws<ArgumentException>(() => ShellItemIdList.FromPointer(pointer, size + 4));
            }
            finally
            {
                Marshal.FreeCoTaskMem(pointer);
            }
            // A null pointer yields a null list, not an empty one.
            Assert.Null(ShellItemIdList.FromPointer(IntPtr.Zero));

            // An array of ids written straight to a pointer reads back as the list of those ids.
            pointer = ShellItemId.CopyToPointer(new[] { A, B }, out size);
            Assert.Equal(new ShellItemIdList(A, B), ShellItemIdList.FromPointer(pointer, size, true));
        }

        [Fact]
        public void ParentsChildrenAndRelativeLists()
        {
            var parent = new ShellItemIdList(A, B);
            var child = new ShellItemIdList(parent, C);

            Assert.Equal(2, parent.IdCount);
            Assert.Equal(parent, child.Parent);
            Assert.Equal(new ShellItemIdList(C), child.RelativeFromParent);
            Assert.Equal(C, child.Last);
            // The parent of a one-id list is the empty list, which is a terminator; the empty list
            // itself has no parent and no last id.
            Assert.Equal(new ShellItemIdList(), new ShellItemIdList(A).Parent);
            Assert.True(new ShellItemIdList(A).Parent.IsTerminator);
            Assert.Null(new ShellItemIdList().Parent);
            Assert.Null(new ShellItemIdList().Last);

            // IsChildOf is true for a list against itself and against the empty list, so it tests
            // for a prefix rather than a strict parent.
            Assert.True(child.IsChildOf(parent));
            Assert.True(child.IsChildOf(child));
            Assert.True(child.IsChildOf(new ShellItemIdList()));
            Assert.False(parent.IsChildOf(child));
            Assert.False(child.IsChildOf(new ShellItemIdList(B)));

            // GetAsRelativeFrom strips a matching prefix. A list taken relative to itself leaves a
            // terminator, and a list that is not a prefix gives null.
            Assert.Equal(new ShellItemIdList(C), child.GetAsRelativeFrom(parent));
            Assert.Equal(new ShellItemIdList(B, C), child.GetAsRelativeFrom(new ShellItemIdList(A)));
            Assert.True(child.GetAsRelativeFrom(child).IsTerminator);
            Assert.Null(child.GetAsRelativeFrom(new ShellItemIdList(B)));
            Assert.Null(parent.GetAsRelativeFrom(child));
        }

        [Fact]
        public void AddingRefreshesWhatWasComputed()
        {
            var list = new ShellItemIdList(A);
            var clone = list.Clone();
            var hash = list.GetHashCode();
            Assert.Equal(A.Size + 2, list.Data.Length);
            Assert.NotNull(list.Parent);

            // Terminators, whether added alone or inside a range, are dropped, so only B and C
            // join A.
            list.Add(ShellItemId.Terminator);
            list.AddRange(new[] { B, ShellItemId.Terminator, C });

            Assert.Equal(3, list.IdCount);
            Assert.Equal(new ShellItemIdList(A, B, C).Data, list.Data);
            Assert.Equal(new ShellItemIdList(A, B), list.Parent);
            // The hash, data and parent computed before adding are recomputed afterwards, while
            // the earlier clone keeps its single id.
            Assert.NotEqual(hash, list.GetHashCode());
            Assert.Equal(new ShellItemIdList(A), clone);
        }

        [Fact]
        public void FileSystemListsMakeFoldersOfAllButTheLastSegment()
        {
            var path = Path.Combine("dir", "sub", "file.txt");
            // A key prefix plus three path segments gives four ids; each file-system id is read
            // back to see which segments became folders.
            var list = ShellItemIdList.FromFileSystem(new ShellItemIdList(A), path, FileAttributes.Normal);

            Assert.Equal(4, list.IdCount);
            Assert.Equal(A, list[0]);
            // default is produced only when a name cannot be read, which would then fail the
            // comparison.
            var names = list.Skip(1).Take(3).Select(i => i.TryGetFileSystemName(out var n, out var a) ? (n, a.HasFlag(SFGAO.SFGAO_FOLDER)) : default).ToArray();
            Assert.Equal(new[] { ("dir", true), ("sub", true), ("file.txt", false) }, names);
        }
    }
}
