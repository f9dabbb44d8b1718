// Stands in for the shell's link classes: CLSID_ShellLink (IShellLinkW, IPersistFile), which reads
// and writes .lnk files in the Shell Link binary format (the header, the target's id list in the
// namespace stand-in's layout, the link info's local base path, the string data; extra data blocks
// are skipped on reading), and CLSID_FolderShortcut (the same interfaces), whose IPersistFile works
// on a folder: the folder holds the link as target.lnk and a desktop.ini whose [.ShellClassInfo]
// CLSID2 names the folder shortcut class.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIns
{
    /// <summary>
    /// Registers COM factories for the plain link class and the folder shortcut class; each call
    /// builds a native COM object over a fresh LinkState, which every interface method reads or
    /// changes. Setters mark the state dirty. Load fills the state from a file's bytes through Read
    /// and clears Dirty. Save turns the state back into bytes through Write, and for a folder
    /// shortcut it also creates the folder and its desktop.ini. TryLoad gives managed callers the
    /// same parsed state without going through COM.
    /// </summary>
    internal static class Shell32ShellLink
    {
        public static readonly Guid CLSID_ShellLink = new Guid("00021401-0000-0000-c000-000000000046");
        public static readonly Guid CLSID_FolderShortcut = new Guid("0afaced1-e828-11d1-9187-b532f1e9575d");
        private static readonly Guid IID_IPersist = new Guid("0000010c-0000-0000-c000-000000000046");
        private static readonly Guid IID_IPersistFile = new Guid("0000010b-0000-0000-c000-000000000046");
        private static readonly Guid IID_IShellLinkW = new Guid("000214f9-0000-0000-c000-000000000046");
        private const int HeaderSize = 0x4C;
        private const int HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;
        private const int VolumeIDAndLocalBasePath = 0x1;
        private const int DRIVE_FIXED = 3;
        private const int SW_SHOWNORMAL = 1;

        public sealed class LinkState
        {
            public bool IsFolderShortcut;
            public string CurrentFile;
            public bool Dirty;
            public string Path;
            public byte[] IdList; // with its terminator
            public string Description, RelativePath, WorkingDirectory, Arguments, IconLocation;
            public int IconIndex, ShowCommand = SW_SHOWNORMAL, HotKey, FileAttributes, FileSize;
            public long CreationTime, AccessTime, WriteTime;
        }

        /// <summary>Serves the link classes (called when the stand-ins are installed, see Shell32.DefaultMenu.cs).</summary>
        public static bool Register()
        {
            Ole32CoCreateInstance.Register(CLSID_ShellLink, (riid, ppv) => Create(false).Give(riid, ppv));
            Ole32CoCreateInstance.Register(CLSID_FolderShortcut, (riid, ppv) => Create(true).Give(riid, ppv));
            return true;
        }

        /// <summary>The state of the link file at <paramref name="path"/>, null if it is no link.</summary>
        public static LinkState TryLoad(string path)
        {
            var state = new LinkState();
            try
            {
                Read(state, File.ReadAllBytes(path));
                return state;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentException)
            {
                return null;
            }
        }

        private static NativeComObject Create(bool folderShortcut)
        {
            var getClassId = new NativeComObject.Method1((self, pclsid) =>
            {
                Marshal.StructureToPtr(State(self).IsFolderShortcut ? CLSID_FolderShortcut : CLSID_ShellLink, pclsid, false);
                return NativeComObject.S_OK;
            });
            return new NativeComObject(new LinkState { IsFolderShortcut = folderShortcut })
                .Add(IID_IShellLinkW,
                    new Shell32Namespace.Method4((self, pszFile, cch, pfd, fFlags) => GetPath(State(self), pszFile, NativeComObject.Int(cch), pfd)),
                    new NativeComObject.Method1((self, ppidl) =>
                    {
                        var ids = State(self).IdList;
                        Marshal.WriteIntPtr(ppidl, ids == null ? IntPtr.Zero : CoTaskMemCopy(ids));
                        return ids == null ? Shell32Namespace.S_FALSE : NativeComObject.S_OK;
                    }),
                    new NativeComObject.Method1((self, pidl) => SetTarget(State(self), Shell32Namespace.PathOf(pidl), IdListBytes(pidl))),
                    new NativeComObject.Method2((self, psz, cch) => GetString(State(self).Description, psz, NativeComObject.Int(cch))),
                    new NativeComObject.Method1((self, psz) => Set(self, s => s.Description = Marshal.PtrToStringUni(psz))),
                    new NativeComObject.Method2((self, psz, cch) => GetString(State(self).WorkingDirectory, psz, NativeComObject.Int(cch))),
                    new NativeComObject.Method1((self, psz) => Set(self, s => s.WorkingDirectory = Marshal.PtrToStringUni(psz))),
                    new NativeComObject.Method2((self, psz, cch) => GetString(State(self).Arguments, psz, NativeComObject.Int(cch))),
                    new NativeComObject.Method1((self, psz) => Set(self, s => s.Arguments = Marshal.PtrToStringUni(psz))),
                    new NativeComObject.Method1((self, pw) =>
                    {
                        Marshal.WriteInt16(pw, (short)State(self).HotKey);
                        return NativeComObject.S_OK;
                    }),
                    new NativeComObject.Method1((self, w) => Set(self, s => s.HotKey = NativeComObject.Int(w) & 0xFFFF)),
                    new NativeComObject.Method1((self, pi) =>
                    {
                        Marshal.WriteInt32(pi, State(self).ShowCommand);
                        return NativeComObject.S_OK;
                    }),
                    new NativeComObject.Method1((self, i) => Set(self, s => s.ShowCommand = NativeComObject.Int(i))),
                    new NativeComObject.Method3((self, psz, cch, piIcon) =>
                    {
                        Marshal.WriteInt32(piIcon, State(self).IconIndex);
                        return GetString(State(self).IconLocation, psz, NativeComObject.Int(cch));
                    }),
                    new NativeComObject.Method2((self, psz, i) => Set(self, s => { s.IconLocation = Marshal.PtrToStringUni(psz); s.IconIndex = NativeComObject.Int(i); })),
                    new NativeComObject.Method2((self, psz, reserved) => Set(self, s => s.RelativePath = Marshal.PtrToStringUni(psz))),
                    new NativeComObject.Method2((self, hwnd, fFlags) => Resolve(State(self))),
                    new NativeComObject.Method1((self, psz) =>
                    {
                        var path = Marshal.PtrToStringUni(psz);
                        return string.IsNullOrEmpty(path) ? NativeComObject.E_INVALIDARG : SetTarget(State(self), path, null);
                    }))
                .Add(IID_IPersist, getClassId)
                .Add(IID_IPersistFile,
                    getClassId,
                    new NativeComObject.Method((self) => State(self).Dirty ? NativeComObject.S_OK : Shell32Namespace.S_FALSE),
                    new NativeComObject.Method2((self, psz, dwMode) => Load(State(self), Marshal.PtrToStringUni(psz))),
                    new NativeComObject.Method2((self, psz, fRemember) => Save(State(self), psz == IntPtr.Zero ? null : Marshal.PtrToStringUni(psz), NativeComObject.Int(fRemember) != 0)),
                    new NativeComObject.Method1((self, psz) => NativeComObject.S_OK),
                    new NativeComObject.Method1((self, ppsz) =>
                    {
                        var current = State(self).CurrentFile;
                        Marshal.WriteIntPtr(ppsz, current == null ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(current));
                        return current == null ? Shell32Namespace.S_FALSE : NativeComObject.S_OK;
                    }));
        }

        private static LinkState State(IntPtr self) => NativeComObject.StateOf<LinkState>(self);

        private static int Set(IntPtr self, Action<LinkState> set)
        {
            var state = State(self);
            set(state);
            state.Dirty = true;
            return NativeComObject.S_OK;
        }

        // a folder shortcut is the folder; its link is the folder's target.lnk
        private static string LinkFile(LinkState state, string path) => state.IsFolderShortcut ? Path.Combine(path, "target.lnk") : path;

        private static int Load(LinkState state, string path)
        {
            if (string.IsNullOrEmpty(path))
                return NativeComObject.E_INVALIDARG;

            try
            {
                Read(state, File.ReadAllBytes(LinkFile(state, path)));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentException)
            {
                return Error(e);
            }
            state.CurrentFile = path;
            state.Dirty = false;
            return NativeComObject.S_OK;
        }

        private static int Save(LinkState state, string path, bool remember)
        {
            path = path ?? state.CurrentFile;
            if (string.IsNullOrEmpty(path))
                return NativeComObject.E_INVALIDARG;

            try
            {
                if (state.IsFolderShortcut)
                {
                    Directory.CreateDirectory(path);
                }
                File.WriteAllBytes(LinkFile(state, path), Write(state));
                if (state.IsFolderShortcut)
                {
                    var ini = Path.Combine(path, "desktop.ini");
                    Kernel32Profile.Write(ini, ".ShellClassInfo", "CLSID2", CLSID_FolderShortcut.ToString("B").ToUpperInvariant());
                    Kernel32Profile.Write(ini, ".ShellClassInfo", "Flags", "2");
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Error(e);
            }
            if (remember)
            {
                state.CurrentFile = path;
                state.Dirty = false;
            }
            return NativeComObject.S_OK;
        }

        private static int Error(Exception e)
        {
            if (e is FileNotFoundException)
                return unchecked((int)0x80070002);
            if (e is DirectoryNotFoundException)
                return unchecked((int)0x80070003);
            if (e is UnauthorizedAccessException)
                return Shell32Namespace.ERROR_ACCESS_DENIED;
            return e is IOException && (e.HResult & 0xFFFF0000) == 0x80070000 ? e.HResult : Shell32Namespace.E_FAIL;
        }

        // the target and what the link records of it (attributes, times, size), as SetPath does
        private static int SetTarget(LinkState state, string path, byte[] idList)
        {
            if (path == null && idList == null)
                return NativeComObject.E_INVALIDARG;

            state.Path = path;
            state.IdList = idList ?? (path != null && Shell32Namespace.Exists(path) ? IdListBytes(Shell32Namespace.ToPidl(path)) : null);
            var info = path == null ? null : Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            if (info != null && info.Exists)
            {
                state.FileAttributes = (int)info.Attributes & 0xFFFF;
                state.CreationTime = info.CreationTimeUtc.ToFileTimeUtc();
                state.AccessTime = info.LastAccessTimeUtc.ToFileTimeUtc();
                state.WriteTime = info.LastWriteTimeUtc.ToFileTimeUtc();
                state.FileSize = info is FileInfo file ? (int)file.Length : 0;
            }
            state.Dirty = true;
            return NativeComObject.S_OK;
        }

        // the target found where the link says, else by its relative path from the link's folder
        private static int Resolve(LinkState state)
        {
            if (state.Path != null && Shell32Namespace.Exists(state.Path))
                return NativeComObject.S_OK;

            if (state.RelativePath != null && state.CurrentFile != null)
            {
                var path = Shell32Namespace.Normalize(Path.Combine(Path.GetDirectoryName(LinkFile(state, state.CurrentFile)), state.RelativePath));
                if (Shell32Namespace.Exists(path))
                    return SetTarget(state, path, null);
            }
            return unchecked((int)0x80070002);
        }

        private static int GetPath(LinkState state, IntPtr pszFile, int cch, IntPtr pfd)
        {
            if (pfd != IntPtr.Zero)
            {
                // WIN32_FIND_DATAW
                var data = new byte[592];
                BitConverter.GetBytes(state.FileAttributes).CopyTo(data, 0);
                BitConverter.GetBytes(state.CreationTime).CopyTo(data, 4);
                BitConverter.GetBytes(state.AccessTime).CopyTo(data, 12);
                BitConverter.GetBytes(state.WriteTime).CopyTo(data, 20);
                BitConverter.GetBytes(state.FileSize).CopyTo(data, 32);
                var name = Encoding.Unicode.GetBytes(state.Path == null ? "" : Path.GetFileName(state.Path));
                Array.Copy(name, 0, data, 44, Math.Min(name.Length, 518));
                Marshal.Copy(data, 0, pfd, data.Length);
            }
            var hr = GetString(state.Path, pszFile, cch);
            return hr == NativeComObject.S_OK && state.Path == null ? Shell32Namespace.S_FALSE : hr;
        }

        // copies a string into a caller's buffer of cch characters, cut to fit
        private static int GetString(string value, IntPtr psz, int cch)
        {
            if (psz == IntPtr.Zero || cch <= 0)
                return NativeComObject.E_INVALIDARG;

            var chars = ((value ?? "").Length < cch ? value ?? "" : value.Substring(0, cch - 1)) + "\0";
            Marshal.Copy(chars.ToCharArray(), 0, psz, chars.Length);
            return NativeComObject.S_OK;
        }

        private static byte[] IdListBytes(IntPtr pidl)
        {
            if (pidl == IntPtr.Zero)
                return null;

            var size = 0;
            for (int cb; (cb = (ushort)Marshal.ReadInt16(pidl, size)) != 0; size += cb)
            {
            }
            var bytes = new byte[size + 2];
            Marshal.Copy(pidl, bytes, 0, bytes.Length);
            return bytes;
        }

        private static IntPtr CoTaskMemCopy(byte[] bytes)
        {
            var p = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            return p;
        }

        #region The Shell Link binary format

        private static byte[] Write(LinkState state)
        {
            var strings = new[] { state.Description, state.RelativePath, state.WorkingDirectory, state.Arguments, state.IconLocation };
            var flags = IsUnicode | (state.IdList != null ? HasLinkTargetIDList : 0) | (state.Path != null ? HasLinkInfo : 0);
            for (int i = 0; i < strings.Length; i++)
            {
                flags |= strings[i] != null ? HasName << i : 0;
            }

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(HeaderSize);
                writer.Write(CLSID_ShellLink.ToByteArray());
                writer.Write(flags);
                writer.Write(state.FileAttributes);
                writer.Write(state.CreationTime);
                writer.Write(state.AccessTime);
                writer.Write(state.WriteTime);
                writer.Write(state.FileSize);
                writer.Write(state.IconIndex);
                writer.Write(state.ShowCommand);
                writer.Write((ushort)state.HotKey);
                writer.Write(new byte[10]); // reserved

                if (state.IdList != null)
                {
                    writer.Write((ushort)state.IdList.Length);
                    writer.Write(state.IdList);
                }

                if (state.Path != null)
                {
                    // header with the Unicode offsets, a volume id (fixed drive, no label), the local base path in
                    // the system's code page and in Unicode, an empty common path suffix
                    const int infoHeaderSize = 0x24, volumeIdSize = 0x11;
                    var ansi = Encoding.Default.GetBytes(state.Path + "\0");
                    var unicode = Encoding.Unicode.GetBytes(state.Path + "\0");
                    var basePath = infoHeaderSize + volumeIdSize;
                    var suffix = basePath + ansi.Length;
                    var basePathUnicode = suffix + 1;
                    var suffixUnicode = basePathUnicode + unicode.Length;
                    writer.Write(suffixUnicode + 2);
                    writer.Write(infoHeaderSize);
                    writer.Write(VolumeIDAndLocalBasePath);
                    writer.Write(infoHeaderSize);
                    writer.Write(basePath);
                    writer.Write(0); // no network link
                    writer.Write(suffix);
                    writer.Write(basePathUnicode);
                    writer.Write(suffixUnicode);
                    writer.Write(volumeIdSize);
                    // The volume id always names a fixed drive with serial number 0 and an empty
                    // label, whatever volume the path is on, whereas the shell records the
                    // volume's real drive type, serial number and label.
                    writer.Write(DRIVE_FIXED);
                    writer.Write(0); // serial number
                    writer.Write(0x10); // label offset
                    writer.Write((byte)0);
                    writer.Write(ansi);
                    writer.Write((byte)0);
                    writer.Write(unicode);
                    writer.Write((ushort)0);
                }

                foreach (var value in strings)
                {
                    if (value != null)
                    {
                        writer.Write((ushort)value.Length);
                        writer.Write(Encoding.Unicode.GetBytes(value));
                    }
                }

                writer.Write(0); // terminal block of the extra data
                return stream.ToArray();
            }
        }

        private static void Read(LinkState state, byte[] bytes)
        {
            if (bytes.Length < HeaderSize || BitConverter.ToInt32(bytes, 0) != HeaderSize || new Guid(Slice(bytes, 4, 16)) != CLSID_ShellLink)
                throw new InvalidDataException("Not a shell link.");

            var flags = BitConverter.ToInt32(bytes, 20);
            state.FileAttributes = BitConverter.ToInt32(bytes, 24);
            state.CreationTime = BitConverter.ToInt64(bytes, 28);
            state.AccessTime = BitConverter.ToInt64(bytes, 36);
            state.WriteTime = BitConverter.ToInt64(bytes, 44);
            state.FileSize = BitConverter.ToInt32(bytes, 52);
            state.IconIndex = BitConverter.ToInt32(bytes, 56);
            state.ShowCommand = BitConverter.ToInt32(bytes, 60);
            state.HotKey = BitConverter.ToUInt16(bytes, 64);
            var offset = HeaderSize;

            state.IdList = null;
            if ((flags & HasLinkTargetIDList) != 0)
            {
                var size = BitConverter.ToUInt16(bytes, offset);
                state.IdList = Slice(bytes, offset + 2, size);
                offset += 2 + size;
            }

            state.Path = null;
            if ((flags & HasLinkInfo) != 0)
            {
                var size = BitConverter.ToInt32(bytes, offset);
                var headerSize = BitConverter.ToInt32(bytes, offset + 4);
                if ((BitConverter.ToInt32(bytes, offset + 8) & VolumeIDAndLocalBasePath) != 0)
                {
                    state.Path = headerSize >= 0x24
                        ? CString(bytes, offset + BitConverter.ToInt32(bytes, offset + 28), true) + CString(bytes, offset + BitConverter.ToInt32(bytes, offset + 32), true)
                        : CString(bytes, offset + BitConverter.ToInt32(bytes, offset + 16), false) + CString(bytes, offset + BitConverter.ToInt32(bytes, offset + 24), false);
                }
                offset += size;
            }

            if (state.Path == null && state.IdList != null)
            {
                var pidl = CoTaskMemCopy(state.IdList);
                state.Path = Shell32Namespace.PathOf(pidl);
                Marshal.FreeCoTaskMem(pidl);
            }

            var unicode = (flags & IsUnicode) != 0;
            var strings = new string[5];
            for (int i = 0; i < strings.Length; i++)
            {
                if ((flags & (HasName << i)) == 0)
                    continue;

                var count = BitConverter.ToUInt16(bytes, offset);
                var length = unicode ? 2 * count : count;
                strings[i] = (unicode ? Encoding.Unicode : Encoding.Default).GetString(bytes, offset + 2, length);
                offset += 2 + length;
            }
            state.Description = strings[0];
            state.RelativePath = strings[1];
            state.WorkingDirectory = strings[2];
            state.Arguments = strings[3];
            state.IconLocation = strings[4];
        }

        private static byte[] Slice(byte[] bytes, int offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > bytes.Length)
                throw new InvalidDataException("Truncated shell link.");

            var slice = new byte[count];
            Array.Copy(bytes, offset, slice, 0, count);
            return slice;
        }

        // a null-terminated string of the system's code page or of UTF-16
        private static string CString(byte[] bytes, int offset, bool unicode)
        {
            var end = offset;
            while (end + (unicode ? 1 : 0) < bytes.Length && (bytes[end] != 0 || (unicode && bytes[end + 1] != 0)))
            {
                end += unicode ? 2 : 1;
            }
            if (end >= bytes.Length)
                throw new InvalidDataException("Truncated shell link.");

            return (unicode ? Encoding.Unicode : Encoding.Default).GetString(bytes, offset, end - offset);
        }

        #endregion
    }
}
