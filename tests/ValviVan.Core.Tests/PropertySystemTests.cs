/*
 * Checks PropertyKey parsing and formatting, the ordered PropertyStore, display formatting and
 * PropertyDescriptionList strings, and how a NamedProperty shows a serialized property storage
 * that is built here byte by byte.
 */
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
        public PropertySystemTests()
        {
            TestHost.Ensure();
        }

        [Fact]
        public void PropertyKeyParsesItsValueString()
        {
            var text = PKey.ItemNameDisplay.ToValueString();
            Assert.Equal("{b725f130-47ef-101a-a5f1-02608c9eebac} 10", text);
            Assert.Equal(PKey.ItemNameDisplay, PropertyKey.FromString(text));
            Assert.Equal(new PropertyKey(PropertyKey.PSGUID_FOLDER_COLUMNID, -2), PropertyKey.FromString("{9e5e05ac-1936-4a75-94f7-4704b8b01923} -2"));
            // Canonical names such as System.DateModified are accepted as well as value strings.
            Assert.Equal(PKey.DateModified, PropertyKey.FromString("System.DateModified"));
            Assert.Null(PropertyKey.FromString(null));
        }

        [Fact]
        public void PropertyKeyFromStringFailsOnOtherStrings()
        {
            // With false as the second argument an unknown name gives null; without it the same
            // name throws Win32Exception.
            Assert.Null(PropertyKey.FromString("System.NoSuchProperty", false));
            var error = Assert.Throws<Win32Exception>(() => PropertyKey.FromString("System.NoSuchProperty"));
            Assert.Equal(unchecked((int)0x80070057), error.NativeErrorCode);
        }

        [Fact]
        public void PropertyStoreKeepsTheOrderOfFirstSets()
        {
            var store = new PropertyStore();
            store.SetValue(PKey.Size, "42");
            store.SetValue(PKey.Title, null);
            store.SetValue(PKey.Size, "43");

            // Setting Size again replaces its value in place, so the count stays 2 and Size keeps
            // index 0.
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
            // GetValue<int> converts the stored string "43" to 43.
            Assert.Equal(43, store.GetValue<int>(PKey.Size));
            // A key set to null falls back to the given default, just as the never-set Kind does.
            Assert.Equal(7, store.GetValue(PKey.Title, 7));
            Assert.Equal(7, store.GetValue(PKey.Kind, 7));
        }

        [Fact]
        public void PropertySystemDescribesKeysFormatsValuesAndListsThem()
        {
            Assert.Equal("a; b", PKey.Title.FormatForDisplay(new[] { "a", "b" }, 0));
            var unknown = new PropertyKey(Guid.NewGuid(), 2);
            Assert.Null(unknown.CanonicalName);
            // A key with no canonical name formats its value as plain text.
            Assert.Equal("5", unknown.FormatForDisplay(5, 0));

            var list = new PropertyDescriptionList("0System.ItemNameDisplay;~System.Size");
            Assert.Equal("prop:0System.ItemNameDisplay;~System.Size", list.ToString());
            list.Add("System.ItemNameDisplay", PROPDESC_VIEW_FLAGS.PDVF_RIGHTALIGN);
            list.AddRange(unknown, PKey.Title);
            // Adding ItemNameDisplay again moved it to the end with the prefix of its new flag;
            // AddRange skipped the unknown key, which Add alone refuses below.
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
            // Each storage's value is listed as name = text on its own line; a key with no name
            // shows as its own string, and the two integers as 1 | -2.
            Assert.Equal("System.Title = hello" + Environment.NewLine + other + " = 1 | -2" + Environment.NewLine, property.TextValue);

            // Cutting the last 8 bytes removes the zero that ends the storages and the zero that
            // ends the second storage's values, so the text falls back to the hex from
            // Conversions.ToHexa.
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
                // Storage size: 24 header bytes (this size, the magic word, the 16-byte format
                // GUID), a value entry of 9 bytes plus the value (its size, the id, a zero byte),
                // and the 4-byte zero ending the values; a 20-byte Title value gives 57.
                writer.Write(24 + 9 + value.Length + 4);
                writer.Write(0x53505331);
                writer.Write(key.FormatId.ToByteArray());
                writer.Write(9 + value.Length);
                writer.Write(key.Id);
                writer.Write((byte)0);
                writer.Write(value);
                writer.Write(0);
            }
            // A zero size ends the list of storages.
            writer.Write(0);
            return stream.ToArray();
        }

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    }
}
