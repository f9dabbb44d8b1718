using System.Runtime.InteropServices;

namespace ValviVan.Core.CommonItemDialog
{
    /// <summary>
    /// The shell's file operation object (CLSID_FileOperation), used through IFileOperation.
    /// </summary>
    [ComImport, Guid("3AD05575-8857-4850-9277-11B85BDB8E09")]
    internal class FileOperationsClass
    {
    }
}
