/*
 * Holds the data for one format, either as a byte array (TYMED_HGLOBAL) or as a Stream
 * (TYMED_ISTREAM). A stream is wrapped in an IpcStream so another process can reach it through a
 * cookie. FromDictionary rebuilds a medium received over IPC as bytes, possibly read from a
 * temporary file, and always reports it as HGLOBAL while remembering the sender's type.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core.Ipc;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    public sealed class OnDemandDataMedium
    {
        /// <summary>
        /// Set only by the stream constructor; OnDemandDataObject.OnDataObjectGetData sends this
        /// stream's cookie when Data is null.
        /// </summary>
        internal IpcStream _ipcStream;
        /// <summary>
        /// Set only by FromDictionary, so locally built media report their own MediumType as the
        /// original.
        /// </summary>
        internal TYMED? _originalMediumType;

        private OnDemandDataMedium()
        {
        }

        public OnDemandDataMedium(Stream stream, bool disposeStream = true)
        {
            if (stream is null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            Stream = stream;
            // disposeStream is passed on to the IpcStream wrapper, not used by this class.
            MediumType = TYMED.TYMED_ISTREAM;
            _ipcStream = new IpcStream(stream, disposeStream);
        }

        public OnDemandDataMedium(byte[] data)
        {
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            Data = data;
            MediumType = TYMED.TYMED_HGLOBAL;
        }

        public TYMED MediumType { get; private set; }

        public TYMED OriginalMediumType => _originalMediumType ?? MediumType;

        public Stream Stream { get; private set; }

        public byte[] Data { get; private set; }

        public string FilePath { get; private set; }

        public bool IsTempFile { get; private set; }

        public override string ToString()
        {
            return MediumType.ToString();
        }

        /// <summary>
        /// Reads the sender's medium type from "MTymed", together with "Data", "FilePath" and
        /// "TempFile"; missing keys give TYMED_NULL, null and false.
        /// </summary>
        internal static OnDemandDataMedium FromDictionary(IpcDictionary dictionary)
        {
            var medium = new OnDemandDataMedium() // _originalMediumType is set here
            {
                _originalMediumType = dictionary.GetValue("MTymed", TYMED.TYMED_NULL),
                Data = dictionary.GetValue<byte[]>("Data", null),
                FilePath = dictionary.GetValue<string>("FilePath", null),
                IsTempFile = dictionary.GetValue<bool>("TempFile", false),
            };

            // Only temporary files that still exist are loaded, and inline Data always wins over a
            // file path.
            if (medium.Data is null && medium.FilePath is not null && medium.IsTempFile && IOUtilities.FileExists(medium.FilePath))
            {
                // Read into Data, probably smarter than retaining stream open in case we may want
                // to look at this medium again later
                try
                {
                    var data = File.ReadAllBytes(medium.FilePath);
                    medium.Data = data;
                }
                catch
                {
                }
            }

            // The local type is HGLOBAL whatever was received, so an incoming TYMED_ISTREAM medium
            // has OriginalMediumType ISTREAM but MediumType HGLOBAL.
            medium.MediumType = TYMED.TYMED_HGLOBAL;
            return medium;
        }
    }
}
