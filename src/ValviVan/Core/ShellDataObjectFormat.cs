using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using ShellN;
using HRESULTS = ShellN.HRESULT;

namespace ValviVan.Core;

/// <summary>
/// Manage and convert data dropped in DataObject or IBackgroudDragSourceHandler's dragged content.
/// </summary>
public sealed class ShellDataObjectFormat
{
    [DllImport("user32", EntryPoint = "GetClipboardFormatName", CharSet = CharSet.Unicode)]
    static extern int GetClipboardFormatName(int format, StringBuilder lpszFormatName, int cchMaxCount);

    [DllImport("ole32", EntryPoint = "ReleaseStgMedium")]
    static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    [DllImport("kernel32", EntryPoint = "GlobalLock")]
    static extern IntPtr GlobalLock(IntPtr handle);
    [DllImport("kernel32", EntryPoint = "GlobalUnlock")]
    static extern bool GlobalUnlock(IntPtr handle);
    [DllImport("kernel32", EntryPoint = "GlobalSize")]
    static extern IntPtr GlobalSize(IntPtr handle);

    [DllImport("user32", EntryPoint = "RegisterClipboardFormat", CharSet = CharSet.Unicode)]
    public static extern int RegisterClipboardFormat(string format);

    /// <summary>
    /// Equivalent of the CFSTR_* formats: https://learn.microsoft.com/en-us/windows/win32/api/shlobj_core/nf-shlobj_core-shcreatedatafromdataobject#remarks
    /// </summary>
    public const int CF_HDROP = 15;
    public const int CF_BITMAP = 2;
    public const int CF_TEXT = 1;
    public const int CF_UNICODETEXT = 13;
    public const string CF_RTF = "Rich Text Format";
    public const string CFSTR_SHELLIDLIST = "Shell IDList Array";
    public const string CFSTR_FILENAMEW = "FileNameW";
    public const string CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
    public const string CFSTR_SHELLIDLISTOFFSET = "Shell Object Offsets";
    public const string CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
    public const string CFSTR_PERFORMEDDROPEFFECT = "Performed DropEffect";
    public const string CFSTR_LOGICALPERFORMEDDROPEFFECT = "Logical Performed DropEffect";
    public const string CFSTR_INDRAGLOOP = "InShellDragLoop";
    public const string CFSTR_INETURL = "UniformResourceLocatorW";
    public const string CFSTR_TARGETCLSID = "TargetCLSID";
    public const string CFSTR_DROPDESCRIPTION = "DropDescription";
    public const string CFSTR_SHELLDROPHANDLER = "DropHandlerCLSID";
    public const string CFSTR_INVOKECOMMAND_DROPPARAM = "InvokeCommand DropParam";
    public const string CFSTR_PASTESUCCEEDED = "Paste Succeeded";
    public const string CFSTR_FILECONTENTS = "FileContents";

    private readonly Lazy<object> _convertedData;
    internal List<string> _convertedFiles;
    internal List<byte[]> _convertedDatas;
    private int _format;
    private string _name;
    private byte[] _data;

    internal ShellDataObjectFormat()
    {
        this._convertedData = new(GetValue);
    }

    internal ShellDataObjectFormat(OnDemandDataFormat odf)
    {
        this._convertedData = new(GetValue);
        this.OnDemandDataFormat = odf;
    }

    /// <summary>
    /// Gets the source OnDemandDataFormat.
    /// </summary>
    public OnDemandDataFormat OnDemandDataFormat { get; }

    /// <summary>
    /// Gets or sets the Clipboard data format.
    /// </summary>
    public int Format
    {
        get
        {
            if (this.OnDemandDataFormat != null)
            {
                return this.OnDemandDataFormat.Format;
            }

            return this._format;
        }
        internal set
        {
            this._format = value;
        }
    }

    /// <summary>
    /// Gets or sets the format's name. Equals to "{n}" if clipboard format is unknown. For example, if Format = 1, Name = "CF_TEXT", etc.
    /// </summary>
    public string Name
    {
        get
        {
            if (this.OnDemandDataFormat != null)
            {
                return this.OnDemandDataFormat.Name;
            }

            return this._name;
        }
        internal set
        {
            this._name = value;
        }
    }

    /// <summary>
    /// Gets or sets the data bytes.
    /// </summary>
    public byte[] Data
    {
        get
        {
            if (this.OnDemandDataFormat != null)
            {
                throw new ValviVanException("SHB0048: You cannot get an OnDemandDataFormat's data using this method.");
            }

            return this._data;
        }
        internal set
        {
            this._data = value;
        }
    }

    /// <summary>
    /// Returns a converted data from <see cref="Name"/>+<see cref="Data"/> using <see cref="TryParseDataUsingKnownFormats(string, byte[], out object)"/>.
    /// </summary>
    public object ConvertedData
    {
        get
        {
            if (this.OnDemandDataFormat != null)
            {
                // ConvertedData cannot be produced for an on-demand format, because its bytes are
                // only available through the OnDemandDataFormat instance and not through this
                // object.
                throw new ValviVanException("SHB0049: You cannot get an OnDemandDataFormat's converted data using this method.");
            }

            // When these lists are filled, they take precedence over parsing Data. Parsing is lazy
            // and happens at most once per instance, through the Lazy created in the constructors.
            if (this._convertedDatas != null)
            {
                return this._convertedDatas;
            }

            if (this._convertedFiles != null)
            {
                return this._convertedFiles;
            }

            return this._convertedData.Value;
        }
    }

    /// <summary>
    /// This is the Lazy factory. A false result from the parser is not remembered as a failure; the
    /// value it set (null, or false for FileContents) is what gets cached.
    /// </summary>
    object GetValue()
    {
        TryParseDataUsingKnownFormats(this.Name, this.Data, out var value);
        return value;
    }

    /// <summary>
    /// Converts a data using <see cref="TryParseDataUsingKnownFormats(string, object, out object)"/>.
    /// </summary>
    /// <returns>Returns the value or <paramref name="defaultValue"/> if it cannot be parsed.</returns>
    public static T ParseDataUsingKnownFormats<T>(string name, object data, T defaultValue = default)
    {
        if (TryParseDataUsingKnownFormats(name, data, out var value))
        {
            // The parsed value is converted to T, using the type of defaultValue as a hint. Parse
            // failure and conversion are handled differently: only a failed parse returns
            // defaultValue here.
            return Conversions.ChangeType(value, defaultValue);
        }
        else
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Converts a data using <see cref="TryParseDataUsingKnownFormats(string, byte[], out object)"/>.
    /// </summary>
    public static bool TryParseDataUsingKnownFormats<T>(string name, object data, out T value)
    {
        if (TryParseDataUsingKnownFormats(name, data, out object oValue))
        {
            return Conversions.TryChangeType(oValue, out value);
        }
        else
        {
            value = default;
            return false;
        }
    }

    /// <inheritdoc cref="TryParseDataUsingKnownFormats(string, byte[], out object)"/>
    public static bool TryParseDataUsingKnownFormats(string name, object data, out object value)
    {
        if (data is byte[] bytes)
        {
            return TryParseDataUsingKnownFormats(name, bytes, out value);
        }

        // The whole readable stream is copied from its current position, and that copy is parsed
        // as bytes. Non-readable streams and any other type return false and leave value at
        // default.
        if (data is Stream s && s.CanRead)
        {
            using var ms = new ChunkedMemoryStream();
            s.CopyTo(ms);
            return TryParseDataUsingKnownFormats(name, ms.ToArray(), out value);
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Converts a data byte[] using Clipboard format by name. The format name can either be
    /// the clipboard format number or name, and is case sensitive. If format is unknow, tries to return 'int' as I4 values.
    /// </summary>
    /// <param name="name">Format number or format name, eg: "1", "CF_TEXT", "CF_HDROP", "HTML Format".</param>
    /// <param name="data">The data bytes, eg: <c>byte[]</c>.</param>
    /// <param name="value">The parsed value.</param>
    public static bool TryParseDataUsingKnownFormats(string name, byte[] data, out object value)
    {
        if (data is null)
        {
            value = null;
            return false;
        }

        // get Format name from Format number.
        if (name != null && int.TryParse(name, out var format))
        {
            name = format switch
            {
                CF_TEXT => "CF_TEXT",
                CF_UNICODETEXT => "CF_UNICODETEXT",
                _ => name,
            };
        }

        if (name == "CF_TEXT" || name == "FileName" || name == "UniformResourceLocator")
        {
            if (data.Length >= 1)
            {
                // string ends with '\0'
                value = Encoding.Default.GetString(data, 0, data.Length - 1);
                return true;
            }
        }
        else if (name == CF_RTF)
        {
            if (data.Length >= 1)
            {
                // string ends with '\0'
                value = Encoding.Default.GetString(data, 0, data.Length - 1);
                return true;
            }
        }
        else if (name == "CF_UNICODETEXT" || name == CFSTR_FILENAMEW || name == CFSTR_INETURL || name == CFSTR_INVOKECOMMAND_DROPPARAM)
        {
            if (data.Length >= 2)
            {
                // string ends with '\0'
                value = Encoding.Unicode.GetString(data, 0, data.Length - 2);
                return true;
            }
        }
        else if ((name == CFSTR_TARGETCLSID || name == CFSTR_SHELLDROPHANDLER) && data.Length == 16)
        {
            value = new Guid(data);
            return true;
        }
        else if (name == "HTML Format")
        {
            if (data.Length >= 1)
            {
                // string ends with '\0'
                value = Encoding.UTF8.GetString(data, 0, data.Length - 1);
                return true;
            }
        }
        else if (name == CFSTR_PREFERREDDROPEFFECT || name == CFSTR_LOGICALPERFORMEDDROPEFFECT || name == CFSTR_PERFORMEDDROPEFFECT || name == CFSTR_PASTESUCCEEDED)
        {
            if (data.Length == 4)
            {
                // The same 4-byte DWORD layout is used for every drop-effect style format,
                // including Paste Succeeded.
                value = (DragDropEffects)BitConverter.ToInt32(data, 0);
                return true;
            }
        }
        else if (name == "AsyncFlag")
        {
            if (data.Length == 4)
            {
                // Only the first byte of the 4-byte value is examined. Any nonzero value in that
                // byte gives true.
                value = BitConverter.ToBoolean(data, 0);
                return true;
            }
        }
        else if (name == CFSTR_INDRAGLOOP)
        {
            if (data.Length == 4)
            {
                value = BitConverter.ToBoolean(data, 0);
                return true;
            }
        }
        else if (name == CFSTR_SHELLIDLIST)
        {
            // These parsers are called with throwOnError: true. Malformed data therefore throws
            // out of this Try method instead of returning false.
            value = ParseCFSTR_SHELLIDLISTFormatData(data, throwOnError: true);
            return true;
        }
        else if (name == CFSTR_SHELLIDLISTOFFSET)
        {
            value = ParseCFSTR_SHELLIDLISTOFFSETFormatData(data, throwOnError: true);
            return true;
        }
        else if (name == CFSTR_FILEDESCRIPTORW)
        {
            value = ParseCFSTR_FILEDESCRIPTORFormatData(data, throwOnError: true);
            return true;
        }
        else if (name == CFSTR_DROPDESCRIPTION)
        {
            value = ParseCFSTR_DROPDESCRIPTIONFormatData(data, throwOnError: true);
            return true;
        }
        else if (name == CFSTR_FILECONTENTS)
        {
            // wrong implementation. Not possible to access this stream
            // directly. It's necessary to call GetData(ref formatetcin, out medium)
            // and read the stream from medium.unionmember, correctly specifying the lindex
            // in format etc.
            value = false;
            return false;
        }
        else if (name == "FileDrop" || name == "CF_HDROP")
        {
            // Any other exception from this call propagates, because it uses the parser's default
            // throwOnError.
            value = ParseCF_HDROPFormatData(data);
            return true;
        }
        else if (name == "ComputedDragImage" || name == "DragWindow")
        {
            // unknown!
        }
        else if (data != null && data.Length == 4)
        {
            value = BitConverter.ToInt32(data, 0);
            return true;
        }

        value = null;
        return false;
    }

#pragma warning disable SYSLIB1054
    /// <summary>
    /// This layout matches the native DROPFILES header: a 4-byte offset, an 8-byte POINT and two
    /// 4-byte BOOLs, which is 20 bytes. Built buffers place the file list right after it.
    /// </summary>
    [StructLayout(
        LayoutKind.Sequential,
        CharSet = CharSet.Unicode,
        Pack = 0)]
    private struct DROPFILES
    {
        /// <summary>
        /// Specifies the offset (in bytes) of the double-null terminated list of file names, relative to the beginning of this DROPFILES structure.
        /// </summary>
        public int pFiles;

        /// <summary>
        /// Contains the drop point. The coordinates are specified in client coordinates if fNC is false (typical); otherwise, non-client coordinates are used.
        /// </summary>
        public POINT pt;

        /// <summary>
        /// If true, means the drop point is in non-client area.
        /// </summary>
        public bool fNC;

        /// <summary>
        /// Indicates wither the file name is ANSI (0) or UINICODE (non-0).
        /// </summary>
        public bool fWide;
    }
#pragma warning restore SYSLIB1054

    /// <summary>
    /// Parses a CF_HDROP format data.
    /// </summary>
    /// <param name="data">CF_HDROP format data.</param>
    /// <returns>A string collection.</returns>
    public static IReadOnlyList<string> ParseCF_HDROPFormatData(byte[] data, bool throwOnError = true)
    {
        if (data is null)
        {
            if (throwOnError)
            {
                throw new ArgumentNullException(nameof(data));
            }
            else
            {
                return Array.Empty<string>();
            }
        }

        var header = data.ToStructure<DROPFILES>(throwOnError: throwOnError);

        var results = new List<string>();
        int previous = header.pFiles;
        // Names are read from pFiles up to the end of the buffer. Each zero terminator closes one
        // name, and the condition on i skips the empty entry made by the final double terminator.
        if (header.fWide)
        {
            // The loop steps over 2-byte UTF-16 units. It reads i + 1, so it relies on the wide
            // list having an even byte length from pFiles.
            for (int i = header.pFiles; i < data.Length; i += 2)
            {
                if (data[i] == 0 && data[i + 1] == 0 && i > previous)
                {
                    string file = Encoding.Unicode.GetString(data, previous, i - previous);
                    results.Add(file);
                    previous = i + 2;
                }
            }
        }
        else
        {
            for (int i = header.pFiles; i < data.Length; i++)
            {
                if (data[i] == 0 && i > previous)
                {
                    string file = Encoding.Default.GetString(data, previous, i - previous);
                    results.Add(file);
                    previous = i + 1;
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Parses a CFSTR_SHELLIDLISTOFFSET format data.
    /// </summary>
    /// <param name="data">CFSTR_SHELLIDLISTOFFSET format data.</param>
    /// <returns>A list of x=y positions.</returns>
    public static IReadOnlyList<Point> ParseCFSTR_SHELLIDLISTOFFSETFormatData(byte[] data, bool throwOnError = true)
    {
        if (data == null)
        {
            if (throwOnError)
            {
                throw new ArgumentNullException(nameof(data));
            }
            else
            {
                return [];
            }
        }

        var results = new List<Point>();
        // Each entry is a pair of Int32 values, x then y, so each takes 8 bytes. A trailing
        // partial pair raises from BitConverter, and that triggers the throw or empty-list rule.
        for (int i = 0; i < data.Length; i += 8)
        {
            try
            {
                int x = BitConverter.ToInt32(data, i);
                int y = BitConverter.ToInt32(data, i + 4);
                results.Add(new Point(x, y));
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
                else
                {
                    return [];
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Parses a CFSTR_SHELLIDLIST format data.
    /// </summary>
    /// <param name="data">CFSTR_SHELLIDLIST format data.</param>
    /// <returns>A list of pidls.</returns>
    public static IReadOnlyList<ShellItemIdList> ParseCFSTR_SHELLIDLISTFormatData(byte[] data, bool throwOnError = true)
    {
        return ParseCFSTR_SHELLIDLISTFormatData(data, out var _, throwOnError);
    }

    /// <summary>
    /// Parses a CFSTR_SHELLIDLIST format data.
    /// </summary>
    /// <param name="data">CFSTR_SHELLIDLIST format data.</param>
    /// <param name="folder">The parent folder.</param>
    /// <returns>A list of pidls.</returns>
    public static IReadOnlyList<ShellItemIdList> ParseCFSTR_SHELLIDLISTFormatData(byte[] data, out ShellItemIdList folder, bool throwOnError = true)
    {
        folder = null;

        if (data == null)
        {
            if (throwOnError)
            {
                throw new ArgumentNullException(nameof(data));
            }
            else
            {
                return [];
            }
        }

        try
        {
            // first integer contains count of files.
            int n = BitConverter.ToInt32(data, 0);

            // the count plus the folder offset and one offset per file must fit in the data.
            if (n < 0 || (2L + n) * 4 > data.Length)
            {
                throw new ArgumentException(null, nameof(data));
            }

            // prepare the results and add as many 'pidls' as integer count.
            var results = new List<ShellItemIdList>(n);

            // next integer contains the offset for folder relative pidl
            int offset = BitConverter.ToInt32(data, 4);
            folder = new ShellItemIdList(data, offset);

            // then read each child pidl
            for (int i = 0; i < n; i++)
            {
                offset = BitConverter.ToInt32(data, 4 + ((i + 1) * 4));
                var idlist = new ShellItemIdList(data, offset);
                // Each result is an absolute id list: a copy of the folder list with the child's
                // relative list appended. The folder object itself is left unchanged.
                var merged = new ShellItemIdList(folder);
                merged.AddRange(idlist);
                results.Add(merged);
            }

            return results;
        }
        catch
        {
            if (throwOnError)
            {
                throw;
            }
            else
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Parses a CFSTR_FILEDESCRIPTOR format data.
    /// </summary>
    /// <param name="data">CFSTR_FILEDESCRIPTOR format data.</param>
    /// <returns>A list of FILEDESCRIPTOR.</returns>
    public static IReadOnlyList<FILEDESCRIPTOR> ParseCFSTR_FILEDESCRIPTORFormatData(byte[] data, bool throwOnError = true)
    {
        if (data == null)
        {
            if (throwOnError)
            {
                throw new ArgumentNullException(nameof(data));
            }
            else
            {
                return [];
            }
        }

        if (data.Length < 4)
        {
            if (throwOnError)
            {
                throw new ArgumentException(null, nameof(data));
            }
            else
            {
                return [];
            }
        }

        // first integer contains count of files.
        int count = BitConverter.ToInt32(data, 0);

        // it must not exceed the data lenght.
        int size = Marshal.SizeOf<FILEDESCRIPTOR>();
        // The header is a 4-byte count followed by count fixed-size descriptors. Long arithmetic
        // keeps count * size from wrapping around before the comparison.
        if (count < 0 || ((long)count * size) + 4 > data.Length)
        {
            if (throwOnError)
            {
                throw new ArgumentException(null, nameof(data));
            }
            else
            {
                return [];
            }
        }

        int startIndex = 4;
        var results = new List<FILEDESCRIPTOR>();
        for (int i = 0; i < count; i++)
        {
            var descriptor = data.ToStructure<FILEDESCRIPTOR>(startIndex, throwOnError);
            results.Add(descriptor);
            startIndex += size;
        }
        return results;
    }

    /// <summary>
    /// Parses a CFSTR_DROPDESCRIPTION format data.
    /// </summary>
    /// <param name="data">CFSTR_DROPDESCRIPTION format data.</param>
    /// <returns>A DROPDESCRIPTION structure.</returns>
    public static DROPDESCRIPTION? ParseCFSTR_DROPDESCRIPTIONFormatData(byte[] data, bool throwOnError = true)
    {
        if (data is null || data.Length < Marshal.SizeOf<DROPDESCRIPTION>())
        {
            // When the buffer is missing or too short, an empty description is returned instead of
            // null or an error, whatever throwOnError is set to.
            return new DROPDESCRIPTION();
        }
        else
        {
            return data.ToStructure<DROPDESCRIPTION>(throwOnError: throwOnError);
        }
    }

    /// <summary>
    /// Returns the native IDataObject behind a WinForms or WPF DataObject, found by reading their
    /// private inner-data fields through reflection. Returns null when none is found.
    /// </summary>
    public static object GetNativeDataObject(object dataObject)
    {
        if (dataObject == null)
        {
            return null;
        }

        var itf = dataObject as IDataObject;
        if (itf == null)
        {
            string name = null;
            if (dataObject is System.Windows.DataObject)
            {
                name = "_innerData";
            }
            else if (dataObject is System.Windows.Forms.DataObject)
            {
                name = "innerData";
            }
            if (name != null)
            {
                var field = dataObject.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    var res = field.GetValue(dataObject);
                    if (res != null)
                    {
                        itf = res as IDataObject;
                        // recursive...
                        if (itf == null)
                        {
                            field = res.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                            if (field != null)
                            {
                                itf = field.GetValue(res) as IDataObject;
                            }
                        }
                    }
                }
            }
        }
        // Any other COM-type data object is wrapped. For WinForms or WPF instances the wrapper
        // ignores SetData.
        if (itf == null && dataObject is System.Runtime.InteropServices.ComTypes.IDataObject)
        {
            itf = new NativeDataObject(dataObject as System.Windows.Forms.DataObject,
                                       dataObject as System.Windows.DataObject,
                                       dataObject as System.Runtime.InteropServices.ComTypes.IDataObject);
        }

        return itf;
    }

    /// <summary>
    /// Ownership of the HGLOBAL passes to the data object when SetData is called with fRelease
    /// true. It is freed here only when an exception occurs.
    /// </summary>
    static HRESULT SetHGlobalData(IDataObject dataObject, int format, DVASPECT aspect, byte[] data, bool throwOnError, int index = -1)
    {
        var ptr = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, ptr, data.Length);
            return SetHGlobalData(dataObject, format, aspect, ptr, throwOnError, index);
        }
        catch (Exception e)
        {
            Marshal.FreeHGlobal(ptr);
            if (throwOnError)
            {
                throw;
            }
            else
            {
                return (HRESULT)e.HResult;
            }
        }
    }

    /// <summary>
    /// Sets data in managed or WinForms/WPF DataObject. Use <c>setData.SetData(byte[])</c> to set data in IBackgroudDragSourceHandler (on OnDemandDataFormat).
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF DataObject to set.</param>
    /// <param name="format">clipboard format name</param>
    /// <param name="data">bytes to copy to HGlobal.</param>
    public static int SetHGlobalFormat(object dataObject, string format, byte[] data, int index = -1, DVASPECT aspect = DVASPECT.DVASPECT_CONTENT, bool throwOnError = true)
    {
        return SetHGlobalFormat(dataObject, RegisterClipboardFormat(format), data, index, aspect, throwOnError);
    }

    /// <summary>
    /// Sets data in managed or WinForms/WPF DataObject. Use <c>setData.SetData(byte[])</c> to set data in IBackgroudDragSourceHandler (on OnDemandDataFormat).
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF DataObject to set.</param>
    /// <param name="format">clipboard format</param>
    /// <param name="data">bytes to copy to HGlobal.</param>
    public static int SetHGlobalFormat(object dataObject, int format, byte[] data, int index = -1, DVASPECT aspect = DVASPECT.DVASPECT_CONTENT, bool throwOnError = true)
    {
        if (dataObject is null)
        {
            throw new ArgumentNullException(nameof(dataObject));
        }

        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            throw new ArgumentException(null, nameof(dataObject));
        }

        // This overload throws for null arguments even when throwOnError is false. The flag only
        // covers failures from SetData.
        return SetHGlobalData(native, format, aspect, data, throwOnError, index).Value;
    }

    /// <summary>
    /// Sets data in managed or WinForms/WPF DataObject. Use <c>setData.SetData(string)</c> to set data in IBackgroudDragSourceHandler (on OnDemandDataFormat).
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF DataObject to set.</param>
    /// <param name="format">clipboard format name</param>
    /// <param name="text">string to copy to HGlobal. By default encoding is UNICODE.</param>
    /// <param name="encoding">Text encoding. Default UNICODE.</param>
    public static int SetHGlobalFormat(object dataObject, string format, string text, Encoding encoding = null, int index = -1, DVASPECT aspect = DVASPECT.DVASPECT_CONTENT, bool throwOnError = true)
    {
        return SetHGlobalFormat(dataObject, RegisterClipboardFormat(format), text, encoding, index, aspect, throwOnError);
    }

    /// <summary>
    /// Sets data in managed or WinForms/WPF DataObject. Use <c>setData.SetData(string)</c> to set data in IBackgroudDragSourceHandler (on OnDemandDataFormat).
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF DataObject to set.</param>
    /// <param name="format">clipboard format</param>
    /// <param name="text">string to copy to HGlobal. By default encoding is UNICODE.</param>
    /// <param name="encoding">Text encoding. Default UNICODE.</param>
    public static int SetHGlobalFormat(object dataObject, int format, string text, Encoding encoding = null, int index = -1, DVASPECT aspect = DVASPECT.DVASPECT_CONTENT, bool throwOnError = true)
    {
        if (dataObject is null)
        {
            throw new ArgumentNullException(nameof(dataObject));
        }

        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            throw new ArgumentException(null, nameof(dataObject));
        }

        encoding ??= Encoding.Unicode;
        // A terminator is added in the chosen encoding, so the Unicode default ends with 2 zero
        // bytes. This matches what the text parsers strip off.
        var data = encoding.GetBytes(text + '\0');
        return SetHGlobalData(native, format, aspect, data, throwOnError, index).Value;
    }

    static HRESULT SetHGlobalData(IDataObject dataObject, int format, DVASPECT aspect, IntPtr hglobal, bool throwOnError, int index = -1)
    {
        var fmtetc = new FORMATETC
        {
            dwAspect = aspect,
            cfFormat = (short)format,
            lindex = index,
            tymed = TYMED.TYMED_HGLOBAL
        };
        var medium = new STGMEDIUM
        {
            tymed = fmtetc.tymed,
            unionmember = hglobal,
        };
        // fRelease is true, so the callee owns the medium once the call succeeds.
        return (HRESULT)dataObject.SetData(ref fmtetc, ref medium, true).ThrowOnError(throwOnError);
    }

    public static int SetHGlobalFormat(object dataObject, string format, IntPtr hGlobal, int index = -1, DVASPECT aspect = DVASPECT.DVASPECT_CONTENT, bool throwOnError = true)
    {
        return SetHGlobalFormat(dataObject, RegisterClipboardFormat(format), hGlobal, index, aspect, throwOnError);
    }

    public static int SetHGlobalFormat(object dataObject, int format, IntPtr hGlobal, int index = -1, DVASPECT aspect = DVASPECT.DVASPECT_CONTENT, bool throwOnError = true)
    {
        if (dataObject is null)
        {
            throw new ArgumentNullException(nameof(dataObject));
        }

        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            throw new ArgumentException(null, nameof(dataObject));
        }

        return SetHGlobalData(native, format, aspect, hGlobal, throwOnError, index).Value;
    }

    public static int SetCF_HDROP(object dataObject, IEnumerable<string> strings, POINT? point = null, bool pointInNonClientArea = false, bool throwOnError = true)
    {
        if (dataObject is null)
        {
            throw new ArgumentNullException(nameof(dataObject));
        }

        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            throw new ArgumentException(null, nameof(dataObject));
        }

        // If strings is null or every entry is blank, ptr is zero and SetData is given a null
        // HGLOBAL.
        var ptr = BuildCF_HDROP(strings, out int size, point, pointInNonClientArea);
        try
        {
            // size is reused to hold the returned HRESULT.
            size = SetHGlobalData(native, CF_HDROP, DVASPECT.DVASPECT_CONTENT, ptr, throwOnError).Value;
        }
        catch (Exception e)
        {
            Marshal.FreeHGlobal(ptr);
            if (throwOnError)
            {
                throw;
            }
            else
            {
                size = e.HResult;
            }
        }
        return size;
    }

    public static byte[] BuildCF_HDROPAsByteArray(IEnumerable<string> strings, POINT? point = null, bool pointInNonClientArea = false)
    {
        var ptr = BuildCF_HDROP(strings, out int size, point, pointInNonClientArea);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, size);
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    public static IntPtr BuildCF_HDROP(IEnumerable<string> strings, out int size, POINT? point = null, bool pointInNonClientArea = false)
    {
        if (strings is null)
        {
            size = 0;
            return IntPtr.Zero;
        }

        // The file list starts right after the header. Every name is UTF-16 plus a 2-byte
        // terminator. Blank names are skipped, and one final 2-byte zero closes the list. For
        // example, "a" and "bc" give 20 + 4 + 6 + 2 = 32 bytes.
        size = Marshal.SizeOf(typeof(DROPFILES));
        var descriptor = new DROPFILES
        {
            fWide = true,
            pFiles = size,
        };
        if (point != null)
        {
            descriptor.pt = point.Value;
        }
        descriptor.fNC = pointInNonClientArea;

        var validStrings = new List<string>();
        foreach (var string_ in strings)
        {
            if (!string.IsNullOrWhiteSpace(string_))
            {
                validStrings.Add(string_);
                size += (string_.Length + 1) * 2;
            }
        }
        if (validStrings.Count == 0)
        {
            return IntPtr.Zero;
        }

        // This is the final terminator that makes the list end with a double zero.
        size += 2;
        var ptr = Marshal.AllocHGlobal(size);
        var ptr2 = ptr;
        Marshal.StructureToPtr(descriptor, ptr2, false);
        ptr2 += Marshal.SizeOf(typeof(DROPFILES));

        foreach (var str in validStrings)
        {
            var bstr = Encoding.Unicode.GetBytes(str);
            Marshal.Copy(bstr, 0, ptr2, bstr.Length);
            ptr2 += bstr.Length;
            Marshal.WriteInt16(ptr2, 0);
            ptr2 += 2;
        }

        Marshal.WriteInt16(ptr2, 0);
        return ptr;
    }

    /// <summary>
    /// Get data from managed or WinForms/WPF DataObject. To get IBackgroudDragSourceHandler (on OnDemandDataFormat) data, just get the property.
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF data object to get data from. IBackgroudDragSourceHandler values are accessed directly using OnDemandDataFormat.</param>
    /// <param name="format">clipboard format name</param>
    /// <param name="index">index of the item in medium</param>
    /// <returns>a byte[] containing the data or null.</returns>
    public static byte[] GetBytes(object dataObject, string format, int? index = null, bool throwOnError = true)
    {
        return GetBytes(dataObject, RegisterClipboardFormat(format), index, throwOnError);
    }

    /// <summary>
    /// Get data from managed or WinForms/WPF DataObject. To get IBackgroudDragSourceHandler (on OnDemandDataFormat) data, just get the property.
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF data object to get data from. IBackgroudDragSourceHandler values are accessed directly using OnDemandDataFormat.</param>
    /// <param name="format">clipboard format number</param>
    /// <param name="index">index of the item in medium</param>
    /// <returns>a byte[] containing the data or null.</returns>
    public static byte[] GetBytes(object dataObject, int format, int? index = null, bool throwOnError = true)
    {
        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            throw new ArgumentException(null, nameof(dataObject));
        }

        // The data object is asked for the format's FORMATETC, as reported by its enumerator,
        // rather than building one locally. This keeps its tymed and lindex. A default tymed means
        // the format was not found.
        var enumFORMATETCs = EnumerateFormats(native).ToList();
        var fmtc = index.HasValue
            ? enumFORMATETCs.FirstOrDefault(f => f.cfFormat == (short)format && f.lindex == index.Value)
            : enumFORMATETCs.FirstOrDefault(f => f.cfFormat == (short)format);
        if (fmtc.tymed == default(TYMED))
        {
            return null;
        }

        var hresult = native.GetData(ref fmtc, out var medium);
        // Bad data is treated as "no data" in every case, even when throwOnError is true.
        if (hresult == (HRESULT)HRESULTS.CLIPBRD_E_BAD_DATA)
        {
            // no data for the format.
            return null;
        }
        hresult.ThrowOnError(throwOnError);
        if (hresult.IsError)
        {
            return null;
        }

        if (medium.unionmember == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            if (medium.tymed == TYMED.TYMED_HGLOBAL)
            {
                return ReadHGlobal(medium.unionmember);
            }
            else
            {
                // Any medium that is not an HGLOBAL is read as an IStream.
                return ReadIStream(medium.unionmember, false);
            }
        }
        finally
        {
            // The medium is always released after it has been copied, so the bytes returned never
            // alias native memory.
            ReleaseStgMedium(ref medium);
        }
    }

    /// <summary>
    /// Get stream from managed or WinForms/WPF DataObject. To get IBackgroudDragSourceHandler (on OnDemandDataFormat) data, just get the property.
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF data object to get data from. IBackgroudDragSourceHandler values are accessed directly using OnDemandDataFormat.</param>
    /// <param name="format">clipboard format name</param>
    /// <param name="index">index of the item in medium</param>
    /// <returns>a stream containing the data or null.</returns>
    public static Stream GetStream(object dataObject, string format, int? index = null, bool useChunkedMemoryStream = true, bool throwOnError = true)
    {
        return GetStream(dataObject, RegisterClipboardFormat(format), index, useChunkedMemoryStream, throwOnError);
    }
    /// <summary>
    /// Get data from managed or WinForms/WPF DataObject. To get IBackgroudDragSourceHandler (on OnDemandDataFormat) data, just get the property.
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF data object to get data from. IBackgroudDragSourceHandler values are accessed directly using OnDemandDataFormat.</param>
    /// <param name="format">clipboard format number</param>
    /// <param name="index">index of the item in medium</param>
    /// <returns>a stream containing the data or null.</returns>
    public static Stream GetStream(object dataObject, int format, int? index = null, bool useChunkedMemoryStream = true, bool throwOnError = true)
    {
        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            throw new ArgumentException(null, nameof(dataObject));
        }

        var enumFORMATETCs = EnumerateFormats(native).ToList();
        FORMATETC fmtc;
        if (index.HasValue)
        {
            fmtc = enumFORMATETCs.FirstOrDefault(f => f.cfFormat == (short)format && f.lindex == index.Value);
        }
        else
        {
            fmtc = enumFORMATETCs.FirstOrDefault(f => f.cfFormat == (short)format);
        }
        if (fmtc.tymed == default(TYMED))
        {
            return null;
        }

        var hresult = native.GetData(ref fmtc, out var medium);
        if (hresult == (HRESULT)HRESULTS.CLIPBRD_E_BAD_DATA)
        {
            // no data for the format.
            return null;
        }
        hresult.ThrowOnError(throwOnError);
        if (hresult.IsError)
        {
            return null;
        }

        if (medium.unionmember == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            if (medium.tymed == TYMED.TYMED_HGLOBAL)
            {
                var bytes = ReadHGlobal(medium.unionmember);

                if (useChunkedMemoryStream)
                {
                    return new ChunkedMemoryStream(bytes);
                }
                else
                {
                    return new MemoryStream(bytes);
                }
            }
            else
            {
                // The IStream is copied in full into memory, so the returned stream stays valid
                // after ReleaseStgMedium.
                return ReadIStreamAsStream(medium.unionmember, useChunkedMemoryStream);
            }
        }
        catch
        {
            if (throwOnError)
            {
                throw;
            }
            else
            {
                return null;
            }
        }
        finally
        {
            ReleaseStgMedium(ref medium);
        }
    }

    /// <summary>
    /// Get data from CFSTR_SHELLIDLIST format from managed or WinForms/WPF DataObject. To get IBackgroudDragSourceHandler (on OnDemandDataFormat) data, just get the property.
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF data object to get data from. IBackgroudDragSourceHandler values are accessed directly using OnDemandDataFormat.</param>
    /// <returns>a parsed data</returns>
    public static IReadOnlyList<ShellItemIdList> GetCFSTR_SHELLIDLIST(object dataObject, bool throwOnError = true)
    {
        return GetCFSTR_SHELLIDLIST(dataObject, out var _, throwOnError);
    }

    /// <summary>
    /// Get data from CFSTR_SHELLIDLIST format from managed or WinForms/WPF DataObject. To get IBackgroudDragSourceHandler (on OnDemandDataFormat) data, just get the property.
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF data object to get data from. IBackgroudDragSourceHandler values are accessed directly using OnDemandDataFormat.</param>
    /// <returns>a parsed data</returns>
    public static IReadOnlyList<ShellItemIdList> GetCFSTR_SHELLIDLIST(object dataObject, out ShellItemIdList folder, bool throwOnError = true)
    {
        var bytes = GetBytes(dataObject, CFSTR_SHELLIDLIST, throwOnError: throwOnError);
        return ParseCFSTR_SHELLIDLISTFormatData(bytes, out folder, throwOnError);
    }

    /// <summary>
    /// Get data from CF_HDROP format from managed or WinForms/WPF DataObject. To get IBackgroudDragSourceHandler (on OnDemandDataFormat) data, just get the property.
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF data object to get data from. IBackgroudDragSourceHandler values are accessed directly using OnDemandDataFormat.</param>
    /// <returns>a parsed data</returns>
    public static IReadOnlyList<string> GetCF_HDROP(object dataObject, bool throwOnError = true)
    {
        var bytes = GetBytes(dataObject, CF_HDROP, throwOnError: throwOnError);
        return ParseCF_HDROPFormatData(bytes, throwOnError: throwOnError);
    }

    /// <summary>
    /// Get data from CFSTR_FILEDESCRIPTORW format from managed or WinForms/WPF DataObject. To get IBackgroudDragSourceHandler (on OnDemandDataFormat) data, just get the property.
    /// </summary>
    /// <param name="dataObject">managed or WinForms/WPF data object to get data from. IBackgroudDragSourceHandler values are accessed directly using OnDemandDataFormat.</param>
    /// <returns>a parsed data</returns>
    public static IReadOnlyList<FILEDESCRIPTOR> GetCFSTR_FILEDESCRIPTOR(object dataObject, bool throwOnError = true)
    {
        var bytes = GetBytes(dataObject, CFSTR_FILEDESCRIPTORW, throwOnError: throwOnError);
        return ParseCFSTR_FILEDESCRIPTORFormatData(bytes, throwOnError: throwOnError);
    }

    /// <summary>
    /// Sets CFSTR_SHELLIDLIST format within IDataObject.
    /// </summary>
    /// <param name="dataObject">Data object to set.</param>
    /// <param name="idLists">pidls to set.</param>
    /// <returns>A valid HRESULT.</returns>
    public static int SetCFSTR_SHELLIDLIST(object dataObject, IEnumerable<IWithIdList> idLists, bool throwOnError = true)
    {
        if (dataObject is null)
        {
            throw new ArgumentNullException(nameof(dataObject));
        }

        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            throw new ArgumentException(null, nameof(dataObject));
        }

        var ptr = BuildCFSTR_SHELLIDLIST(idLists, out int size);
        try
        {
            size = SetHGlobalData(native, RegisterClipboardFormat(CFSTR_SHELLIDLIST), DVASPECT.DVASPECT_CONTENT, ptr, throwOnError).Value;
        }
        catch (Exception e)
        {
            Marshal.FreeHGlobal(ptr);
            if (throwOnError)
            {
                throw;
            }
            else
            {
                size = e.HResult;
            }
        }

        return size;
    }

    /// <summary>
    /// Convenience function to create a CFSTR_SHELLIDLIST buffer as a byte array for a list of pidls items.
    /// </summary>
    /// <param name="idLists">List of pidl items</param>
    /// <returns>Byte array for CFSTR_SHELLIDLIST clipboard format.</returns>
    public static byte[] BuildCFSTR_SHELLIDLISTAsByteArray(IEnumerable<IWithIdList> idLists)
    {
        var ptr = BuildCFSTR_SHELLIDLIST(idLists, out int size);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, size);
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Creates a native HGlobal data buffer for <see cref="CFSTR_SHELLIDLIST"/>.
    /// </summary>
    /// <param name="idLists">List of pidl items</param>
    /// <param name="size">Size in bytes of the buffer.</param>
    /// <returns>Pointer to the HGlobal.</returns>
    public static IntPtr BuildCFSTR_SHELLIDLIST(IEnumerable<IWithIdList> idLists, out int size)
    {
        var idl = new List<ShellItemIdList>();
        if (idLists != null)
        {
            foreach (var i in idLists)
            {
                if (i.IdList != null)
                {
                    idl.Add(i.IdList);
                }
            }
        }
        // Children are stored relative to their common root. With no common root, or no items, the
        // desktop serves as the parent.
        var folder = idl.GetCommonRoot();
        if (folder == null)
        {
            folder = ShellItemIdList.Desktop;
        }

        var offsets = new List<int>();
        // The header holds the count plus n + 1 offsets: the folder first, then each child. The
        // first offset, for the folder data, comes right after the header. For example, two items
        // give 4 + 12 = 16.
        size = 4 + ((idl.Count + 1) * 4);
        offsets.Add(size);
        size += folder.Size;

        var children = new List<ShellItemIdList>(idl.Count);
        foreach (var item in idl)
        {
            offsets.Add(size);
            var child = item.GetAsRelativeFrom(folder);
            children.Add(child);
            size += child.Size;
        }

        var ptr = Marshal.AllocHGlobal(size);
        var ptr2 = ptr;
        // The write order has to match the sizes computed above. The count is written, then every
        // offset, then the folder data, then each child's relative data.
        Marshal.WriteInt32(ptr2, idl.Count);
        ptr2 += 4;
        foreach (var offset in offsets)
        {
            Marshal.WriteInt32(ptr2, offset);
            ptr2 += 4;
        }
        Marshal.Copy(folder.Data, 0, ptr2, (int)folder.Size);
        ptr2 += (int)folder.Size;
        foreach (var item in children)
        {
            Marshal.Copy(item.Data, 0, ptr2, (int)item.Size);
            ptr2 += (int)item.Size;
        }

        return ptr;
    }

    /// <summary>
    /// Convenience function to create a CFSTR_FILEDESCRIPTORW buffer as a byte array for a colleciton of files.
    /// </summary>
    /// <param name="files">File items</param>
    /// <returns>Byte array for CFSTR_FILEDESCRIPTORW clipboard format.</returns>
    internal static byte[] BuildCFSTR_FILEDESCRIPTORWAsByteArray(IEnumerable<FileStreamDescriptor> files, out IReadOnlyList<FileStreamDescriptor> descriptors)
    {
        var ptr = BuildCFSTR_FILEDESCRIPTORW(files, out int size, out descriptors);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, size);
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Creates a native HGlobal data buffer for <see cref="CFSTR_FILEDESCRIPTORW"/>.
    /// </summary>
    /// <param name="files">File items</param>
    /// <param name="size">Size in bytes of the buffer.</param>
    /// <returns>Pointer to the HGlobal.</returns>
    internal static IntPtr BuildCFSTR_FILEDESCRIPTORW(IEnumerable<FileStreamDescriptor> files, out int size, out IReadOnlyList<FileStreamDescriptor> descriptors)
    {
        size = 0;
        descriptors = null;

        if (files == null)
        {
            return IntPtr.Zero;
        }

        // check and enumerate
        descriptors = files.ToList();
        if (descriptors.Count == 0)
        {
            descriptors = null;
            return IntPtr.Zero;
        }
        // Every descriptor must be able to supply content. A single invalid entry throws before
        // any memory is allocated.
        foreach (var item in descriptors)
        {
            if (item.Stream == null
             && item.GetStreamFunc == null)
            {
                throw new ValviVanException($"SHB0044: The descriptor '{item}' must provide a non nullable Stream or a non nullable GetStreamFunc.", new ArgumentException(default, nameof(files)));
            }
        }

        // 4 is the size of the header (int, file count)
        int descriptorSize = Marshal.SizeOf<FILEDESCRIPTOR>();
        // For example, 3 files take 4 + 3 * sizeof(FILEDESCRIPTOR) bytes.
        size = (descriptorSize * descriptors.Count) + 4;
        var ptr = Marshal.AllocHGlobal(size);
        var ptr2 = ptr;

        Marshal.WriteInt32(ptr2, descriptors.Count);
        ptr2 += 4;
        foreach (var file in descriptors)
        {
            Marshal.StructureToPtr(file.Descriptor, ptr2, false);
            ptr2 += descriptorSize;
        }

        return ptr;
    }

    /// <summary>
    /// Sets CFSTR_FILECONTENTS format within IDataObject.
    /// </summary>
    /// <param name="dataObject">Data object to set.</param>
    /// <param name="files">Files to set</param>
    /// <param name="realizeStreams">If false (default) uses native short lived IStreamWrapper streams. If true, copies streams as ChunkedMemoryStream to byte[] to data object's HGlobal.</param>
    /// <returns>A covalid HRESULT from setting shell stream.</returns>
    public static int SetCFSTR_FILECONTENTS(object dataObject, IEnumerable<FileStreamDescriptor> files, bool realizeStreams = false, bool throwOnError = true)
    {
        if (dataObject is null)
        {
            throw new ArgumentNullException(nameof(dataObject));
        }

        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            throw new ArgumentException(null, nameof(dataObject));
        }

        var ptr = BuildCFSTR_FILEDESCRIPTORW(files, out int size, out var descriptors);
        try
        {
            // The descriptor list is set first, and then one FileContents entry is set per index.
            // lindex i matches descriptor i.
            var result = SetHGlobalData(native, RegisterClipboardFormat(CFSTR_FILEDESCRIPTORW), DVASPECT.DVASPECT_CONTENT, ptr, throwOnError);
            if (result.IsError)
            {
                size = result.Value;
            }
            else
            {
                ptr = IntPtr.Zero; // the data object owns the descriptors now: not freed below
                var fileContentsFormat = RegisterClipboardFormat(CFSTR_FILECONTENTS);
                for (int i = 0; i < descriptors.Count; i++)
                {
                    if (realizeStreams)
                    {
                        MemoryStream ms;
                        // The descriptor's Stream, else its GetStreamFunc's. An existing
                        // MemoryStream is used as it is. ToArray copies its whole buffer no matter
                        // where its position is.
                        var stream = descriptors[i].GetStream(true);
                        if (stream is MemoryStream ms2)
                        {
                            ms = ms2;
                        }
                        else
                        {
                            ms = new MemoryStream();
                            stream.CopyTo(ms);
                            // A stream that GetStreamFunc made is closed once copied; a caller's own Stream stays open.
                            if (stream != descriptors[i].Stream)
                            {
                                stream.Dispose();
                            }
                        }

                        ms.Position = 0;
                        var nativeData = ms.ToArray();
                        result = SetHGlobalData(native, fileContentsFormat, DVASPECT.DVASPECT_CONTENT, nativeData, throwOnError, i);
                        if (result.IsError)
                        {
                            size = result.Value;
                            return size;
                        }
                    }
                    else
                    {
                        var fmtetc = new FORMATETC
                        {
                            dwAspect = DVASPECT.DVASPECT_CONTENT,
                            cfFormat = (short)fileContentsFormat,
                            lindex = i,
                            tymed = TYMED.TYMED_ISTREAM
                        };
                        var medium = new STGMEDIUM
                        {
                            tymed = TYMED.TYMED_ISTREAM,
                        };
                        var stream = descriptors[i].GetNativeStream();
                        var streamPtr = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
                        medium.unionmember = streamPtr;
                        // pUnkForRelease holds the stream so it stays alive, which lets the local
                        // reference from GetComInterfaceForObject be released straight after
                        // SetData.
                        medium.pUnkForRelease = stream;
                        result = (HRESULT)native.SetData(ref fmtetc, ref medium, true).ThrowOnError(throwOnError);
                        Marshal.Release(streamPtr);
                        if (result.IsError)
                        {
                            size = result.Value;
                            return size;
                        }
                    }
                }

                size = (int)HRESULTS.S_OK;
            }
        }
        catch (Exception e)
        {
            Marshal.FreeHGlobal(ptr);
            if (throwOnError)
            {
                throw;
            }
            else
            {
                size = e.HResult;
            }
        }

        return size;
    }

    public static IEnumerable<FORMATETC> EnumerateFormats(object dataObject)
    {
        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            return Enumerable.Empty<FORMATETC>();
        }

        return EnumerateFormats(native);
    }

    static IEnumerable<FORMATETC> EnumerateFormats(IDataObject dataObject)
    {
        dataObject.EnumFormatEtc(DATADIR.DATADIR_GET, out var en);
        if (en == null)
        {
            yield break;
        }

        var fe = new FORMATETC[1];

        // The enumerator is read one FORMATETC at a time until Next stops returning S_OK.
        while (en.Next(1, fe, null) == 0)
        {
            yield return fe[0];
        }
    }

    /// <summary>
    /// Gets <see cref="CFSTR_FILECONTENTS"/> format data as a list of file stream descriptors, using <see cref="CFSTR_FILEDESCRIPTORW"/> for the descriptions.
    /// </summary>
    /// <param name="dataObject">Native data object.</param>
    /// <param name="useChunkedMemoryStream">Uses <see cref="ChunkedMemoryStream"/>. Default true.</param>
    /// <returns>A list of data objects. If format not set returns an empty array.</returns>
    public static IReadOnlyList<FileStreamDescriptor> GetCFSTR_FILECONTENTS(object dataObject, bool useChunkedMemoryStream = true, bool throwOnError = true)
    {
        if (GetNativeDataObject(dataObject) is not IDataObject native)
        {
            return [];
        }

        // sequence of items
        var enumFormatEtc = EnumerateFormats(native).ToList();

        // FileContents and FileGroupDescriptorW must both be present. If either is missing, an
        // empty list comes back.
        var fileContentsFormatEtc = enumFormatEtc.FirstOrDefault(i => i.cfFormat == (short)RegisterClipboardFormat(CFSTR_FILECONTENTS));
        if (fileContentsFormatEtc.tymed == default(TYMED))
        {
            return [];
        }

        var fileDescriptorFormatEtc = enumFormatEtc.FirstOrDefault(i => i.cfFormat == (short)RegisterClipboardFormat(CFSTR_FILEDESCRIPTORW));
        if (fileDescriptorFormatEtc.tymed == default(TYMED))
        {
            return [];
        }

        var hresult = native.GetData(ref fileDescriptorFormatEtc, out var medium);
        if (hresult == (HRESULT)HRESULTS.CLIPBRD_E_BAD_DATA)
        {
            // no data for the format.
            return [];
        }
        hresult.ThrowOnError(throwOnError);
        if (hresult.IsError)
        {
            return [];
        }

        if (medium.unionmember == IntPtr.Zero)
        {
            return [];
        }

        byte[] fileDescriptorData;
        try
        {
            if (medium.tymed == TYMED.TYMED_HGLOBAL)
            {
                fileDescriptorData = ReadHGlobal(medium.unionmember);
            }
            else
            {
                fileDescriptorData = ReadIStream(medium.unionmember, useChunkedMemoryStream);
            }
        }
        finally
        {
            ReleaseStgMedium(ref medium);
        }

        var results = new List<FileStreamDescriptor>();
        var fileDescriptors = ParseCFSTR_FILEDESCRIPTORFormatData(fileDescriptorData);
        for (int index = 0; index < fileDescriptors.Count; index++)
        {
            var fmtetc = fileContentsFormatEtc;
            fmtetc.lindex = index;
            // The tymed is narrowed to the two media this reader handles. Each file's contents are
            // requested by lindex.
            fmtetc.tymed &= TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM;

            hresult = native.GetData(ref fmtetc, out medium);
            if (hresult == (HRESULT)HRESULTS.CLIPBRD_E_BAD_DATA)
            {
                // no data for the format.
                return [];
            }
            hresult.ThrowOnError(throwOnError);
            if (hresult.IsError)
            {
                return [];
            }

            if (medium.unionmember == IntPtr.Zero)
            {
                return [];
            }

            Stream stream = null;
            try
            {
                if (medium.tymed == TYMED.TYMED_HGLOBAL)
                {
                    stream = ReadHGlobalAsStream(medium.unionmember);
                }
                else if (medium.tymed == TYMED.TYMED_ISTREAM)
                {
                    stream = ReadIStreamAsStream(medium.unionmember, useChunkedMemoryStream);
                }
            }
            finally
            {
                ReleaseStgMedium(ref medium);
            }

            var fsd = new FileStreamDescriptor
            {
                Descriptor = fileDescriptors[index],
                Stream = stream,
                Index = results.Count,
            };
            results.Add(fsd);
        }

        return results.AsReadOnly();
    }

    static byte[] ReadIStream(IntPtr streamPtr, bool useChunkedMemoryStream)
    {
        var stream = ReadIStreamAsStream(streamPtr, useChunkedMemoryStream);
        if (stream == null)
        {
            return null;
        }

        if (stream is MemoryStream ms)
        {
            return ms.ToArray();
        }
        else
        {
            // When useChunkedMemoryStream is set, ReadIStreamAsStream returns a
            // ChunkedMemoryStream. The cast relies on that.
            return ((ChunkedMemoryStream)stream).ToArray();
        }
    }

    static Stream ReadIStreamAsStream(IntPtr streamPtr, bool useChunkedMemoryStream)
    {
        if (streamPtr == IntPtr.Zero)
        {
            return null;
        }

        var iStream = (IStream)Marshal.GetTypedObjectForIUnknown(streamPtr, typeof(IStream));
        if (iStream == null)
        {
            return null;
        }

        var stream = new StreamOnIStream(iStream);
        Stream ms;
        if (useChunkedMemoryStream)
        {
            ms = new ChunkedMemoryStream();
        }
        else
        {
            ms = new MemoryStream();
        }
        stream.CopyTo(ms);
        ms.Position = 0;
        return ms;
    }

    static Stream ReadHGlobalAsStream(IntPtr handle)
    {
        var bytes = ReadHGlobal(handle);
        if (bytes == null)
        {
            return null;
        }
        return new MemoryStream(bytes);
    }

    static byte[] ReadHGlobal(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        var ptr = GlobalLock(handle);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // GlobalSize can be larger than the size that was requested, so trailing bytes may be
            // included.
            var bytes = new byte[(int)GlobalSize(handle)];
            Marshal.Copy(ptr, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// Gets a clipboard format name from format number.
    /// </summary>
    public static string GetClipboardFormatName(int format)
    {
        // Names longer than 255 characters are cut short. An unknown format gives an empty name,
        // and Nullify turns that into null.
        var name = new StringBuilder(256);
        GetClipboardFormatName(format, name, name.Capacity);
        return name.ToString().Nullify();
    }

    public override string ToString()
    {
        return this.Name;
    }

    #region NativeDataObject

    /// <summary>
    /// This wraps a managed COM IDataObject with the local PreserveSig interface, so that failures
    /// come back as HRESULT values.
    /// </summary>
    sealed class NativeDataObject : IDataObject
    {
        readonly System.Windows.Forms.DataObject _winforms;
        readonly System.Windows.DataObject _wpf;
        readonly System.Runtime.InteropServices.ComTypes.IDataObject _dataObject;

        public NativeDataObject(System.Windows.Forms.DataObject winforms, System.Windows.DataObject wpf, System.Runtime.InteropServices.ComTypes.IDataObject dataObject)
        {
            _winforms = winforms;
            _wpf = wpf;
            _dataObject = dataObject;
        }

        [return: MarshalAs(UnmanagedType.I4)]
        [PreserveSig]
        public HRESULT EnumFormatEtc(DATADIR dwDirection, out IEnumFORMATETC ppenumFormatEtc)
        {
            try
            {
                ppenumFormatEtc = _dataObject.EnumFormatEtc(dwDirection);
                return (HRESULT)0;
            }
            catch (Exception e)
            {
                ppenumFormatEtc = default;
                return (HRESULT)e.HResult;
            }
        }

        [return: MarshalAs(UnmanagedType.I4)]
        [PreserveSig]
        public HRESULT GetData(ref FORMATETC pformatetcIn, [Out] out STGMEDIUM pmedium)
        {
            try
            {
                _dataObject.GetData(ref pformatetcIn, out pmedium);
                return (HRESULT)0;
            }
            catch (Exception e)
            {
                pmedium = default;
                return (HRESULT)e.HResult;
            }
        }

        [return: MarshalAs(UnmanagedType.I4)]
        [PreserveSig]
        public HRESULT SetData([In] ref FORMATETC pformatetc, [In] ref STGMEDIUM pmedium, [In] bool fRelease)
        {
            try
            {
                // For WinForms or WPF objects, SetData reports success without storing anything.
                if (_winforms == null && _wpf == null)
                {
                    _dataObject.SetData(ref pformatetc, ref pmedium, fRelease);
                }
                return (HRESULT)0;
            }
            catch (Exception e)
            {
                return (HRESULT)e.HResult;
            }
        }

        public void GetCanonicalFormatEtc() => throw new NotSupportedException();
        public void GetDataHere() => throw new NotSupportedException();
        public void QueryGetData() => throw new NotSupportedException();
    }

    #endregion

    /// <summary>
    /// From https://msdn.microsoft.com/en-us/library/windows/desktop/ms688421%28v=vs.85%29.aspx
    /// </summary>
    [Guid("0000010E-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    interface IDataObject
    {
        [return: MarshalAs(UnmanagedType.I4)]
        [PreserveSig]
        HRESULT GetData(ref FORMATETC pformatetcIn, out STGMEDIUM pmedium);

        /// <summary>
        /// These methods are placeholders in vtable order. They exist only to keep the slots of the
        /// methods that are used at the right positions.
        /// </summary>
        void GetDataHere();
        void QueryGetData();
        void GetCanonicalFormatEtc();

        [return: MarshalAs(UnmanagedType.I4)]
        [PreserveSig]
        HRESULT SetData([In] ref FORMATETC pformatetc, [In] ref STGMEDIUM pmedium, [In] bool fRelease);

        [return: MarshalAs(UnmanagedType.I4)]
        [PreserveSig]
        HRESULT EnumFormatEtc(DATADIR dwDirection, out IEnumFORMATETC ppenumFormatEtc);
    }
}
