// The example folder server: its root folder shows a local directory (files, subfolders, their
// properties and contents come from the disk), registered for the current user and started until Enter.
//   Example.exe DIRECTORY
using System;
using System.IO;
using System.Linq;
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
    }

    /// <summary>The root folder: the library lists and opens the items of its FileSystemPath.</summary>
    public class DirectoryRootFolder : RootShellFolder
    {
        public DirectoryRootFolder(ShellItemIdList idList, string path)
            : base(idList)
        {
            FileSystemPath = path;
        }

        // Explorer's details view opens sorted by name (column 0), the name shown when it is narrow.
        protected override int GetDefaultSortedColumn() => 0;

        protected override int GetDefaultDisplayColumn() => 0;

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
    /// A subfolder. The example's folders give their files and subfolders SFGAO_CANRENAME, CANDELETE and
    /// CANMOVE, do Explorer's operations on them on disk (and tell the shell), and state the names a file
    /// may have.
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
            item.SetPropertyValue(ValviVan.Core.WindowsPropertySystem.System.SFGAOFlags, item.Attributes | SFGAO.SFGAO_CANRENAME | SFGAO.SFGAO_CANDELETE | SFGAO.SFGAO_CANMOVE);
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
