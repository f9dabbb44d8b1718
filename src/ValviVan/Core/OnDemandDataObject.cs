/*
 * Serves an IDataObject-style protocol over IPC: each instance registers an IPC cookie and answers
 * EnumFormatEtc, GetData, QueryData and SetData requests that arrive as dictionaries. GetData
 * resolves the requested format through GetFormat's ordered passes, lets MediumGet handlers supply
 * a medium before the matched format's own GetMedium, and converts between HGLOBAL and ISTREAM
 * when the requester accepts only the other type. SetData stores a received medium as a
 * FormatWithMedium unless a MediumSet handler cancels. Dispose removes the cookie registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;
using HRESULT = ShellN.HRESULT;

namespace ValviVan.Core
{
    public class OnDemandDataObject : IDisposable
    {
        /// <summary>
        /// Created for this instance in the constructor, offered as data of the cookie format, and
        /// removed from the IpcCookie registry in Dispose.
        /// </summary>
        internal readonly IpcCookie _ipcCookie;
        private readonly List<OnDemandDataFormat> _formats = new List<OnDemandDataFormat>();
        /// <summary>
        /// Enumerated after _formats by AllFormats and emptied by the removal methods.
        /// </summary>
        private readonly List<OnDemandDataFormat.FormatWithMedium> _formatsWithMedium = new List<OnDemandDataFormat.FormatWithMedium>();
        private bool _disposedValue;

        public event EventHandler<OnDemandDataMediumSetEventArgs> MediumSet;

        public event EventHandler<OnDemandDataMediumGetEventArgs> MediumGet;

        public event EventHandler<OnDemandDataQueryDataEventArgs> QueryData;

        /// <summary>
        /// The cookie format is always added here, whatever addDefaultFormats is.
        /// </summary>
        public OnDemandDataObject(bool addDefaultFormats = true)
        {
            _ipcCookie = IpcCookie.Create(this);
            AddDefaultFormats = addDefaultFormats;

            AddFormat(new OnDemandDataFormat.OnDemandCookieFormat(_ipcCookie));
        }

        protected long Cookie => _ipcCookie.Value;

        public bool AddDefaultFormats { get; }

        public ShellFolder Folder { get; internal set; }

        public IReadOnlyList<ShellItem> Items { get; internal set; }

        public IntPtr Hwnd { get; internal set; }

        /// <summary>
        /// Because the removal is by id alone, a format with the same id but another medium type,
        /// index or aspect also replaces the earlier one, so each id appears at most once.
        /// </summary>
        public virtual void AddFormat(OnDemandDataFormat format)
        {
            if (format is null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            // Replace existing
            RemoveFormat(format.Format);

            _formats.Add(format);
            format.OnAdded(this);
        }

        /// <summary>
        /// Evaluated lazily, so callers that change the lists while enumerating must copy first, as
        /// GetFormat does with ToList.
        /// </summary>
        internal IEnumerable<OnDemandDataFormat> AllFormats
        {
            get
            {
                foreach (var format in _formats)
                {
                    yield return format;
                }

                foreach (var _ in _formatsWithMedium)
                {
                    yield return _;
                }
            }
        }

        /// <summary>
        /// This also drops the cookie format added by the constructor.
        /// </summary>
        public virtual void RemoveAllFormats()
        {
            _formats.Clear();
            _formatsWithMedium.Clear();
        }

        public void RemoveFormat(string format)
        {
            if (format is null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            // Registering returns the id already assigned to a known name, so this removes formats
            // added under that name.
            RemoveFormat(ShellDataObjectFormat.RegisterClipboardFormat(format));
        }

        public virtual void RemoveFormat(int format)
        {
            // Enumerating copies lets entries be removed from the lists during the loop.
            foreach (var _ in _formats.ToArray())
            {
                if (_.Format == format)
                {
                    _formats.Remove(_);
                }
            }

            foreach (var _ in _formatsWithMedium.ToArray())
            {
                if (_.Format == format)
                {
                    _formatsWithMedium.Remove(_);
                }
            }
        }

        protected virtual void OnMediumSet(object sender, OnDemandDataMediumSetEventArgs e)
        {
            MediumSet?.Invoke(sender, e);
        }

        protected virtual void OnMediumGet(object sender, OnDemandDataMediumGetEventArgs e)
        {
            MediumGet?.Invoke(sender, e);
        }

        protected virtual void OnQueryData(object sender, OnDemandDataQueryDataEventArgs e)
        {
            QueryData?.Invoke(sender, e);
        }

        /// <summary>
        /// Only DATADIR_GET lists formats; any other direction, including DATADIR_SET, gets an
        /// empty sequence.
        /// </summary>
        protected virtual IEnumerable<OnDemandDataFormat> EnumerateFormats(DATADIR direction)
        {
            switch (direction)
            {
                case DATADIR.DATADIR_GET:
                    return AllFormats;

                default:
                    return Enumerable.Empty<OnDemandDataFormat>();
            }
        }

        /// <summary>
        /// Tries the formats in strictness order: an override's GetMatchingFormat, then full
        /// equality, then ignoring index, then ignoring aspect, then id plus exact medium type, and
        /// finally id alone. For example, a request for id 15 with TYMED_HGLOBAL | TYMED_ISTREAM
        /// fails the first five passes against CF_HDROP's TYMED_HGLOBAL and is matched by the last
        /// pass.
        /// </summary>
        protected virtual OnDemandDataFormat GetFormat(OnDemandDataFormat format)
        {
            if (format is null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            var enumerated = EnumerateFormats(DATADIR.DATADIR_GET)
                .Where(f => f != null)
                .ToList();

            if (enumerated.Count == 0)
            {
                return null;
            }

            foreach (var f in enumerated)
            {
                var m = f.GetMatchingFormat(format);
                if (m != null)
                {
                    return m;
                }
            }

            foreach (var f in enumerated)
            {
                if (format.Equals(f))
                {
                    return f;
                }
            }

            foreach (var f in enumerated)
            {
                if (format.EqualsButIndex(f))
                {
                    return f;
                }
            }

            foreach (var f in enumerated)
            {
                if (format.EqualsButAspect(f))
                {
                    return f;
                }
            }

            foreach (var f in enumerated)
            {
                if (format.EqualsLoose(f))
                {
                    return f;
                }
            }

            foreach (var f in enumerated)
            {
                if (format.Format == f.Format)
                {
                    return f;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when no offered format matches, before any handler runs.
        /// </summary>
        protected virtual OnDemandDataMedium GetMedium(OnDemandDataFormat format)
        {
            if (format is null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            var fmt = GetFormat(format);
            if (fmt is null)
            {
                return null;
            }

            // Handlers get the format as requested, not the matched one, and a medium they set
            // takes precedence over fmt.GetMedium.
            var e = new OnDemandDataMediumGetEventArgs(this, format);
            OnMediumGet(this, e);
            if (e.Medium != null)
            {
                return e.Medium;
            }

            return fmt.GetMedium(this);
        }

        /// <summary>
        /// After the event, AddFormat replaces any earlier entry with the same id, so a later
        /// GetData for that id returns this medium.
        /// </summary>
        protected virtual void SetMedium(OnDemandDataFormat format, OnDemandDataMedium medium)
        {
            if (format is null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            if (medium is null)
            {
                throw new ArgumentNullException(nameof(medium));
            }

            var e = new OnDemandDataMediumSetEventArgs(format, medium);
            OnMediumSet(this, e);
            if (!e.Cancel)
            {
                // Only add the format if event is not cancelled; the object still has control over accepting the
                // medium hence the event is a notification, not an opportunity to change.

                AddFormat(new OnDemandDataFormat.FormatWithMedium(format, medium));
            }
        }

        /// <summary>
        /// Each format goes out as a dictionary with the same keys that FromDictionary reads back.
        /// </summary>
        internal void OnDataObjectEnumFormatEtc(IpcServerDictionaryCommandEventArgs e)
        {
            var direction = e.Input.GetValue("Direction", DATADIR.DATADIR_GET);

            var output = new List<object>();

            foreach (var format in EnumerateFormats(direction))
            {
                var fd = new IpcDictionary();
                fd.SetValue("Format", format.Format);
                fd.SetValue("Tymed", (int)format.MediumType);
                fd.SetValue("Index", format.Index);
                fd.SetValue("Aspect", (int)format.Aspect);
                output.Add(fd);
            }

            // With no formats, the HResult that e already holds is left unchanged.
            if (output.Count > 0)
            {
                e.Output.SetValue("Formats", output);
                e.HResult = HRESULT.S_OK;
            }
        }

        /// <summary>
        /// Returns the original medium when the format's flags include its type. Otherwise HGLOBAL
        /// bytes are wrapped in a MemoryStream for an ISTREAM request, a stream is read into a byte
        /// array for an HGLOBAL request, and any other case gives null.
        /// </summary>
        protected virtual OnDemandDataMedium GetCompatibleMedium(OnDemandDataFormat format, OnDemandDataMedium originalMedium)
        {
            if (format is null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            if (originalMedium is null)
            {
                throw new ArgumentNullException(nameof(originalMedium));
            }

            if (format.MediumType.HasFlag(originalMedium.MediumType))
            {
                // Same
                return originalMedium;
            }

            OnDemandDataMedium medium = null;

            switch (originalMedium.MediumType)
            {
                case TYMED.TYMED_HGLOBAL:
                    if (format.MediumType.HasFlag(TYMED.TYMED_ISTREAM) && originalMedium.Data != null)
                    {
                        medium = new OnDemandDataMedium(new MemoryStream(originalMedium.Data));
                    }

                    break;

                case TYMED.TYMED_ISTREAM:
                    if (format.MediumType.HasFlag(TYMED.TYMED_HGLOBAL) && originalMedium.Stream != null)
                    {
                        using var stream = new MemoryStream();
                        // CopyTo reads from the stream's current position, so bytes before that
                        // position are not copied.
                        originalMedium.Stream.CopyTo(stream);
                        medium = new OnDemandDataMedium(stream.ToArray());
                    }

                    break;
            }

            return medium;
        }

        /// <summary>
        /// A format missing from the input leaves HResult untouched, so the request fails with
        /// whatever value e already holds.
        /// </summary>
        internal void OnDataObjectGetData(IpcServerDictionaryCommandEventArgs e)
        {
            var format = OnDemandDataFormat.FromDictionary(e.Input);
            if (format is null)
            {
                return;
            }

            OnDemandDataMedium medium = GetMedium(format);
            if (medium != null)
            {
                // Only these two medium types can be sent back through the IPC dictionary.
                if (medium.MediumType != TYMED.TYMED_ISTREAM && medium.MediumType != TYMED.TYMED_HGLOBAL)
                {
                    throw new ValviVanException($"SHB0046: The medium type '{medium.MediumType.ToString()}' for format '{format.Name}' does not match the supported type(s): TYMED_ISTREAM, TYMED_HGLOBAL.");
                }

                if (!format.MediumType.HasFlag(medium.MediumType))
                {
                    medium = GetCompatibleMedium(format, medium);
                    if (medium is null)
                    {
                        return;
                    }
                }

                // Inline bytes are preferred; a stream medium is sent as its IpcStream cookie so
                // the requester can read it remotely.
                if (medium.Data != null)
                {
                    e.Output.SetValue("Data", medium.Data);
                }
                else if (medium._ipcStream != null)
                {
                    e.Output.SetValue("IpcCookie", medium._ipcStream._ipcCookie);
                }

                e.HResult = HRESULT.S_OK;
            }
        }

        /// <summary>
        /// Handlers are notified before the lookup, and S_OK is set only when GetFormat finds a
        /// matching offered format.
        /// </summary>
        internal void OnDataObjectQueryData(IpcServerDictionaryCommandEventArgs e)
        {
            var format = OnDemandDataFormat.FromDictionary(e.Input);
            if (format is null)
            {
                return;
            }

            var args = new OnDemandDataQueryDataEventArgs(format);
            OnQueryData(this, args);
            if (GetFormat(format) != null)
            {
                e.HResult = HRESULT.S_OK;
            }
        }

        /// <summary>
        /// A request without a format leaves HResult unset; otherwise S_OK is reported even when a
        /// MediumSet handler cancels storing the medium.
        /// </summary>
        internal void OnDataObjectSetData(IpcServerDictionaryCommandEventArgs e)
        {
            var format = OnDemandDataFormat.FromDictionary(e.Input);
            if (format is null)
            {
                return;
            }

            var medium = OnDemandDataMedium.FromDictionary(e.Input);
            if (medium is null)
            {
                return;
            }

            SetMedium(format, medium);

            e.HResult = HRESULT.S_OK;
        }

        /// <summary>
        /// The cookie is removed only on an explicit Dispose; the finalizer path just marks the
        /// object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    IpcCookie.Remove(_ipcCookie);
                }

                _disposedValue = true;
            }
        }

        ~OnDemandDataObject()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
