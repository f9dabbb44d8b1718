// The example folder server: its root folder shows a local directory (files, subfolders, their
// properties and contents come from the disk), registered for the current user and started until Enter.
//   Example.exe DIRECTORY
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ValviVan.Core;
using ValviVan.Core.Utilities;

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
        public DirectoryRootFolder(ShellItemIdList idList, string path)
            : base(idList)
        {
            FileSystemPath = path;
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
    }
}
