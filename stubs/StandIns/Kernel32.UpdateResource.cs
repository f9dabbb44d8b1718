// Stands in for kernel32's BeginUpdateResource(W), UpdateResource(W) and EndUpdateResource(W). BeginUpdateResource
// reads the resources of a PE file (through the module stand-in's mapping) into a list; UpdateResource adds,
// replaces or (no data) deletes one; EndUpdateResource writes the list as a new resource directory into the file's
// resource section. A section that grows moves the sections after it (file offsets and, when its address space
// runs out, addresses: only discardable sections such as .reloc, with the data directories that point into them),
// and the image size follows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace StandIns
{
    [StandInFor("kernel32")]
    internal static class Kernel32UpdateResource
    {
        private const int ERROR_INVALID_HANDLE = 6;
        private const int ERROR_INVALID_DATA = 13;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_RESOURCE_DATA_NOT_FOUND = 1812;
        private const int IMAGE_SCN_MEM_DISCARDABLE = 0x02000000;

        private static readonly Dictionary<IntPtr, Update> _updates = new Dictionary<IntPtr, Update>();
        private static long _lastHandle;

        private sealed class Update
        {
            public string Path;
            public readonly List<Item> Items = new List<Item>();
        }

        /// <summary>One resource: its type and name are an integer id or a string.</summary>
        private sealed class Item
        {
            public object Type;
            public object Name;
            public ushort Language;
            public byte[] Data;
        }

        private static object Key(IntPtr name) => name.ToInt64() >> 16 == 0 ? (object)name.ToInt32() : Marshal.PtrToStringUni(name);

        private static object Key(Kernel32Modules.Entry entry) => entry.NameText ?? (object)entry.Name.ToInt32();

        private static bool Same(object left, object right) =>
            left is string text ? right is string other && string.Equals(text, other, StringComparison.OrdinalIgnoreCase) : left.Equals(right);

        private static T Fail<T>(int error, T result)
        {
            StandIn.SetLastError(error);
            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate IntPtr BeginUpdateResourceFn(string fileName, bool deleteExistingResources);
        private static readonly BeginUpdateResourceFn BeginUpdateResource = (fileName, deleteExistingResources) =>
        {
            var module = Kernel32Modules.Map(fileName, out var error);
            if (module == null)
                return Fail(error, IntPtr.Zero);

            var update = new Update { Path = fileName };
            try
            {
                if (!deleteExistingResources && module.ResourceRva != 0)
                {
                    foreach (var type in module.Entries(0).Where(e => e.IsDirectory))
                    {
                        foreach (var name in module.Entries(type.Offset).Where(e => e.IsDirectory))
                        {
                            foreach (var language in module.Entries(name.Offset).Where(e => !e.IsDirectory))
                            {
                                var entry = module.At(module.ResourceRva + language.Offset);
                                var data = new byte[Marshal.ReadInt32(entry, 4)];
                                Marshal.Copy(module.At(Marshal.ReadInt32(entry)), data, 0, data.Length);
                                update.Items.Add(new Item { Type = Key(type), Name = Key(name), Language = (ushort)language.Name.ToInt32(), Data = data });
                            }
                        }
                    }
                }
            }
            finally
            {
                module.Free();
            }

            lock (_updates)
            {
                var handle = new IntPtr(0x5200000 + ++_lastHandle);
                _updates.Add(handle, update);
                return handle;
            }
        };

        // no data (null, size 0) deletes the resource
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool UpdateResourceFn(IntPtr update, IntPtr type, IntPtr name, ushort language, IntPtr data, int size);
        private static readonly UpdateResourceFn UpdateResource = (handle, type, name, language, data, size) =>
        {
            Update update;
            lock (_updates)
            {
                if (!_updates.TryGetValue(handle, out update))
                    return Fail(ERROR_INVALID_HANDLE, false);
            }

            if (type == IntPtr.Zero || name == IntPtr.Zero || size < 0 || (size > 0 && data == IntPtr.Zero))
                return Fail(ERROR_INVALID_PARAMETER, false);

            var typeKey = Key(type);
            var nameKey = Key(name);
            var index = update.Items.FindIndex(i => Same(i.Type, typeKey) && Same(i.Name, nameKey) && i.Language == language);
            if (data == IntPtr.Zero && size == 0)
            {
                if (index < 0)
                    return Fail(ERROR_RESOURCE_DATA_NOT_FOUND, false);

                update.Items.RemoveAt(index);
                return true;
            }

            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            if (index < 0)
            {
                update.Items.Add(new Item { Type = typeKey, Name = nameKey, Language = language, Data = bytes });
            }
            else
            {
                update.Items[index].Data = bytes;
            }
            return true;
        };

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate bool EndUpdateResourceFn(IntPtr update, bool discard);
        private static readonly EndUpdateResourceFn EndUpdateResource = (handle, discard) =>
        {
            Update update;
            lock (_updates)
            {
                if (!_updates.TryGetValue(handle, out update))
                    return Fail(ERROR_INVALID_HANDLE, false);

                _updates.Remove(handle);
            }

            if (discard)
                return true;

            try
            {
                var path = Paths.ToLinux(update.Path);
                var file = Write(File.ReadAllBytes(path), update.Items, out var error);
                if (file == null)
                    return Fail(error, false);

                File.WriteAllBytes(path, file);
                return true;
            }
            catch (IOException ex)
            {
                return Fail(ex.HResult & 0xFFFF, false);
            }
            catch (UnauthorizedAccessException)
            {
                return Fail(5, false); // ERROR_ACCESS_DENIED
            }
        };

        private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

        /// <summary>The file with <paramref name="items"/> as its resource section, or null and the Win32 error.</summary>
        private static byte[] Write(byte[] file, List<Item> items, out int error)
        {
            error = ERROR_INVALID_DATA;
            var pe = BitConverter.ToInt32(file, 0x3C);
            int sectionCount = BitConverter.ToUInt16(file, pe + 6);
            var optional = pe + 24;
            var pe32Plus = BitConverter.ToUInt16(file, optional) == 0x20B;
            var sectionAlignment = BitConverter.ToInt32(file, optional + 32);
            var fileAlignment = BitConverter.ToInt32(file, optional + 36);
            var directories = optional + (pe32Plus ? 112 : 96);
            var directoryCount = BitConverter.ToInt32(file, optional + (pe32Plus ? 108 : 92));
            var sectionTable = optional + BitConverter.ToUInt16(file, pe + 20);
            var resourceRva = directoryCount > 2 ? BitConverter.ToInt32(file, directories + 16) : 0;

            // the section holding the resource directory
            var sections = Enumerable.Range(0, sectionCount).Select(i => sectionTable + 40 * i).ToList();
            var resource = sections.FirstOrDefault(s => resourceRva != 0 && resourceRva >= VirtualAddress(file, s) && resourceRva < VirtualAddress(file, s) + Math.Max(VirtualSize(file, s), RawSize(file, s)));
            // Windows adds a resource section to a file that has none. Here such a file fails at
            // EndUpdateResource with ERROR_RESOURCE_DATA_NOT_FOUND, and the update's items are
            // dropped with its handle.
            if (resource == 0)
            {
                error = ERROR_RESOURCE_DATA_NOT_FOUND;
                return null;
            }

            var address = VirtualAddress(file, resource);
            var data = Build(items, address);
            var rawPointer = BitConverter.ToInt32(file, resource + 20);
            var rawSize = RawSize(file, resource);
            var rawEnd = rawPointer + rawSize;
            var newRawSize = Math.Max(rawSize, Align(data.Length, fileAlignment));
            var rawDelta = newRawSize - rawSize;

            // addresses move only when the section outgrows the space before the next one
            var next = sections.Where(s => VirtualAddress(file, s) > address).Select(s => VirtualAddress(file, s)).DefaultIfEmpty(int.MaxValue).Min();
            var addressDelta = next == int.MaxValue ? 0 : Math.Max(0, Align(Align(data.Length, sectionAlignment) - (next - address), sectionAlignment));
            if (addressDelta > 0 && sections.Any(s => VirtualAddress(file, s) > address && (BitConverter.ToInt32(file, s + 36) & IMAGE_SCN_MEM_DISCARDABLE) == 0))
                return null; // code or data after the resources would move

            var result = new byte[file.Length + rawDelta];
            Buffer.BlockCopy(file, 0, result, 0, rawPointer);
            Buffer.BlockCopy(data, 0, result, rawPointer, data.Length);
            Buffer.BlockCopy(file, rawEnd, result, rawEnd + rawDelta, file.Length - rawEnd);

            void write(int offset, int value) => BitConverter.GetBytes(value).CopyTo(result, offset);

            write(resource + 8, data.Length);
            write(resource + 16, newRawSize);
            var imageSize = 0;
            foreach (var section in sections)
            {
                if (section != resource && BitConverter.ToInt32(file, section + 20) >= rawEnd)
                {
                    write(section + 20, BitConverter.ToInt32(file, section + 20) + rawDelta);
                }

                var sectionAddress = VirtualAddress(file, section);
                if (sectionAddress > address)
                {
                    sectionAddress += addressDelta;
                    write(section + 12, sectionAddress);
                }
                imageSize = Math.Max(imageSize, sectionAddress + Math.Max(BitConverter.ToInt32(result, section + 8), 1));
            }
            write(optional + 56, Align(imageSize, sectionAlignment));
            write(optional + 8, BitConverter.ToInt32(file, optional + 8) + rawDelta); // SizeOfInitializedData

            for (var i = 0; i < directoryCount; i++)
            {
                var directory = directories + 8 * i;
                var value = BitConverter.ToInt32(file, directory);
                if (i == 2)
                {
                    write(directory, address);
                    write(directory + 4, data.Length);
                }
                else if (i == 4) // the certificate table: a file offset
                {
                    if (value >= rawEnd)
                        write(directory, value + rawDelta);
                }
                else if (value >= next && BitConverter.ToInt32(file, directory + 4) > 0)
                {
                    write(directory, value + addressDelta);
                }
            }
            error = 0;
            return result;
        }

        private static int VirtualAddress(byte[] file, int section) => BitConverter.ToInt32(file, section + 12);

        private static int VirtualSize(byte[] file, int section) => BitConverter.ToInt32(file, section + 8);

        private static int RawSize(byte[] file, int section) => BitConverter.ToInt32(file, section + 16);

        /// <summary>
        /// The resource directory as Windows lays it out: the type, name and language tables (named entries first, by
        /// name, then ids in order), the data entries, the names (counted UTF-16), then the data, 8-byte aligned.
        /// </summary>
        private static byte[] Build(List<Item> items, int address)
        {
            var types = Sort(items.Select(i => i.Type)).Select(type => new
            {
                Type = type,
                Names = Sort(items.Where(i => Same(i.Type, type)).Select(i => i.Name)).Select(name => new
                {
                    Name = name,
                    Languages = items.Where(i => Same(i.Type, type) && Same(i.Name, name)).OrderBy(i => i.Language).ToList(),
                }).ToList(),
            }).ToList();

            var tables = 16 + 8 * types.Count + types.Sum(t => 16 + 8 * t.Names.Count + t.Names.Sum(n => 16 + 8 * n.Languages.Count));
            var entries = tables;
            var strings = entries + 16 * items.Count;
            var names = types.Select(t => t.Type).Concat(types.SelectMany(t => t.Names.Select(n => n.Name))).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var stringOffsets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var offset = strings;
            foreach (var name in names)
            {
                stringOffsets[name] = offset;
                offset += 2 + 2 * name.Length;
            }

            var dataStart = Align(offset, 8);
            var length = dataStart + items.Sum(i => Align(i.Data.Length, 8));
            var result = new byte[length];
            void write(int at, int value) => BitConverter.GetBytes(value).CopyTo(result, at);
            void table(int at, IList<object> keys)
            {
                BitConverter.GetBytes((ushort)keys.Count(k => k is string)).CopyTo(result, at + 12);
                BitConverter.GetBytes((ushort)keys.Count(k => k is int)).CopyTo(result, at + 14);
            }
            int nameField(object key) => key is string text ? unchecked((int)0x80000000) | stringOffsets[text] : (int)key;

            foreach (var name in names)
            {
                BitConverter.GetBytes((ushort)name.Length).CopyTo(result, stringOffsets[name]);
                System.Text.Encoding.Unicode.GetBytes(name).CopyTo(result, stringOffsets[name] + 2);
            }

            var next = 16 + 8 * types.Count;
            var entry = entries;
            var dataOffset = dataStart;
            table(0, types.Select(t => t.Type).ToList());
            for (var t = 0; t < types.Count; t++)
            {
                write(16 + 8 * t, nameField(types[t].Type));
                write(16 + 8 * t + 4, unchecked((int)0x80000000) | next);
                var nameTable = next;
                table(nameTable, types[t].Names.Select(n => n.Name).ToList());
                next += 16 + 8 * types[t].Names.Count;
                for (var n = 0; n < types[t].Names.Count; n++)
                {
                    var languages = types[t].Names[n].Languages;
                    write(nameTable + 16 + 8 * n, nameField(types[t].Names[n].Name));
                    write(nameTable + 16 + 8 * n + 4, unchecked((int)0x80000000) | next);
                    var languageTable = next;
                    BitConverter.GetBytes((ushort)languages.Count).CopyTo(result, languageTable + 14);
                    next += 16 + 8 * languages.Count;
                    for (var l = 0; l < languages.Count; l++)
                    {
                        write(languageTable + 16 + 8 * l, languages[l].Language);
                        write(languageTable + 16 + 8 * l + 4, entry);
                        write(entry, address + dataOffset);
                        write(entry + 4, languages[l].Data.Length);
                        entry += 16;
                        languages[l].Data.CopyTo(result, dataOffset);
                        dataOffset += Align(languages[l].Data.Length, 8);
                    }
                }
            }
            return result;
        }

        private static IEnumerable<object> Sort(IEnumerable<object> keys)
        {
            var list = new List<object>();
            foreach (var key in keys)
            {
                if (!list.Any(k => Same(k, key)))
                    list.Add(key);
            }
            return list.OfType<string>().OrderBy(s => s.ToUpperInvariant(), StringComparer.Ordinal).Cast<object>()
                .Concat(list.OfType<int>().OrderBy(i => i).Cast<object>());
        }
    }
}
