// The example folder server: its root folder shows a local directory (files, subfolders, their
// properties and contents come from the disk), registered for the current user and started until Enter.
//   Example.exe DIRECTORY
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ValviVan.Core;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Example.exe DIRECTORY");
                return 2;
            }

            using (var server = new DirectoryServer(Path.GetFullPath(args[0])))
            {
                server.Start(new ShellFolderConfiguration { NativeDllRegistration = RegistrationMode.User });
                Console.WriteLine("Serving '" + args[0] + "' as '" + ShellFolderServer.DisplayName + "' (" + ShellFolderServer.FolderId.ToString("B") + ") through " + server.NativeProxy.DllPath + ".");
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                server.Stop();
            }
            return 0;
        }
    }

    /// <summary>A folder server whose root folder is a directory on disk.</summary>
    public class DirectoryServer : ShellFolderServer
    {
        private readonly string _path;

        public DirectoryServer(string path)
        {
            _path = path;
        }

        protected override RootShellFolder GetRootFolder(ShellItemIdList idList) => new DirectoryRootFolder(idList, _path);

        // Files dropped on a folder (a drop's CF_HDROP names) are copied into it by a shell file operation.
        protected override void OnDragDropTarget(DragDropTargetEventArgs e)
        {
            var folder = (e.Item as ShellFolder)?.FileSystemPath;
            if (folder == null || !(e.DataObject["CF_HDROP"]?.ConvertedData is IEnumerable<string> files))
                return;

            e.Effect = e.AllowedEffect & DragDropEffects.Copy;
            if (e.Type == DragDropTargetEventType.DragDrop && e.Effect != DragDropEffects.None)
            {
                using (var operation = new FileOperation(performOperationsOnDispose: true))
                {
                    foreach (var file in files)
                    {
                        operation.CopyItem(file, folder);
                    }
                }
            }
        }
    }

    /// <summary>The root folder: the library lists and opens the items of its FileSystemPath.</summary>
    public class DirectoryRootFolder : RootShellFolder
    {
        private static readonly Guid _informationBarId = new Guid("6C2B3E0A-52D4-4A51-9C55-2F0C1D8E7B31");

        public DirectoryRootFolder(ShellItemIdList idList, string path)
            : base(idList)
        {
            FileSystemPath = path;
            // the view opens in details; file dialogs showing the folder and refreshes are told on the console
            GetFolderSettings += (sender, e) =>
            {
                if (e.Type == GetFolderSettingsEventType.ViewCreated)
                {
                    e.ViewMode = FOLDERVIEWMODE.FVM_DETAILS;
                }
                else
                {
                    e.EmptyText = "This directory is empty.";
                }
            };
            FileDialogEvent += (sender, e) => Console.WriteLine("File dialog: " + e.Type + (e.FileName != null ? " '" + e.FileName + "'" : string.Empty) + ".");
            Refresh += (sender, e) => Console.WriteLine("Refresh of '" + FileSystemPath + "'.");

            // A command on the context menu of the root's items: "Write a note" writes NAME.note.txt beside each one.
            MergingContextMenu += (sender, e) =>
            {
                if (e.MergeType != ShellMenuMergeType.ContextMenu || e.Items.Count == 0)
                    return;

                var note = new ShellMenuItem(e.AppendMenu, "Write a &note") { Verb = "note", Help = "Writes NAME.note.txt beside each selected item." };
                note.Invoke += (s, invoke) =>
                {
                    foreach (var item in invoke.Items)
                    {
                        File.WriteAllText(item.FileSystemPath + ".note.txt", "A note on " + Path.GetFileName(item.FileSystemPath) + "." + Environment.NewLine);
                        Console.WriteLine("Wrote " + item.FileSystemPath + ".note.txt");
                    }
                    invoke.HResult = 0;
                };
                e.AppendMenu.Items.Add(note);
            };

            // copied or dragged out, its items give their files' descriptors and contents on demand
            GetOnDemandDataObject += (sender, e) =>
            {
                e.DataObject = new OnDemandDataObject();
                e.DataObject.AddFormat(new OnDemandFileDescriptorsDataFormat(true));
            };
        }

        // Explorer's details view opens sorted by name (column 0), the name shown when it is narrow.
        protected override int GetDefaultSortedColumn() => 0;

        protected override int GetDefaultDisplayColumn() => 0;

        // an information bar over the folder's view, whose menu tells where the files are
        protected override InformationBar GetInformationBar() => new InformationBar { Guid = _informationBarId, Message = "These files are served from " + FileSystemPath + "." };

        protected override void CreateInformationBarMenu(InformationBar bar, ShellMenu menu) => menu.Items.Add(new ShellMenuItem(menu, "&Show the directory"));

        protected override void HandleInformationBarMenu(InformationBar bar, IntPtr hwndOwner, int id) => Console.WriteLine("Information bar: '" + FileSystemPath + "' holds " + Directory.GetFileSystemEntries(FileSystemPath).Length + " entries.");

        // Explorer's rename, delete, recycle and move of the items, and its name limits: see DirectoryFolder.
        protected override ShellItem CreateFileSystemFolder(DirectoryInfo info) => CreateFileSystemFolder(ShellItemId.FromFileSystem(info), info.FullName);
        protected override ShellItem CreateFileSystemFolder(ShellItemId id, string path) => DirectoryFolder.Allow(new DirectoryFolder(this, id, path));
        protected override ShellItem CreateFileSystemItem(FileInfo info) => DirectoryFolder.Allow(base.CreateFileSystemItem(info));
        protected override ShellItem CreateFileSystemItem(ShellItemId id, string path) => DirectoryFolder.Allow(base.CreateFileSystemItem(id, path));
        protected override void OnOperate(ShellOperationEventArgs e) => DirectoryFolder.Operate(e);
        protected override void OnGetNameValidCharactersEvent(object sender, GetNameValidCharactersEventArgs e) => e.InvalidCharacters = DirectoryFolder.InvalidCharacters;
        protected override void OnGetNameMaxLengthEvent(object sender, GetNameMaxLengthEventArgs e) => e.MaxLength = DirectoryFolder.MaxLength;
    }

    /// <summary>
    /// A subfolder. The example's folders give their files and subfolders SFGAO_CANRENAME, CANDELETE,
    /// CANMOVE and CANCOPY (and their subfolders DROPTARGET: files dropped on them are copied in), do
    /// Explorer's operations on them on disk (and tell the shell), and state the names a file may have.
    /// </summary>
    public class DirectoryFolder : ShellFolder
    {
        public const int MaxLength = 255; // a file name's longest, on NTFS as on ext4
        public static readonly string InvalidCharacters = new string(Path.GetInvalidFileNameChars().Where(c => c >= ' ').ToArray());

        public DirectoryFolder(ShellFolder parent, ShellItemId id, string path)
            : base(parent, id, path)
        {
        }

        protected override ShellItem CreateFileSystemFolder(DirectoryInfo info) => CreateFileSystemFolder(ShellItemId.FromFileSystem(info), info.FullName);
        protected override ShellItem CreateFileSystemFolder(ShellItemId id, string path) => Allow(new DirectoryFolder(this, id, path));
        protected override ShellItem CreateFileSystemItem(FileInfo info) => Allow(base.CreateFileSystemItem(info));
        protected override ShellItem CreateFileSystemItem(ShellItemId id, string path) => Allow(base.CreateFileSystemItem(id, path));
        protected override void OnOperate(ShellOperationEventArgs e) => Operate(e);
        protected override void OnGetNameValidCharactersEvent(object sender, GetNameValidCharactersEventArgs e) => e.InvalidCharacters = InvalidCharacters;
        protected override void OnGetNameMaxLengthEvent(object sender, GetNameMaxLengthEventArgs e) => e.MaxLength = MaxLength;

        public static ShellItem Allow(ShellItem item)
        {
            item.SetPropertyValue(ValviVan.Core.WindowsPropertySystem.System.SFGAOFlags, item.Attributes | SFGAO.SFGAO_CANRENAME | SFGAO.SFGAO_CANDELETE | SFGAO.SFGAO_CANMOVE
                | SFGAO.SFGAO_CANCOPY | (item is ShellFolder ? SFGAO.SFGAO_DROPTARGET : SFGAO.SFGAO_NONE));
            return item;
        }

        public static void Operate(ShellOperationEventArgs e)
        {
            var path = e.Item.FileSystemPath;
            var isFolder = Directory.Exists(path);
            string target = null;
            if (e.NewName != null && (e.NewName.Length == 0 || e.NewName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                e.HResult = unchecked((int)0x8007007B); // ERROR_INVALID_NAME
                return;
            }

            try
            {
                switch (e.Operation)
                {
                    case ShellOperation.SetNameOf:
                    case ShellOperation.RenameItem:
                        target = Path.Combine(Path.GetDirectoryName(path), e.NewName);
                        break;

                    case ShellOperation.MoveItem: // into a folder of this namespace
                        var folder = e.ParentIdList?.GetAsRelativeFrom(e.Item.Parent.Root.IdList);
                        if (folder == null)
                            return;

                        target = folder.Aggregate(e.Item.Parent.Root.FileSystemPath, (p, id) => id.TryGetFileSystemName(out var name) ? Path.Combine(p, name) : p);
                        target = Path.Combine(target, e.NewName ?? Path.GetFileName(path));
                        break;

                    case ShellOperation.RemoveItem:
                        if (isFolder)
                        {
                            Directory.Delete(path, true);
                        }
                        else
                        {
                            File.Delete(path);
                        }
                        e.Item.NotifyDelete();
                        e.HResult = 0;
                        return;

                    case ShellOperation.RecycleItem: // through the shell, into the Recycle Bin
                        using (var operation = new FileOperation())
                        {
                            operation.SetOperationFlags(FOF.FOF_NO_UI | FOF.FOF_ALLOWUNDO);
                            operation.DeleteItem(path);
                            e.HResult = operation.PerformOperations(false);
                        }
                        if (e.HResult == 0)
                        {
                            e.Item.NotifyDelete();
                        }
                        return;

                    default:
                        return;
                }

                if (isFolder)
                {
                    Directory.Move(path, target);
                }
                else
                {
                    File.Move(path, target);
                }
                var info = isFolder ? (FileSystemInfo)new DirectoryInfo(target) : new FileInfo(target);
                e.NewIdList = new ShellItemIdList(e.Operation == ShellOperation.MoveItem ? e.ParentIdList : e.Item.IdList.Parent, ShellItemId.FromFileSystem(info));
                e.Item.NotifyRename(e.NewIdList);
                e.HResult = 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                e.HResult = ex.HResult < 0 ? ex.HResult : unchecked((int)0x80004005); // E_FAIL where the runtime gives no HRESULT
            }
        }
    }
}
