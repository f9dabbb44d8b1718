/*
 * Settings that Patcher writes into a proxy copy: a required non-empty id plus optional display,
 * icon, attribute, option and architecture values. Null or blank values leave the source's
 * resources unchanged.
 */
using System;
using System.Drawing;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Client
{
    public class ProxyCharacteristics
    {
        /// <summary>
        /// This class does not apply this constant; Attributes stays null unless it is set.
        /// </summary>
        public const SFGAO DefaultAttributes = SFGAO.SFGAO_STORAGE | SFGAO.SFGAO_DROPTARGET | SFGAO.SFGAO_FOLDER | SFGAO.SFGAO_HASSUBFOLDER | SFGAO.SFGAO_STREAM | SFGAO.SFGAO_STORAGEANCESTOR;

        public ProxyCharacteristics(Guid id)
        {
            if (id == Guid.Empty)
                throw new ArgumentException(null, nameof(id));

            Id = id;
        }

        public Guid Id { get; }
        public SFGAO? Attributes { get; set; }
        public Bitmap IconBitmap { get; set; }
        public string IconFilePath { get; set; }
        public string DisplayName { get; set; }
        public string ProgId { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string RefreshButtonText { get; set; }
        public string IpcErrorText { get; set; }
        public ProxyOptions? Options { get; set; }
        /// <summary>
        /// Invalid, the default, makes CreateProxy read the architecture from the source file name.
        /// </summary>
        public NativeProxyArchitecture ProcessorArchitecture { get; set; }
    }
}
