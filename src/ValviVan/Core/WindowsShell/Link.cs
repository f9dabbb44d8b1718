using System;
using System.ComponentModel;
using ShellN;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// A shell link (shortcut) object.
    /// </summary>
    public class Link
    {
        private static readonly Guid CLSID_ShellLink = new Guid("00021401-0000-0000-c000-000000000046");

        public Link(object nativeObject)
        {
            NativeObject = nativeObject ?? throw new ArgumentNullException(nameof(nativeObject));
        }

        [Browsable(false)]
        public object NativeObject { get; }

        /// <summary>
        /// Loads the link file at the specified path. A load failure returns null only when
        /// throwOnError is false.
        /// </summary>
        public static Link Load(string path, bool throwOnError = true)
        {
            var link = ShellUtilities.CreateInstance<IPersistFile>(CLSID_ShellLink, throwOnError: throwOnError);
            if (link == null || link.Load(path, STGM.STGM_READ).ThrowOnError(throwOnError) != 0)
                return null;

            return new Link(link);
        }
    }
}
