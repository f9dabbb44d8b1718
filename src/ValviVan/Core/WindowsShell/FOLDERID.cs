using System;

namespace ValviVan.Core.WindowsShell
{
    /// <summary>
    /// Known folder ids (KNOWNFOLDERID).
    /// </summary>
    public static class FOLDERID
    {
        public static readonly Guid FOLDERID_SendTo = new Guid("8983036c-27c0-404b-8f08-102d10dcfd74");
    }
}
