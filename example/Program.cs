// The example folder server: its root folder shows a local directory (files, subfolders, their
// properties and contents come from the disk), registered for the current user and started until Enter.
//   Example.exe DIRECTORY
using System;
using System.IO;
using ValviVan.Core;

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
        }

        // Explorer's details view opens sorted by name (column 0), the name shown when it is narrow.
        protected override int GetDefaultSortedColumn() => 0;

        protected override int GetDefaultDisplayColumn() => 0;
    }
}
