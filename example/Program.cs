// The example folder server: its root folder shows a local directory (files, subfolders, their
// properties and contents come from the disk), registered for the current user and started until Enter.
//   Example.exe DIRECTORY
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ValviVan.Core;
using ValviVan.Core.WindowsShell;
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
    }
}
