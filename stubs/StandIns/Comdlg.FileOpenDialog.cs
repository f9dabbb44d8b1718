// Stands in for the common file open dialog (CLSID_FileOpenDialog, IFileOpenDialog, made by
// CoCreateInstance), a window a person answers. Show asks the person set in
// ComdlgFileOpenDialog.Person, who sees what the dialog shows (title, folder, options, labels, the
// text of the name box, the owner window) and types into the name box a folder or file, relative
// to the folder shown or absolute, or cancels (null). The dialog checks the answer as Windows does:
// with FOS_PICKFOLDERS it must be an existing folder, otherwise an existing file; if it isn't the
// dialog says so (Refusal) and the person is asked again. GetResult gives the picked shell item.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIns
{
    public static class ComdlgFileOpenDialog
    {
        // the library asks for IFileDialog, whose vtable IFileOpenDialog extends (GetResults, GetSelectedItems)
        private static readonly Guid IID_IFileDialog = new Guid("42f85136-db7e-439c-85f1-e4075d135fc8");
        private const int FOS_PICKFOLDERS = 0x20;
        private const int E_CANCELLED = unchecked((int)0x800704C7);
        private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);

        /// <summary>What the dialog shows to the person who answers it.</summary>
        public sealed class Dialog
        {
            public IntPtr Owner { get; internal set; }
            public int Options { get; internal set; }
            public bool PickFolders => (Options & FOS_PICKFOLDERS) != 0;
            public string Title { get; internal set; }
            public string OkButtonLabel { get; internal set; }
            public string FileNameLabel { get; internal set; }
            public string FileName { get; internal set; }
            /// <summary>The folder shown: the one set, else the default one, else the current directory.</summary>
            public string Folder => SetFolder ?? DefaultFolder ?? Environment.CurrentDirectory;
            /// <summary>Why the dialog refused the person's last answer; null at first.</summary>
            public string Refusal { get; internal set; }
            internal string SetFolder;
            internal string DefaultFolder;
            internal string Result;
        }

        /// <summary>The person who answers the dialog: the text typed in the name box before OK, or null for Cancel.</summary>
        public static Func<Dialog, string> Person { get; set; }

        public static int Create(IntPtr riid, IntPtr ppv) => new NativeComObject(new Dialog()).Add(IID_IFileDialog,
            new NativeComObject.Method1(Show),
            NotImplemented, // SetFileTypes
            NotImplemented, // SetFileTypeIndex
            NotImplemented, // GetFileTypeIndex
            NotImplemented, // Advise
            NotImplemented, // Unadvise
            new NativeComObject.Method1((self, fos) => Set(self, d => d.Options = NativeComObject.Int(fos))),
            new NativeComObject.Method1((self, pfos) => Set(self, d => Marshal.WriteInt32(pfos, d.Options))),
            new NativeComObject.Method1((self, psi) => Set(self, d => d.DefaultFolder = Shell32FileSystemItem.PathOf(psi))),
            new NativeComObject.Method1((self, psi) => Set(self, d => d.SetFolder = Shell32FileSystemItem.PathOf(psi))),
            new NativeComObject.Method1((self, ppsi) => Give(NativeComObject.StateOf<Dialog>(self).Folder, ppsi)), // GetFolder
            new NativeComObject.Method1((self, ppsi) => Give(NativeComObject.StateOf<Dialog>(self).Folder, ppsi)), // GetCurrentSelection
            new NativeComObject.Method1((self, name) => Set(self, d => d.FileName = Marshal.PtrToStringUni(name))),
            new NativeComObject.Method1((self, ppsz) => NativeComObject.GiveString(NativeComObject.StateOf<Dialog>(self).FileName ?? string.Empty, ppsz)),
            new NativeComObject.Method1((self, title) => Set(self, d => d.Title = Marshal.PtrToStringUni(title))),
            new NativeComObject.Method1((self, text) => Set(self, d => d.OkButtonLabel = Marshal.PtrToStringUni(text))),
            new NativeComObject.Method1((self, label) => Set(self, d => d.FileNameLabel = Marshal.PtrToStringUni(label))),
            new NativeComObject.Method1((self, ppsi) =>
            {
                var result = NativeComObject.StateOf<Dialog>(self).Result;
                if (result != null)
                    return Give(result, ppsi);

                Marshal.WriteIntPtr(ppsi, IntPtr.Zero);
                return E_UNEXPECTED;
            }),
            NotImplemented, // AddPlace
            NotImplemented, // SetDefaultExtension
            NotImplemented, // Close
            NotImplemented, // SetClientGuid
            NotImplemented, // ClearClientData
            NotImplemented, // SetFilter
            NotImplemented, // GetResults
            NotImplemented).Give(riid, ppv); // GetSelectedItems

        private static readonly NativeComObject.Method NotImplemented = self => NativeComObject.E_NOTIMPL;

        private static int Set(IntPtr self, Action<Dialog> set)
        {
            set(NativeComObject.StateOf<Dialog>(self));
            return NativeComObject.S_OK;
        }

        private static int Give(string path, IntPtr ppsi) => Shell32FileSystemItem.Create(path).Give(Shell32FileSystemItem.IID_IShellItemPointer, ppsi);

        private static int Show(IntPtr self, IntPtr owner)
        {
            var dialog = NativeComObject.StateOf<Dialog>(self);
            dialog.Owner = owner;
            dialog.Result = null;
            dialog.Refusal = null;
            var person = Person ?? throw new InvalidOperationException("No one answers the file dialog: set ComdlgFileOpenDialog.Person.");
            while (true)
            {
                var typed = person(dialog);
                if (typed == null)
                    return E_CANCELLED;

                dialog.FileName = typed;
                var path = Path.GetFullPath(Path.Combine(dialog.Folder, typed));
                if (dialog.PickFolders ? Directory.Exists(path) : File.Exists(path))
                {
                    dialog.Result = path;
                    return NativeComObject.S_OK;
                }
                dialog.Refusal = path + (dialog.PickFolders ? ": this folder doesn't exist." : ": this file doesn't exist.");
            }
        }
    }
}
