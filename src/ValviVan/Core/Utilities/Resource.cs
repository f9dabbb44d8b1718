using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Supports loading and changing of a single resource in a <see cref="ResourceFile"/>
    /// </summary>
    /// <remarks>Unless strings are used, the <see cref="Data"/> property can be used to change a resource without the need to recompile it first.</remarks>
    internal class Resource : IDisposable
    {
        internal ResourceFile _file;
        private byte[] _data;
        private bool _dataLoaded;
        internal bool _dataChanged;
        private IntPtr _namePtr;
        private IntPtr _typePtr;

        internal Resource(ResourceFile file, string type, string name, ushort langId)
        {
            _file = file;
            Type = type;
            Name = name;
            LangId = langId;
        }

        /// <summary>
        /// Gets the language identifier of the resource.
        /// </summary>
        /// <value>
        /// The language identifier.
        /// </value>
        public ushort LangId { get; }

        /// <summary>
        /// Gets the name of the resource.
        /// </summary>
        /// <remarks>
        /// If the name is an integer it will be preceded by "#" which can be parsed into an unsigned
        /// 16-bit integer.
        /// </remarks>
        public string Name { get; }

        /// <summary>
        /// Gets the resource type, e.g. <see cref="ResourceType.RT_ICON"/>.
        /// </summary>
        /// <remarks>
        /// If the type is an integer it will be preceded by "#" which can be parsed into an unsigned
        /// 16-bit integer
        /// </remarks>
        public string Type { get; }

        /// <summary>
        /// Gets the integral value of <see cref="Type"/> if it's an integral value, otherwise zero.
        /// </summary>
        /// <value>The type integer.</value>
        public ushort TypeInteger
        {
            get
            {
                // Parsing throws if the text after "#" is not a number in 0 to 65535.
                if (Type.StartsWith("#")) return ushort.Parse(Type.Substring(1));
                else return 0;
            }
        }

        /// <summary>
        /// Gets the integral value of <see cref="Name"/> if it's an integral value, otherwise zero.
        /// </summary>
        /// <value>The name integer.</value>
        public ushort NameInteger
        {
            get
            {
                if (Name.StartsWith("#")) return ushort.Parse(Name.Substring(1));
                else return 0;
            }
        }

        internal IntPtr NamePtr
        {
            get
            {
                var value = NameInteger;
                // An integral name is passed as its number in the pointer itself; a zero value
                // falls through to the string path.
                if (value != 0) return new IntPtr(value);
                // The unmanaged string is created once and reused until FreePtrs or Dispose
                // releases it.
                if (_namePtr == IntPtr.Zero) _namePtr = Marshal.StringToHGlobalUni(Name);
                return _namePtr;
            }
        }

        internal IntPtr TypePtr
        {
            get
            {
                var value = TypeInteger;
                // Same integer-or-string rule as NamePtr, applied to the type.
                if (value != 0) return new IntPtr(value);
                if (_typePtr == IntPtr.Zero) _typePtr = Marshal.StringToHGlobalUni(Type);
                return _typePtr;
            }
        }

        internal void FreePtrs()
        {
            if (_namePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_namePtr);
                _namePtr = IntPtr.Zero;
            }

            if (_typePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_typePtr);
                _typePtr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Gets the resource type name, e.g. <c>RT_ICON"</c>.
        /// </summary>
        /// <value>The name of the resource type.</value>
        public string TypeName
        {
            get
            {
                var type = ResourceType;
                if (type == ResourceType.RT_NAMED) return Type;
                return type.ToString();
            }
        }

        /// <summary>
        /// Gets the type of the resource for known resources.
        /// </summary>
        /// <value>The type of the resource.</value>
        public ResourceType ResourceType
        {
            get { return GetResourceType(Type); }
        }

        /// <summary>
        /// Gets or sets the resource data.
        /// </summary>
        public byte[] Data
        {
            get
            {
                if (_dataLoaded) return _data;
                _data = LoadData();
                _dataLoaded = true;
                return _data;
            }

            set
            {
                // Assigning contents equal to the current data leaves _dataChanged untouched, so
                // no needless write-back happens.
                if (Equals(_data, value)) return;
                _data = value;
                _dataChanged = true;
                // Marking the data loaded keeps a later read from overwriting the assigned value
                // with the stored one.
                _dataLoaded = true;
            }
        }

        private static bool Equals(byte[] left, byte[] right)
        {
            if (left == null) return right == null;
            // Reference equality short-circuits the byte loop when the same array is assigned
            // again.
            if (left.Equals(right)) return true;
            if (right == null) return false;
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }

        /// <summary>
        /// Loads resource data from the owning ResourceFile
        /// </summary>
        /// <returns>The resource data byte array</returns>
        protected virtual byte[] LoadData()
        {
            return _file.LoadData(this);
        }

        /// <summary>
        /// Gets the resource type for a specified type name.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static ResourceType GetResourceType(string type)
        {
            if (type == null) throw new ArgumentNullException("type");
            // A "#" number with no matching ResourceType member falls back to RT_NAMED.
            if (type.Length > 0 && type.StartsWith("#")) return Conversions.ChangeType<ResourceType>(type.Substring(1), ResourceType.RT_NAMED);
            return ResourceType.RT_NAMED;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return TypeName + ":" + Name + ":" + LangId.ToString();
        }

        /// <summary>
        /// Releases all resources used by this <see cref="T:Resource"/>.
        /// </summary>
        public virtual void Dispose()
        {
            FreePtrs();
        }
    }

    /// <summary>
    /// Wrapper for string block resources
    /// </summary>
    internal sealed class StringResource : Resource
    {
        // Strings from current block, if a string does not exists then it's not mapped
        private readonly Dictionary<ushort, string> _strings = new Dictionary<ushort, string>();

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="file">The WIN32 resource file that owns this resource.</param>
        /// <param name="type">The type integer.</param>
        /// <param name="name">The name integer.</param>
        /// <param name="langId">The language identifier.</param>
        internal StringResource(ResourceFile file, string type, string name, ushort langId)
            : base(file, type, name, langId)
        {
        }

        public IReadOnlyDictionary<ushort, string> Strings
        {
            get
            {
                // Reading Data forces LoadData on first access, which is what fills _strings; the
                // value itself is not needed.
                var data = Data;
                return _strings;
            }
        }

        public bool SetValue(ushort id, string str)
        {
            // Reading Data first makes sure _strings has been filled from the stored block.
            var data = Data;
            if (str == null)
            {
                if (!_strings.Remove(id))
                {
                    return false;
                }
            }
            else
            {
                string value;
                // Only ids already present in the block can be changed; adding a new id throws,
                // removing uses a null string.
                if (!_strings.TryGetValue(id, out value))
                    throw new ArgumentException(null, "id");

                if (value == str)
                {
                    // nothing to change
                    return false;
                }

                _strings[id] = str;
            }

            // The block is rebuilt after every change, and assigning Data marks the resource as
            // changed.
            WriteData();
            return true;
        }

        private void WriteData()
        {
            using (var ms = new MemoryStream())
            {
                var w = new BinaryWriter(ms, Encoding.Unicode);
                for (int i = 0; i < 16; ++i)
                {
                    // A string-table block holds 16 strings; block N (NameInteger) covers ids
                    // (N-1)*16 to (N-1)*16+15, e.g. block 2 covers ids 16 to 31. Every slot is
                    // written, absent ids as a zero length, so the block always has exactly 16
                    // entries.
                    var resourceId = (ushort)((NameInteger - 1) * 16 + i);

                    string stringValue;
                    if (_strings.TryGetValue(resourceId, out stringValue))
                    {
                        // Each entry is a 16-bit character count followed by UTF-16 characters
                        // with no terminator, matching what LoadData reads back.
                        w.Write((ushort)stringValue.Length);
                        w.Write(stringValue.ToCharArray());
                    }
                    else
                    {
                        w.Write((ushort)0);
                    }
                }

                Data = ms.ToArray();
            }
        }

        protected override byte[] LoadData()
        {
            var data = base.LoadData();

            if (data != null && data.Length != 0)
            {
                using (var ms = new MemoryStream(data))
                {
                    var r = new BinaryReader(ms, Encoding.Unicode);

                    for (int i = 0; i < 16; ++i)
                    {
                        // A block shorter than 16 entries stops reading here instead of throwing
                        // at end of stream.
                        if (r.BaseStream.Position == data.Length) break; // Done
                        var stringLength = r.ReadInt16();
                        // A zero length marks an unused slot; it is not added, so Strings and
                        // SetValue treat it as absent.
                        if (stringLength != 0)
                        {
                            var resourceId = (ushort)((NameInteger - 1) * 16 + i);
                            var str = new string(r.ReadChars(stringLength));

                            _strings.Add(resourceId, str);
                        }
                    }
                }
            }

            return data;
        }
    }

    /// <summary>
    /// Wrapper for icon type resources
    /// </summary>
    internal class IconResource : Resource
    {
        // the icon object of this class, will be loaded first time icon is requested
        private System.Drawing.Bitmap _icon;

        // true if we own _icon object, false if we don't
        private bool _ownedIcon;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="file">The WIN32 resource file that owns this resource.</param>
        /// <param name="type">The type integer.</param>
        /// <param name="name">The name integer.</param>
        /// <param name="langId">The language identifier.</param>
        internal IconResource(ResourceFile file, string type, string name, ushort langId)
            : base(file, type, name, langId)
        {
        }

        public System.Drawing.Bitmap Icon
        {
            get
            {
                if (_icon == null)
                {
                    // Cleared first so that if creation fails below, the setter and Dispose will
                    // not dispose a bitmap this class does not own.
                    _ownedIcon = false;

                    int len;
                    // 0x00030000 is the icon format version passed to CreateIconFromResourceEx;
                    // zero width and height keep the size stored in the resource.
                    var iconPtr = ResourceFile.CreateIconFromResourceEx(_file.LockData(this, out len), len, true, 0x00030000, 0, 0, ResourceFile.LR.LR_DEFAULTCOLOR);
                    if (iconPtr == IntPtr.Zero)
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }

                    using (var icon = System.Drawing.Icon.FromHandle(iconPtr))
                    {
                        // The bitmap is a copy, so the icon handle and the Icon wrapper can be
                        // released while _icon stays usable.
                        _icon = icon.ToBitmap();
                        if (_icon != null)
                        {
                            _ownedIcon = true;
                            
                            // remember the bitmap data now in this IconResource and don't change it from now on
                            using (var ms = new System.IO.MemoryStream())
                            {
                                _icon.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                Data = ms.ToArray();
                                // Loading the icon re-encodes it as PNG into Data, but that alone
                                // must not count as an edit, so the changed flag is reset.
                                _dataChanged = false;
                            }
                        }
                    }

                    // The handle from CreateIconFromResourceEx is destroyed here whether or not
                    // the bitmap was produced.
                    ShellUtilities.DestroyIcon(iconPtr);
                }

                return _icon;
            }

            set
            {
                // Only a bitmap this class created is disposed; one supplied through the setter
                // stays with the caller.
                if (_icon != null && _ownedIcon)
                {
                    _icon.Dispose();
                }
                _icon = value;
                // The caller keeps ownership of the assigned bitmap, so Dispose will not release
                // it.
                _ownedIcon = false;

                if (_icon != null)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        _icon.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // Setting an icon stores PNG bytes as the resource data and marks it
                        // changed unless the bytes are identical.
                        Data = ms.ToArray();
                    }
                }
                else
                {
                    Data = null;
                }
            }
        }

        public override void Dispose()
        {
            // Frees the unmanaged name and type strings before releasing the bitmap.
            base.Dispose();
            if (_icon != null)
            {
                if (_ownedIcon)
                {
                    _icon.Dispose();
                }
                _icon = null;
            }
            _ownedIcon = false;
        }
    }
}
