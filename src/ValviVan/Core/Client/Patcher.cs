/*
 * Makes a customized copy of a native proxy DLL. The source file is copied to a target path, and
 * occurrences of known built-in ids in the copy are overwritten in place with ids derived from the
 * proxy's own id. Its string table and icon resources are then rewritten from a
 * ProxyCharacteristics. The derived ids form a chain, each the MD5 hash of the one before, so a
 * given proxy id yields the same six ids on every run. Id patching works on a memory-mapped view
 * with equal-length byte patterns, so the file's size and layout do not change; resource patching
 * goes through ResourceFile and is saved by its Commit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Client
{
    /// <summary>
    /// Patches are applied to a copy only: CreateProxy copies first, then runs PatchIds and
    /// PatchResources on the target path, each reopening the file on its own.
    /// </summary>
    public class Patcher
    {
        /// <summary>
        /// Id built into the source proxy; PatchIds replaces its text forms and its 16 raw bytes
        /// with ProxyCharacteristics.Id.
        /// </summary>
        private static readonly Guid ValviVanSourceProxy = new Guid("479f4170-8d80-4bb1-8f3a-374abb272c2e");

        /// <summary>
        /// Rejects null or an empty id, because every derived id and the default target file name
        /// come from this id.
        /// </summary>
        public Patcher(ProxyCharacteristics proxyCharacteristics)
        {
            if (proxyCharacteristics == null)
                throw new ArgumentNullException(nameof(proxyCharacteristics));

            if (proxyCharacteristics.Id == Guid.Empty)
                throw new ArgumentException(null, nameof(proxyCharacteristics));

            ProxyCharacteristics = proxyCharacteristics;
        }

        public ProxyCharacteristics ProxyCharacteristics { get; }
        /// <summary>
        /// When set, CreateProxy still copies the file but leaves the built-in ids as they are.
        /// </summary>
        public virtual bool DontPatchIds { get; set; }
        /// <summary>
        /// When set, string tables and icons in the copy keep the source's values.
        /// </summary>
        public virtual bool DontPatchResources { get; set; }
        /// <summary>
        /// Optional; Log does nothing while this is null.
        /// </summary>
        public virtual ILogger Logger { get; set; }

        /// <summary>
        /// Each id hashes the one above it: InterfaceId = MD5(Id), LibId = MD5(InterfaceId), down
        /// to PropertySheetHandlerId. Changing the order of these lines changes every id after the
        /// moved one. The values are recomputed on each access.
        /// </summary>
        public Guid InterfaceId => ComputeGuidHash(ProxyCharacteristics.Id);
        public Guid LibId => ComputeGuidHash(InterfaceId);
        public Guid FolderClassId => ComputeGuidHash(LibId);
        public Guid ContextMenuId => ComputeGuidHash(FolderClassId);
        public Guid TraceId => ComputeGuidHash(ContextMenuId);
        public Guid PropertySheetHandlerId => ComputeGuidHash(TraceId);

        /// <summary>
        /// CallerMemberName fills methodName with the calling member's name, so each log line says
        /// which step wrote it.
        /// </summary>
        protected virtual void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null) => Logger?.Log(level, value, methodName);

        /// <summary>
        /// When targetFilePath is null, the target name comes from the id and the architecture,
        /// e.g. "ValviVan.&lt;32 hex digits&gt;.x64.dll" in the source directory.
        /// </summary>
        public virtual void CreateProxy(string sourceFilePath, string targetFilePath = null)
        {
            if (sourceFilePath == null)
                throw new ArgumentNullException(nameof(sourceFilePath));

            // Normalized first, so a relative source path still gives an absolute directory for
            // the default target.
            sourceFilePath = Path.GetFullPath(sourceFilePath);
            if (targetFilePath == null)
            {
                var directory = Path.GetDirectoryName(sourceFilePath);
                var sourceName = Path.GetFileName(sourceFilePath);
                var architecture = ProxyCharacteristics.ProcessorArchitecture;
                // An architecture set in the characteristics is used as given; only Invalid (zero)
                // makes the code read it from the file name.
                if (architecture == NativeProxyArchitecture.Invalid)
                {
                    // The architecture is taken from the second-to-last dotted part, so
                    // "ValviVan.x64.dll" yields x64. A name with two or fewer parts cannot carry
                    // it and is rejected.
                    var parts = sourceName.Split('.');
                    // A part that parses but gives Invalid is rejected just like one that does not
                    // parse.
                    if (parts.Length <= 2 || !Conversions.TryChangeType(parts[parts.Length - 2], out architecture) || architecture == NativeProxyArchitecture.Invalid)
                        throw new NotSupportedException("Don't know how to handle source file path '" + sourceFilePath + "'.");
                }

                // The architecture prints as its enum name, such as x86, x64 or arm64.
                var targetName = "ValviVan." + ProxyCharacteristics.Id.ToString("N") + "." + architecture + ".dll";
                targetFilePath = Path.Combine(directory, targetName);
            }
            else
            {
                targetFilePath = Path.GetFullPath(targetFilePath);
            }

            // Only the copy is patched afterwards; the source file is not edited.
            IOUtilities.FileOverwrite(sourceFilePath, targetFilePath, true, true);
            Log(TraceLevel.Info, "Copied file " + sourceFilePath + " to " + targetFilePath);

            // Ids are patched before resources. The resources step opens the file again by path.
            if (!DontPatchIds)
            {
                PatchIds(targetFilePath);
            }

            if (!DontPatchResources)
            {
                PatchResources(targetFilePath);
            }
        }

        /// <summary>
        /// Builds two parallel lists in which entry i of oldPatterns is replaced by entry i of
        /// newPatterns, then hands both to PatchFile for one scan of the file.
        /// </summary>
        private void PatchIds(string filePath)
        {
            var oldPatterns = new List<byte[]>();
            var newPatterns = new List<byte[]>();

            // Each text pair is added in four forms: as given and lower-cased, each encoded with
            // Encoding.Default and with UTF-16 (Encoding.Unicode). This lets ids stored as narrow
            // or wide strings, in either case, be found.
            void addText(string oldText, string newText)
            {
                oldPatterns.Add(Encoding.Default.GetBytes(oldText));
                newPatterns.Add(Encoding.Default.GetBytes(newText));
                oldPatterns.Add(Encoding.Default.GetBytes(oldText.ToLowerInvariant()));
                newPatterns.Add(Encoding.Default.GetBytes(newText.ToLowerInvariant()));
                oldPatterns.Add(Encoding.Unicode.GetBytes(oldText));
                newPatterns.Add(Encoding.Unicode.GetBytes(newText));
                oldPatterns.Add(Encoding.Unicode.GetBytes(oldText.ToLowerInvariant()));
                newPatterns.Add(Encoding.Unicode.GetBytes(newText.ToLowerInvariant()));
            }

            // ToBinaryText is the 16 bytes of ToByteArray as 32 hex digits. It differs from the
            // "N" text below in the byte order of the first three Guid fields, so both forms are
            // searched.
            addText(ToBinaryText(ValviVanSourceProxy).ToUpperInvariant(), ToBinaryText(ProxyCharacteristics.Id).ToUpperInvariant());
            addText(ValviVanSourceProxy.ToString("N").ToUpperInvariant(), ProxyCharacteristics.Id.ToString("N").ToUpperInvariant());

            // Raw 16-byte ToByteArray forms, one pair per id.
            void addGuid(Guid oldGuid, Guid newGuid)
            {
                oldPatterns.Add(oldGuid.ToByteArray());
                newPatterns.Add(newGuid.ToByteArray());
            }

            // Each built-in id maps to one derived id, and the source proxy id maps to Id itself.
            // All of them are 16 bytes, which meets PatchFile's equal-length rule.
            addGuid(new Guid("86e97d81-c43a-f2fe-136e-dd958ed85b2f"), LibId);
            addGuid(new Guid("e7c1ba46-a035-dc39-7fb4-fd7780682817"), FolderClassId);
            addGuid(new Guid("6033fda0-82e2-f5f3-40a2-dbebcb8a2e0d"), PropertySheetHandlerId);
            addGuid(new Guid("39a9259f-b1ab-02c5-9205-bb16f911b4cd"), TraceId);
            addGuid(ValviVanSourceProxy, ProxyCharacteristics.Id);
            addGuid(new Guid("5d7fa27d-6418-bb80-0ba6-c254d647c77e"), InterfaceId);
            addGuid(new Guid("cf0eba9f-6ea4-e6eb-9f10-2e4305d4229e"), ContextMenuId);

            PatchFile(filePath, oldPatterns.ToArray(), newPatterns.ToArray());
        }

        /// <summary>
        /// Compares only the first pattern.Length bytes. The caller's buffer is as long as the
        /// longest pattern, so the index stays in range.
        /// </summary>
        private static bool StartsWith(byte[] buffer, byte[] pattern)
        {
            for (var i = 0; i < pattern.Length; i++)
            {
                if (buffer[i] != pattern[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Moves a position forward through the whole file via a memory-mapped view. At each
        /// position it tries the patterns in list order and writes the first match's replacement in
        /// place.
        /// </summary>
        private void PatchFile(string filePath, byte[][] oldBytes, byte[][] newBytes)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath));

            if (oldBytes == null)
                throw new ArgumentNullException(nameof(oldBytes));

            if (newBytes == null)
                throw new ArgumentNullException(nameof(newBytes));

            // Replacements are written straight into the mapped file, which cannot grow or shrink,
            // so each new pattern must be exactly as long as its old one.
            if (oldBytes.Length != newBytes.Length)
                throw new ArgumentException(null, nameof(newBytes));

            // With no patterns, the file is not opened at all.
            if (oldBytes.Length == 0)
                return;

            for (var i = 0; i < oldBytes.Length; i++)
            {
                if (oldBytes[i].Length != newBytes[i].Length)
                    throw new ArgumentException(null, nameof(newBytes));
            }

            // Sized to the longest pattern and refilled from the file at each position.
            var buffer = new byte[oldBytes.Max(pattern => pattern.Length)];
            var patchCount = 0;
            using (var file = MemoryMappedFile.CreateFromFile(filePath, FileMode.Open))
            using (var accessor = file.CreateViewAccessor())
            {
                var position = 0;
                while (position < accessor.Capacity)
                {
                    // Near the end, fewer bytes are read; for example, a capacity of 100 at
                    // position 98 with a 32-byte buffer gives min(2, 32) = 2.
                    var count = (int)Math.Min(accessor.Capacity - position, buffer.Length);
                    // A read that returns zero bytes ends the scan.
                    if (accessor.ReadArray(position, buffer, 0, count) == 0)
                        return;

                    // Without a match the scan moves one byte. The first matching pattern wins,
                    // and later ones are not tried at that position.
                    var step = 1;
                    for (var i = 0; i < oldBytes.Length; i++)
                    {
                        if (!StartsWith(buffer, oldBytes[i]))
                            continue;

                        accessor.WriteArray(position, newBytes[i], 0, newBytes[i].Length);
                        // patchCount numbers the applied patches in the log, starting at 0.
                        Log(TraceLevel.Info, "Apply patch#" + patchCount + " to " + filePath + " at " + position + " (0x" + Extensions.ToHex(position) + ")");
                        Log(TraceLevel.Verbose, " Old bytes: " + Conversions.ToHexa(oldBytes[i]));
                        Log(TraceLevel.Verbose, " New bytes: " + Conversions.ToHexa(newBytes[i]));
                        step = oldBytes.Length;
                        patchCount++;
                        break;
                    }
                    position += step;
                }
            }
        }

        /// <summary>
        /// Collects replacement strings keyed by IDS, then walks the file's resources. String table
        /// entries with those keys are replaced, and, when an icon source is set, each icon
        /// resource gets a new bitmap.
        /// </summary>
        private void PatchResources(string filePath)
        {
            var values = new Dictionary<IDS, string>();
            // The proxy id is always written; the other entries are added only when set and not
            // blank, so unset values keep the source's text.
            values[IDS.IDS_PROXYID] = ProxyCharacteristics.Id.ToString("N");

            if (!string.IsNullOrWhiteSpace(ProxyCharacteristics.DisplayName))
            {
                values[IDS.IDS_DISPLAYNAME] = ProxyCharacteristics.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(ProxyCharacteristics.ProgId))
            {
                values[IDS.IDS_PROGID] = ProxyCharacteristics.ProgId;
            }

            if (!string.IsNullOrWhiteSpace(ProxyCharacteristics.Location))
            {
                values[IDS.IDS_LOCATION] = ProxyCharacteristics.Location;
            }

            if (!string.IsNullOrWhiteSpace(ProxyCharacteristics.Name))
            {
                values[IDS.IDS_NAME] = ProxyCharacteristics.Name;
            }

            if (ProxyCharacteristics.Attributes.HasValue)
            {
                // Written as "&H" plus 8 upper-case hex digits of the int value; for example, 0x2A
                // becomes "&H0000002A".
                values[IDS.IDS_ATTRIBUTES] = "&H" + ((int)ProxyCharacteristics.Attributes.Value).ToString("X8");
            }

            if (!string.IsNullOrWhiteSpace(ProxyCharacteristics.RefreshButtonText))
            {
                values[IDS.IDS_REFRESHBUTTONTEXT] = ProxyCharacteristics.RefreshButtonText;
            }

            if (!string.IsNullOrWhiteSpace(ProxyCharacteristics.IpcErrorText))
            {
                values[IDS.IDS_IPCERRORTEXT] = ProxyCharacteristics.IpcErrorText;
            }

            if (ProxyCharacteristics.Options.HasValue)
            {
                // Written in decimal; for example, EnableRootContextMenu alone gives "1".
                values[IDS.IDS_OPTIONS] = ((int)ProxyCharacteristics.Options.Value).ToString();
            }

            // Icons are replaced only when a bitmap or a non-blank icon file path is given.
            var patchIcons = ProxyCharacteristics.IconBitmap != null || !string.IsNullOrWhiteSpace(ProxyCharacteristics.IconFilePath);
            // Edits made in the loop are saved only by the Commit call after it.
            using (var file = new ResourceFile(filePath, false))
            {
                foreach (var resource in file.Resources)
                {
                    Log(TraceLevel.Verbose, "Resource(" + resource.GetType().Name + "): " + resource?.ToString());
                    if (resource is StringResource stringResource)
                    {
                        // ToArray takes a snapshot of the entries, so SetValue can change the
                        // table during the loop.
                        foreach (var entry in stringResource.Strings.ToArray())
                        {
                            Log(TraceLevel.Verbose, " String Table " + entry.Key + "='" + entry.Value + "'");
                            // The entry key is cast to IDS; keys with no value in the dictionary
                            // are left unchanged.
                            if (values.TryGetValue((IDS)entry.Key, out var value))
                            {
                                Log(TraceLevel.Info, " Set String Table '" + resource.Name + "' Value (" + entry.Key + "/" + (IDS)entry.Key + "): '" + value + "'");
                                stringResource.SetValue(entry.Key, value);
                            }
                        }
                    }
                    else if (patchIcons && resource is IconResource iconResource)
                    {
                        // The existing icon's width is used for both sides, so a 32-wide icon gets
                        // a 32x32 replacement.
                        var size = iconResource.Icon.Size.Width;
                        var bitmap = GetIcon(size);
                        Log(TraceLevel.Info, " Set Icon '" + resource.Name + "' Size (" + size + ") bmp size: " + bitmap.Width + "x" + bitmap.Height);
                        iconResource.Icon = bitmap;
                    }
                }
                file.Commit();
            }
        }

        /// <summary>
        /// Sources are tried in order: IconBitmap scaled to size, then the best image of an .ico
        /// file, then any other image file scaled to size.
        /// </summary>
        private Bitmap GetIcon(int size)
        {
            if (ProxyCharacteristics.IconBitmap != null)
                return new Bitmap(ProxyCharacteristics.IconBitmap, size, size);

            // Neither source is set, so there is nothing to draw from.
            if (string.IsNullOrWhiteSpace(ProxyCharacteristics.IconFilePath))
                throw new InvalidOperationException();

            // The extension comparison ignores case, so ".ICO" also takes this path.
            if (Conversions.EqualsIgnoreCase(Path.GetExtension(ProxyCharacteristics.IconFilePath), ".ico", false))
            {
                var icons = IconUtilities.LoadIcons(ProxyCharacteristics.IconFilePath, null);
                // Checked here because First below throws on an empty list.
                if (icons.Count == 0)
                    throw new NotSupportedException("Icon file '" + ProxyCharacteristics.IconFilePath + "' has no icons.");

                // An exact-size image is returned as it is and must stay alive; every other loaded
                // image is disposed in finally.
                Bitmap exactMatch = null;
                try
                {
                    exactMatch = icons.FirstOrDefault(icon => icon.Width == size && icon.Height == size);
                    if (exactMatch != null)
                        return exactMatch;

                    // Otherwise the widest image is rescaled; for example, a 256 image for a size
                    // of 48. new Bitmap makes a separate copy, so the source can be disposed.
                    return new Bitmap(icons.OrderByDescending(icon => icon.Width).First(), size, size);
                }
                finally
                {
                    foreach (var icon in icons)
                    {
                        if (!ReferenceEquals(icon, exactMatch))
                        {
                            icon.Dispose();
                        }
                    }
                }
            }

            // Other formats load through Image.FromFile; the cast to Bitmap throws for a
            // non-bitmap image such as a metafile. The scaled copy outlives the disposed source.
            using (var image = (Bitmap)Image.FromFile(ProxyCharacteristics.IconFilePath))
            {
                return new Bitmap(image, size, size);
            }
        }

        /// <summary>
        /// MD5's 16-byte digest fits Guid's 16-byte constructor exactly, which gives a repeatable
        /// new id from an id.
        /// </summary>
        private static Guid ComputeGuidHash(Guid guid)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(guid.ToByteArray()));
            }
        }

        /// <summary>
        /// Bytes in ToByteArray order, each as two upper-case hex digits.
        /// </summary>
        private static string ToBinaryText(Guid guid)
        {
            var sb = new StringBuilder();
            foreach (var b in guid.ToByteArray())
            {
                sb.AppendFormat("{0:X2}", b);
            }
            return sb.ToString();
        }
    }
}
