using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;
using Xunit;
using PKey = ValviVan.Core.WindowsPropertySystem.System;

namespace ValviVan.Core.Tests
{
    public class PropertySystemTests
    {
        private static readonly Guid _storage = new Guid("b725f130-47ef-101a-a5f1-02608c9eebac");

        public PropertySystemTests()
        {
            TestHost.Ensure();
        }

        public static TheoryData<object, PropertyType, object> Values => new TheoryData<object, PropertyType, object>
        {
            { "é text", PropertyType.VT_LPWSTR, "é text" },
            { true, PropertyType.VT_BOOL, true },
            { (sbyte)-5, PropertyType.VT_I1, (sbyte)-5 },
            { (ushort)60000, PropertyType.VT_UI2, (ushort)60000 },
            { -70000, PropertyType.VT_I4, -70000 },
            { 4000000000u, PropertyType.VT_UI4, 4000000000u },
            { ulong.MaxValue, PropertyType.VT_UI8, ulong.MaxValue },
            { 1.5f, PropertyType.VT_R4, 1.5f },
            { -2.25, PropertyType.VT_R8, -2.25 },
            { _storage, PropertyType.VT_CLSID, _storage },
            { FileAttributes.Hidden, PropertyType.VT_I4, (int)FileAttributes.Hidden },
            { new[] { "a", "", "c" }, PropertyType.VT_VECTOR | PropertyType.VT_LPWSTR, new[] { "a", "", "c" } },
            { new List<string> { "0x", "1y" }, PropertyType.VT_VECTOR | PropertyType.VT_LPWSTR, new[] { "0x", "1y" } },
            { new short[] { -1, 2 }, PropertyType.VT_VECTOR | PropertyType.VT_I2, new short[] { -1, 2 } },
            { new[] { _storage, Guid.Empty }, PropertyType.VT_VECTOR | PropertyType.VT_CLSID, new[] { _storage, Guid.Empty } },
            { new[] { FileAttributes.ReadOnly }, PropertyType.VT_VECTOR | PropertyType.VT_I4, new[] { (int)FileAttributes.ReadOnly } },
            { new bool[0], PropertyType.VT_VECTOR | PropertyType.VT_BOOL, new bool[0] },
            { new PropertyDescriptionList(), PropertyType.VT_LPWSTR, "prop:" },
        };

        [Theory]
        [MemberData(nameof(Values))]
        public void PropVariantConvertsValuesToAndFromTheNativeLayout(object value, PropertyType type, object expected)
        {
            using (var pv = new PropVariant(value))
            {
                Assert.Equal(type, pv.VarType);

                // as a native call hands it back: the PROPVARIANT bytes, read into another variant
                var native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PropVariant)));
                try
                {
                    Marshal.StructureToPtr(pv, native, false);
                    var read = new PropVariant();
                    Marshal.PtrToStructure(native, read);
                    Assert.Equal(expected, read.Value);
                    Assert.Equal(expected, pv.Value);
                }
                finally
                {
                    Marshal.FreeHGlobal(native);
                }

                pv.Dispose();
                Assert.Equal(PropertyType.VT_EMPTY, pv.VarType);
                Assert.Null(pv.Value);
            }
        }

        [Fact]
        public void PropVariantHasTheNativeSize()
        {
            Assert.Equal(8 + 2 * IntPtr.Size, Marshal.SizeOf(typeof(PropVariant)));
        }

        [Theory]
        [InlineData(2020, 2020)]
        [InlineData(1000, 1601)] // before the FILETIME epoch
        public void PropVariantKeepsDatesAsFileTimes(int year, int expectedYear)
        {
            var date = new DateTime(year, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            using (var pv = new PropVariant(date))
            {
                Assert.Equal(PropertyType.VT_FILETIME, pv.VarType);
                var value = Assert.IsType<DateTime>(pv.Value);
                Assert.Equal(expectedYear == year ? date : new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc), value.ToUniversalTime());
                Assert.Equal(DateTimeKind.Local, value.Kind);
            }
        }

        [Theory]
        [InlineData(PropertyType.VT_BLOB)]
        [InlineData(PropertyType.VT_VECTOR | PropertyType.VT_BSTR)]
        [InlineData(PropertyType.VT_LPSTR)]
        [InlineData(PropertyType.VT_BSTR)]
        public void PropVariantReadsWhatOnlyNativeCodeWrites(PropertyType type)
        {
            var native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PropVariant)));
            var pv = new PropVariant();
            try
            {
                Marshal.StructureToPtr(pv, native, false);
                Marshal.WriteInt16(native, (short)type);
                object expected;
                if (type == PropertyType.VT_BLOB)
                {
                    var blob = Marshal.AllocCoTaskMem(3);
                    Marshal.Copy(new byte[] { 1, 2, 255 }, 0, blob, 3);
                    Marshal.WriteInt32(native, 8, 3);
                    Marshal.WriteIntPtr(native, 8 + IntPtr.Size, blob);
                    expected = new byte[] { 1, 2, 255 };
                }
                else if (type == PropertyType.VT_LPSTR)
                {
                    Marshal.WriteIntPtr(native, 8, Marshal.StringToCoTaskMemAnsi("ansi"));
                    expected = "ansi";
                }
                else
                {
                    var bstrs = Marshal.AllocCoTaskMem(2 * IntPtr.Size);
                    Marshal.WriteIntPtr(bstrs, Marshal.StringToBSTR("b1"));
                    Marshal.WriteIntPtr(bstrs, IntPtr.Size, Marshal.StringToBSTR("b2"));
                    Marshal.WriteInt32(native, 8, 2);
                    Marshal.WriteIntPtr(native, 8 + IntPtr.Size, bstrs);
                    expected = new[] { "b1", "b2" };
                    if (type == PropertyType.VT_BSTR)
                    {
                        Marshal.WriteIntPtr(native, 8, Marshal.ReadIntPtr(bstrs));
                        Marshal.WriteIntPtr(native, 8 + IntPtr.Size, IntPtr.Zero);
                        Marshal.FreeBSTR(Marshal.ReadIntPtr(bstrs, IntPtr.Size));
                        Marshal.FreeCoTaskMem(bstrs);
                        expected = "b1";
                    }
                }

                Marshal.PtrToStructure(native, pv);
                Assert.Equal(type, pv.VarType);
                Assert.Equal(expected, pv.Value);
            }
            finally
            {
                pv.Dispose();
                Marshal.FreeHGlobal(native);
            }
            Assert.Equal(PropertyType.VT_EMPTY, pv.VarType);
        }

        [Fact]
        public void PropVariantOfNullOrMissingIsEmpty()
        {
            Assert.Equal(PropertyType.VT_EMPTY, new PropVariant(null).VarType);
            Assert.Equal(PropertyType.VT_EMPTY, new PropVariant(Type.Missing).VarType);
            Assert.Null(new PropVariant(Type.Missing).Value);
        }

        [Fact]
        public void PropertyKeyParsesItsValueString()
        {
            var text = PKey.ItemNameDisplay.ToValueString();
            Assert.Equal("{b725f130-47ef-101a-a5f1-02608c9eebac} 10", text);
            Assert.Equal(PKey.ItemNameDisplay, PropertyKey.FromString(text));
            Assert.Equal(new PropertyKey(PropertyKey.PSGUID_FOLDER_COLUMNID, -2), PropertyKey.FromString("{9e5e05ac-1936-4a75-94f7-4704b8b01923} -2"));
            Assert.Null(PropertyKey.FromString(null));
        }

        [Theory]
        [InlineData("{b725f130-47ef-101a-a5f1-02608c9eebac}")]
        [InlineData("b725f130-47ef-101a-a5f1-02608c9eebac 10")]
        public void PropertyKeyFromStringFailsOnOtherStrings(string text)
        {
            Assert.Null(PropertyKey.FromString(text, false));
            var error = Assert.Throws<Win32Exception>(() => PropertyKey.FromString(text));
            Assert.Equal(unchecked((int)0x80070057), error.NativeErrorCode);
        }

        [Fact]
        public void PropertyKeysAreEqualByFormatIdAndId()
        {
            var key = new PropertyKey(_storage, 10);
            Assert.True(key == PKey.ItemNameDisplay);
            Assert.Equal(PKey.ItemNameDisplay.GetHashCode(), key.GetHashCode());
            Assert.True(key != PKey.Size);
            Assert.True(key != new PropertyKey(PropertyKey.PSGUID_FOLDER_COLUMNID, 10));
            Assert.False(key.Equals(key.ToString()));
            Assert.True(default(PropertyKey).IsNull);
            Assert.False(new PropertyKey(Guid.Empty, 1).IsNull);
        }

        [Fact]
        public void PropertyStoreKeepsTheOrderOfFirstSets()
        {
            var store = new PropertyStore();
            store.SetValue(PKey.Size, "42");
            store.SetValue(PKey.Title, null);
            store.SetValue(PKey.Size, "43");

            Assert.Equal(2, store.Count);
            Assert.Equal(0, store.GetIndex(PKey.Size));
            Assert.Equal(1, store.GetIndex(PKey.Title));
            Assert.Equal(-1, store.GetIndex(PKey.Kind));
            Assert.True(store.TryGetAt(1, out var key));
            Assert.Equal(PKey.Title, key);
            Assert.False(store.TryGetAt(2, out key));
            Assert.True(key.IsNull);
            Assert.True(store.TryGetValue(PKey.Title, out var value));
            Assert.Null(value);
            Assert.Equal(43, store.GetValue<int>(PKey.Size));
            Assert.Equal(7, store.GetValue(PKey.Title, 7));
            Assert.Equal(7, store.GetValue(PKey.Kind, 7));
        }

        [Fact]
        public void PropertyStoreClonesAreIndependentAndOfTheSameType()
        {
            var store = new SavedStore();
            store.SetValue(PKey.Size, 1);
            var clone = store.Clone();
            clone.SetValue(PKey.Size, 2);
            clone.SetValue(PKey.Title, "t");

            Assert.IsType<SavedStore>(clone);
            Assert.Equal(1, store.GetValue<int>(PKey.Size));
            Assert.Equal(1, store.Count);
            Assert.Equal(2, clone.GetValue<int>(PKey.Size));
        }

        [Fact]
        public void PropertySystemDescribesKeysFormatsValuesAndListsThem()
        {
            var size = PropertyKey.FromString("{b725f130-47ef-101a-a5f1-02608c9eebac} 12").Value;
            Assert.Equal("System.Size", size.CanonicalName);
            Assert.Equal("a; b", PKey.Title.FormatForDisplay(new[] { "a", "b" }, 0));
            var unknown = new PropertyKey(Guid.NewGuid(), 2);
            Assert.Null(unknown.CanonicalName);
            Assert.Equal("5", unknown.FormatForDisplay(5, 0));

            var list = new PropertyDescriptionList("0System.ItemNameDisplay;~System.Size");
            Assert.Equal("prop:0System.ItemNameDisplay;~System.Size", list.ToString());
            list.Add("System.ItemNameDisplay", PROPDESC_VIEW_FLAGS.PDVF_RIGHTALIGN);
            list.AddRange(unknown, PKey.Title);
            Assert.Equal("prop:~System.Size;/System.ItemNameDisplay;System.Title", list.ToString());
            Assert.Throws<Win32Exception>(() => list.Add(unknown));
        }

        [Fact]
        public void SerializedPropertyStorageIsListedThroughItsPropertyStore()
        {
            var other = new PropertyKey(new Guid("641064ba-9329-47e6-8f36-5fa81aa461a0"), 9);
            var hello = Encoding.Unicode.GetBytes("hello\0");
            var bytes = Storage(
                (PKey.Title, Concat(BitConverter.GetBytes(31), BitConverter.GetBytes(6), hello)),
                (other, Concat(BitConverter.GetBytes(0x1003), BitConverter.GetBytes(2), BitConverter.GetBytes(1), BitConverter.GetBytes(-2))));

            var property = new NamedProperty("storage") { Value = bytes };
            Assert.Equal("System.Title = hello" + Environment.NewLine + other + " = 1 | -2" + Environment.NewLine, property.TextValue);

            property.Value = bytes.Take(bytes.Length - 8).ToArray();
            Assert.Equal(Conversions.ToHexa((byte[])property.Value, 512), property.TextValue);
        }

        // a serialized property storage ("1SPS"): one storage a value
        private static byte[] Storage(params (PropertyKey Key, byte[] Value)[] values)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var (key, value) in values)
            {
                writer.Write(24 + 9 + value.Length + 4);
                writer.Write(0x53505331);
                writer.Write(key.FormatId.ToByteArray());
                writer.Write(9 + value.Length);
                writer.Write(key.Id);
                writer.Write((byte)0);
                writer.Write(value);
                writer.Write(0);
            }
            writer.Write(0);
            return stream.ToArray();
        }

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        private sealed class SavedStore : PropertyStore
        {
        }
    }
}
