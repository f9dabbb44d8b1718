/*
 * Describes one data format that an OnDemandDataObject can offer, as a clipboard format id, a
 * medium type, an index and an aspect, and produces its data through GetMedium. The base GetMedium
 * raises MediumGet and returns whatever medium a handler supplied. Nested subclasses instead
 * return a stored medium, the owner's cookie bytes, or data built from the owner's Items as
 * CF_HDROP or Shell IDList Array. The graded equality methods let OnDemandDataObject.GetFormat
 * match a request from strict to loose, and FromDictionary rebuilds a requested format from an IPC
 * message.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    public class OnDemandDataFormat : IEquatable<OnDemandDataFormat>
    {
        public event EventHandler<OnDemandDataMediumGetEventArgs> MediumGet;

        public static OnDemandDataFormat CF_HDROP { get; } = new CF_HDROPFormat();

        public static OnDemandDataFormat CFSTR_SHELLIDLIST { get; } = new CFSTR_SHELLIDLISTFormat();

        /// <summary>
        /// The name is registered to get its numeric id, and registering a name that already exists
        /// returns the same id, so two instances built from one name share a Format value.
        /// </summary>
        public OnDemandDataFormat(string format, TYMED mediumType)
            : this(ShellDataObjectFormat.RegisterClipboardFormat(format), mediumType)
        {
        }

        public OnDemandDataFormat(int format, TYMED mediumType)
        {
            Format = format;
            Aspect = DVASPECT.DVASPECT_CONTENT;
            // -1 is the FORMATETC index that means all of the data.
            Index = -1;
            MediumType = mediumType;
        }

        public int Format { get; }

        public TYMED MediumType { get; }

        public virtual int Index { get; set; }

        public virtual DVASPECT Aspect { get; set; }

        /// <summary>
        /// When the name lookup yields nothing usable, the decimal id is used instead, so an
        /// unnamed format 15 shows as "15".
        /// </summary>
        public string Name => ShellDataObjectFormat.GetClipboardFormatName(Format).Nullify() ?? Format.ToString();

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Called by OnDemandDataObject.AddFormat after the format joins its list; the base only
        /// checks the argument, and overrides can hook in here.
        /// </summary>
        protected internal virtual void OnAdded(OnDemandDataObject dataObject)
        {
            if (dataObject is null)
            {
                throw new ArgumentNullException(nameof(dataObject));
            }
        }

        protected virtual void OnMediumGet(object sender, OnDemandDataMediumGetEventArgs e)
        {
            MediumGet?.Invoke(sender, e);
        }

        /// <summary>
        /// Returning null makes GetFormat fall through to its equality passes; an override can
        /// claim a request by returning a format here, and this check runs before any equality
        /// pass.
        /// </summary>
        protected internal virtual OnDemandDataFormat GetMatchingFormat(OnDemandDataFormat format)
        {
            return null;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as OnDemandDataFormat);
        }

        /// <summary>
        /// All four fields must match, and MediumType is compared as a whole flag value, so a
        /// request for TYMED_HGLOBAL | TYMED_ISTREAM is not equal to a format that offers
        /// TYMED_HGLOBAL alone.
        /// </summary>
        public virtual bool Equals(OnDemandDataFormat other)
        {
            if (other is null)
            {
                return false;
            }

            return
                 Format == other.Format &&
                 Index == other.Index &&
                 Aspect == other.Aspect &&
                 MediumType == other.MediumType;
        }

        /// <summary>
        /// Same as Equals but ignores Index, so a request for index 0 can match a format stored
        /// with -1.
        /// </summary>
        internal bool EqualsButIndex(OnDemandDataFormat other)
        {
            if (other is null)
            {
                return false;
            }

            return
                 Format == other.Format &&
                 Aspect == other.Aspect &&
                 MediumType == other.MediumType;
        }

        /// <summary>
        /// Same as Equals but ignores Aspect.
        /// </summary>
        internal bool EqualsButAspect(OnDemandDataFormat other)
        {
            if (other is null)
            {
                return false;
            }

            return
                 Format == other.Format &&
                 Index == other.Index &&
                 MediumType == other.MediumType;
        }

        /// <summary>
        /// Only the id and the exact medium type have to match.
        /// </summary>
        internal bool EqualsLoose(OnDemandDataFormat other)
        {
            if (other is null)
            {
                return false;
            }

            return
                 Format == other.Format &&
                 MediumType == other.MediumType;
        }

        /// <summary>
        /// A missing or zero "Format" entry yields null, which the data object handlers treat as a
        /// request to ignore; the other keys default to TYMED_HGLOBAL, index -1 and
        /// DVASPECT_CONTENT.
        /// </summary>
        internal static OnDemandDataFormat FromDictionary(IpcDictionary dictionary)
        {
            var format = dictionary.GetValue("Format", 0);
            if (format == 0)
            {
                return null;
            }

            var medium = dictionary.GetValue("Tymed", TYMED.TYMED_HGLOBAL);

            return new OnDemandDataFormat(format, medium)
            {
                Index = dictionary.GetValue("Index", -1),
                Aspect = dictionary.GetValue("Aspect", DVASPECT.DVASPECT_CONTENT),
            };
        }

        /// <summary>
        /// Hashing on Format alone stays consistent with every Equals overload, because formats
        /// that compare equal always share Format.
        /// </summary>
        public override int GetHashCode()
        {
            // Unlikely to ever have more than one OnDemandDataFormat for same Format value
            return Format;
        }

        /// <summary>
        /// The event is raised with this format as sender; if no handler sets Medium, the result is
        /// null.
        /// </summary>
        public virtual OnDemandDataMedium GetMedium(OnDemandDataObject dataObject)
        {
            if (dataObject is null)
            {
                throw new ArgumentNullException(nameof(dataObject));
            }

            var e = new OnDemandDataMediumGetEventArgs(dataObject, this);
            OnMediumGet(this, e);
            return e.Medium;
        }

        /// <summary>
        /// Holds a medium received through SetMedium. It keeps the id of the requested format but
        /// takes its medium type from the medium, and it returns that medium for any data object.
        /// </summary>
        internal class FormatWithMedium : OnDemandDataFormat
        {
            private readonly OnDemandDataMedium _medium;

            public FormatWithMedium(OnDemandDataFormat format, OnDemandDataMedium medium)
                : base(format.Format, medium.MediumType)
            {
                _medium = medium;
            }

            public override OnDemandDataMedium GetMedium(OnDemandDataObject dataObject)
            {
                return _medium;
            }
        }

        /// <summary>
        /// Publishes the owner's IPC cookie value under a registered format name.
        /// </summary>
        internal class OnDemandCookieFormat : OnDemandDataFormat
        {
            public OnDemandCookieFormat(IpcCookie cookie)
                : base("ValviVan.Core.Cookie", TYMED.TYMED_HGLOBAL)
            {
                Cookie = cookie;
            }

            public IpcCookie Cookie { get; }

            public override OnDemandDataMedium GetMedium(OnDemandDataObject dataObject)
            {
                // Cookie.Value is a long, so this yields 8 bytes in the machine's byte order.
                return new OnDemandDataMedium(BitConverter.GetBytes(Cookie.Value));
            }
        }

        /// <summary>
        /// Uses the standard CF_HDROP clipboard id, 15, with an HGLOBAL medium.
        /// </summary>
        private class CF_HDROPFormat : OnDemandDataFormat
        {
            public CF_HDROPFormat()
                : base(15, TYMED.TYMED_HGLOBAL)
            {
            }

            public override OnDemandDataMedium GetMedium(OnDemandDataObject dataObject)
            {
                if (dataObject.Items != null)
                {
                    // Null items and items with no file system path are skipped, so only real
                    // paths are listed.
                    byte[] data = ShellDataObjectFormat.BuildCF_HDROPAsByteArray(dataObject.Items.Select(i => i?.FileSystemPath).Where(p => p is not null), null, false);
                    if (data != null && data.Length != 0)
                    {
                        return new OnDemandDataMedium(data);
                    }
                }

                // Null is also returned when there are no items or when the built buffer is empty,
                // so a data object with only virtual items offers no drop list.
                return null;
            }
        }

        private class CFSTR_SHELLIDLISTFormat : OnDemandDataFormat
        {
            public CFSTR_SHELLIDLISTFormat()
                : base(ShellDataObjectFormat.RegisterClipboardFormat("Shell IDList Array"), TYMED.TYMED_HGLOBAL)
            {
            }

            public override OnDemandDataMedium GetMedium(OnDemandDataObject dataObject)
            {
                if (dataObject.Items != null)
                {
                    // Items without an IdList are left out before the array is built.
                    byte[] data = ShellDataObjectFormat.BuildCFSTR_SHELLIDLISTAsByteArray(dataObject.Items.Select(i => i?.IdList).Where(i => i != null));
                    if (data != null && data.Length != 0)
                    {
                        return new OnDemandDataMedium(data);
                    }
                }

                return null;
            }
        }
    }
}
