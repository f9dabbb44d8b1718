using System.Runtime.InteropServices;

namespace ValviVan.Core.Utilities
{
    public partial class FolderPicker
    {
        /// <summary>
        /// The common file dialog (CLSID_FileOpenDialog), used through IFileOpenDialog.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }
    }
}
