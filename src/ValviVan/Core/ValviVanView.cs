using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ShellN;
using ValviVan.Core.Ipc;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core
{
    /// <summary>
    /// The Explorer view that made a shell call. The proxy in the client process publishes the
    /// service provider of each of its views in the running object table under
    /// "ValviVan:{folder id}:{process id}:{context cookie}".
    /// </summary>
    public sealed class ValviVanView
    {
        private ValviVanView(FolderView folderView)
        {
            FolderView = folderView;
        }

        public FolderView FolderView { get; }

        internal static Task<ValviVanView> GetFromContextAsync(ShellItemIdList idList, long cookie, Guid? folderId, int processId)
        {
            if (idList == null) throw new ArgumentNullException(nameof(idList));
            var id = folderId ?? IpcServer.Default.FolderId;
            var postfix = cookie.ToString(CultureInfo.InvariantCulture);
            var publicObject = RunningObjectTable.EnumerateValviVanPublicObjects(false).FirstOrDefault(o => o.ProcessId == processId && o.FolderId == id && o.Postfix == postfix);
            var shellView = publicObject?.GetObject<IShellView>(false);
            var folderView = shellView != null ? FolderView.FromNativeObject(shellView) : null;
            return Task.FromResult(folderView != null ? new ValviVanView(folderView) : null);
        }
    }
}
