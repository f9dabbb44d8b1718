using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Reads the images of icons. Each bitmap's Tag is an <see cref="IconInformation"/>, which <see cref="IconComparer"/> uses.
    /// </summary>
    public static class IconUtilities
    {
        /// <summary>
        /// Every image of an .ico file, or of the icon groups of a module (.dll, .exe).
        /// For a module, a given <paramref name="index"/> selects one group: its position when 0 or more,
        /// its resource id when negative (the shell's "path,index" convention).
        /// </summary>
        public static IReadOnlyList<Bitmap> LoadIcons(string path, int? index = null)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            if (IOUtilities.PathGetExtension(path).EqualsIgnoreCase(".ico"))
                return LoadIconFile(path);

            var list = new List<Bitmap>();
            using (var file = new ResourceFile(path))
            {
                var groups = file.Resources.Where(r => r.ResourceType == ResourceType.RT_GROUP_ICON).ToList();
                var icons = file.Resources.OfType<IconResource>().ToList();
                for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
                {
                    var group = groups[groupIndex];
                    if (index.HasValue && (index.Value >= 0 ? index.Value != groupIndex : "#" + (-index.Value) != group.Name))
                        continue;

                    // GRPICONDIR: reserved, type, count (3 WORDs), then 14-byte GRPICONDIRENTRY items whose last WORD is the RT_ICON id.
                    var data = group.Data;
                    int count = data.Length >= 6 ? BitConverter.ToUInt16(data, 4) : 0;
                    for (int i = 0; i < count && 6 + i * 14 + 14 <= data.Length; i++)
                    {
                        int entry = 6 + i * 14;
                        var id = "#" + BitConverter.ToUInt16(data, entry + 12);
                        var icon = icons.FirstOrDefault(r => r.Name == id);
                        if (icon?.Icon == null)
                            continue;

                        var bitmap = new Bitmap(icon.Icon);
                        bitmap.Tag = new IconInformation { Id = id, Index = i, GroupId = group.Name, GroupIndex = groupIndex, ColorCount = data[entry + 2] };
                        list.Add(bitmap);
                    }
                }
            }
            return list;
        }

        private static List<Bitmap> LoadIconFile(string path)
        {
            // ICONDIR: reserved, type, count (3 WORDs), then 16-byte ICONDIRENTRY items ending with the image's size and offset.
            var bytes = File.ReadAllBytes(path);
            var list = new List<Bitmap>();
            int count = bytes.Length >= 6 ? BitConverter.ToUInt16(bytes, 4) : 0;
            for (int i = 0; i < count && 6 + i * 16 + 16 <= bytes.Length; i++)
            {
                int entry = 6 + i * 16;
                int size = BitConverter.ToInt32(bytes, entry + 8);
                int offset = BitConverter.ToInt32(bytes, entry + 12);
                if (size <= 0 || offset < 0 || offset + size > bytes.Length)
                    continue;

                // A one-image .ico around the entry's image data, read by System.Drawing.Icon (PNG images included).
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    writer.Write((ushort)0);
                    writer.Write((ushort)1);
                    writer.Write((ushort)1);
                    writer.Write(bytes, entry, 12);
                    writer.Write(22);
                    writer.Write(bytes, offset, size);
                    writer.Flush();
                    ms.Position = 0;
                    using (var icon = new Icon(ms))
                    {
                        var bitmap = icon.ToBitmap();
                        bitmap.Tag = new IconInformation { Id = i.ToString(), Index = i, ColorCount = bytes[entry + 2] };
                        list.Add(bitmap);
                    }
                }
            }
            return list;
        }
    }
}
