// Stands in for the shell's file operation object (CLSID_FileOperation, IFileOperation, made by
// CoCreateInstance): the operations queued by RenameItem, MoveItem, CopyItem, DeleteItem and
// NewItem, and one per item of a shell item array by RenameItems, MoveItems, CopyItems and
// DeleteItems, run on the file system at PerformOperations, in their order, each announced to the
// advised progress sinks (IFileOperationProgressSink: StartOperations, Pre/Post per item,
// UpdateProgress, FinishOperations). A sink failing a Pre call cancels the rest, as a person
// pressing Cancel would: PerformOperations returns ERROR_CANCELLED and GetAnyOperationsAborted
// reports it. Without FOF_NOCONFIRMATION a name already taken fails the item (no one is asked);
// deleted items are removed, not recycled (there is no Recycle Bin here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIns
{
    public static class Shell32FileOperation
    {
        private static readonly Guid IID_IFileOperation = new Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8");
        private const int FOF_NOCONFIRMATION = 0x10;
        private const int FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const int E_CANCELLED = unchecked((int)0x800704C7);
        private const int E_FILE_EXISTS = unchecked((int)0x80070050);
        private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        private const int TSF_NORMAL = 0;

        // the slots of IFileOperationProgressSink after IUnknown's
        private enum Sink { StartOperations = 3, FinishOperations, PreRenameItem, PostRenameItem, PreMoveItem, PostMoveItem, PreCopyItem, PostCopyItem, PreDeleteItem, PostDeleteItem, PreNewItem, PostNewItem, UpdateProgress }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Method4(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Method5(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e);

        private sealed class Operation
        {
            public Sink Kind; // its Pre slot
            public string Path; // the item, or the folder of a new item
            public string Folder; // the destination of a move or copy
            public string Name; // the new name
            public string Template;
            public int Attributes;
            public IntPtr ItemSink;
        }

        private sealed class State
        {
            public readonly Dictionary<int, IntPtr> Sinks = new Dictionary<int, IntPtr>();
            public readonly List<Operation> Operations = new List<Operation>();
            public int NextCookie = 1;
            public int Flags;
            public bool Aborted;
        }

        public static int Create(IntPtr riid, IntPtr ppv) => new NativeComObject(new State()).Add(IID_IFileOperation,
            new NativeComObject.Method2((self, sink, pcookie) =>
            {
                var state = NativeComObject.StateOf<State>(self);
                Marshal.AddRef(sink);
                int cookie = state.NextCookie++;
                state.Sinks.Add(cookie, sink);
                Marshal.WriteInt32(pcookie, cookie);
                return NativeComObject.S_OK;
            }),
            new NativeComObject.Method1((self, cookie) =>
            {
                var state = NativeComObject.StateOf<State>(self);
                if (!state.Sinks.TryGetValue(NativeComObject.Int(cookie), out var sink))
                    return NativeComObject.E_INVALIDARG;

                state.Sinks.Remove(NativeComObject.Int(cookie));
                Marshal.Release(sink);
                return NativeComObject.S_OK;
            }),
            new NativeComObject.Method1((self, flags) =>
            {
                // Run reads only FOF_NOCONFIRMATION from the stored flags, and only to let a taken
                // name be replaced. The shell's object also acts on other flags, such as
                // FOF_RENAMEONCOLLISION, which there gives the item a fresh name instead of
                // failing it.
                NativeComObject.StateOf<State>(self).Flags = NativeComObject.Int(flags);
                return NativeComObject.S_OK;
            }),
            NotImplemented, // SetProgressMessage
            NotImplemented, // SetProgressDialog
            NotImplemented, // SetProperties
            new NativeComObject.Method1((self, hwnd) => NativeComObject.S_OK), // SetOwnerWindow: no dialog is shown
            NotImplemented, // ApplyPropertiesToItem
            NotImplemented, // ApplyPropertiesToItems
            new NativeComObject.Method3((self, psi, name, sink) => Queue(self, new Operation { Kind = Sink.PreRenameItem, Path = Shell32FileSystemItem.PathOf(psi), Name = Marshal.PtrToStringUni(name), ItemSink = sink })),
            new NativeComObject.Method2((self, items, name) => QueueAll(self, items, path => new Operation { Kind = Sink.PreRenameItem, Path = path, Name = Marshal.PtrToStringUni(name) })),
            new Method4((self, psi, folder, name, sink) => Queue(self, new Operation { Kind = Sink.PreMoveItem, Path = Shell32FileSystemItem.PathOf(psi), Folder = Shell32FileSystemItem.PathOf(folder), Name = Marshal.PtrToStringUni(name), ItemSink = sink })),
            new NativeComObject.Method2((self, items, folder) => QueueAll(self, items, path => new Operation { Kind = Sink.PreMoveItem, Path = path, Folder = Shell32FileSystemItem.PathOf(folder) })),
            new Method4((self, psi, folder, name, sink) => Queue(self, new Operation { Kind = Sink.PreCopyItem, Path = Shell32FileSystemItem.PathOf(psi), Folder = Shell32FileSystemItem.PathOf(folder), Name = Marshal.PtrToStringUni(name), ItemSink = sink })),
            new NativeComObject.Method2((self, items, folder) => QueueAll(self, items, path => new Operation { Kind = Sink.PreCopyItem, Path = path, Folder = Shell32FileSystemItem.PathOf(folder) })),
            new NativeComObject.Method2((self, psi, sink) => Queue(self, new Operation { Kind = Sink.PreDeleteItem, Path = Shell32FileSystemItem.PathOf(psi), ItemSink = sink })),
            new NativeComObject.Method1((self, items) => QueueAll(self, items, path => new Operation { Kind = Sink.PreDeleteItem, Path = path })),
            new Method5((self, folder, attributes, name, template, sink) => Queue(self, new Operation { Kind = Sink.PreNewItem, Path = Shell32FileSystemItem.PathOf(folder), Attributes = NativeComObject.Int(attributes), Name = Marshal.PtrToStringUni(name), Template = Marshal.PtrToStringUni(template), ItemSink = sink })),
            new NativeComObject.Method(PerformOperations),
            new NativeComObject.Method1((self, paborted) =>
            {
                Marshal.WriteInt32(paborted, NativeComObject.StateOf<State>(self).Aborted ? 1 : 0);
                return NativeComObject.S_OK;
            })).Give(riid, ppv);

        /// <summary>
        /// SetProgressMessage, SetProgressDialog, SetProperties and both ApplyPropertiesTo calls
        /// answer E_NOTIMPL in this stub. The shell's file operation object carries them out.
        /// </summary>
        private static readonly NativeComObject.Method NotImplemented = self => NativeComObject.E_NOTIMPL;

        private static int Queue(IntPtr self, Operation operation)
        {
            if (operation.Path == null || (operation.Kind == Sink.PreMoveItem || operation.Kind == Sink.PreCopyItem) && operation.Folder == null)
                return NativeComObject.E_INVALIDARG;

            if (operation.ItemSink != IntPtr.Zero)
            {
                Marshal.AddRef(operation.ItemSink);
            }
            NativeComObject.StateOf<State>(self).Operations.Add(operation);
            return NativeComObject.S_OK;
        }

        // RenameItems, MoveItems, CopyItems, DeleteItems: one operation per item of a shell item array
        private static int QueueAll(IntPtr self, IntPtr items, Func<string, Operation> operation)
        {
            var paths = Shell32ItemArray.PathsOf(items);
            if (paths == null)
                return NativeComObject.E_INVALIDARG;

            int hr = NativeComObject.S_OK;
            for (int i = 0; i < paths.Count && hr >= 0; i++)
            {
                hr = Queue(self, operation(paths[i]));
            }
            return hr;
        }

        private static int PerformOperations(IntPtr self)
        {
            var state = NativeComObject.StateOf<State>(self);
            var operations = state.Operations.ToArray();
            state.Operations.Clear();
            if (operations.Length == 0)
                return E_UNEXPECTED; // as Windows answers when nothing was queued

            int result = NativeComObject.S_OK;
            Call(state, null, Sink.StartOperations);
            for (int i = 0; i < operations.Length; i++)
            {
                var op = operations[i];
                string target = Target(op);
                using (var item = new Strings())
                {
                    var source = op.Kind == Sink.PreNewItem ? IntPtr.Zero : Item(op.Path);
                    var folder = op.Kind == Sink.PreNewItem ? Item(op.Path) : op.Folder != null ? Item(op.Folder) : IntPtr.Zero;
                    var name = item.Add(Path.GetFileName(target));
                    int hr;
                    switch (op.Kind)
                    {
                        case Sink.PreRenameItem: hr = Call(state, op, op.Kind, (IntPtr)TSF_NORMAL, source, name); break;
                        case Sink.PreDeleteItem: hr = Call(state, op, op.Kind, (IntPtr)TSF_NORMAL, source); break;
                        case Sink.PreNewItem: hr = Call(state, op, op.Kind, (IntPtr)TSF_NORMAL, folder, name); break;
                        default: hr = Call(state, op, op.Kind, (IntPtr)TSF_NORMAL, source, folder, name); break;
                    }
                    if (hr < 0)
                    {
                        state.Aborted = true;
                        result = E_CANCELLED;
                        for (int j = i; j < operations.Length; j++)
                        {
                            if (operations[j].ItemSink != IntPtr.Zero)
                            {
                                Marshal.Release(operations[j].ItemSink);
                            }
                        }
                        break;
                    }

                    hr = Run(op, target, state.Flags);
                    if (hr < 0 && result == NativeComObject.S_OK)
                    {
                        result = hr;
                    }
                    var created = hr >= 0 && op.Kind != Sink.PreDeleteItem ? Item(target) : IntPtr.Zero;
                    var post = op.Kind + 1;
                    switch (op.Kind)
                    {
                        case Sink.PreRenameItem: Call(state, op, post, (IntPtr)TSF_NORMAL, source, name, (IntPtr)hr, created); break;
                        case Sink.PreDeleteItem: Call(state, op, post, (IntPtr)TSF_NORMAL, source, (IntPtr)hr, created); break;
                        case Sink.PreNewItem: Call(state, op, post, (IntPtr)TSF_NORMAL, folder, name, item.Add(op.Template), (IntPtr)op.Attributes, (IntPtr)hr, created); break;
                        default: Call(state, op, post, (IntPtr)TSF_NORMAL, source, folder, name, (IntPtr)hr, created); break;
                    }
                    Call(state, op, Sink.UpdateProgress, (IntPtr)operations.Length, (IntPtr)(i + 1));
                    if (op.ItemSink != IntPtr.Zero)
                    {
                        Marshal.Release(op.ItemSink);
                    }
                }
            }
            Call(state, null, Sink.FinishOperations, (IntPtr)result);
            return result;
        }

        // the path the item has after the operation
        private static string Target(Operation op)
        {
            switch (op.Kind)
            {
                case Sink.PreRenameItem: return Path.Combine(Path.GetDirectoryName(op.Path), op.Name);
                case Sink.PreDeleteItem: return op.Path;
                case Sink.PreNewItem: return Path.Combine(op.Path, op.Name);
                default: return Path.Combine(op.Folder, op.Name ?? Path.GetFileName(op.Path));
            }
        }

        private static int Run(Operation op, string target, int flags)
        {
            try
            {
                bool directory = op.Kind == Sink.PreNewItem ? (op.Attributes & FILE_ATTRIBUTE_DIRECTORY) != 0 : Directory.Exists(op.Path);
                if (op.Kind != Sink.PreDeleteItem && !string.Equals(op.Path, target, StringComparison.Ordinal) && (File.Exists(target) || Directory.Exists(target)))
                {
                    if ((flags & FOF_NOCONFIRMATION) == 0 || directory != Directory.Exists(target))
                        return E_FILE_EXISTS;

                    Delete(target);
                }

                switch (op.Kind)
                {
                    case Sink.PreRenameItem:
                    case Sink.PreMoveItem:
                        if (directory)
                        {
                            Directory.Move(op.Path, target);
                        }
                        else
                        {
                            File.Move(op.Path, target);
                        }
                        break;

                    case Sink.PreCopyItem:
                        Copy(op.Path, target);
                        break;

                    case Sink.PreDeleteItem:
                        Delete(op.Path);
                        break;

                    case Sink.PreNewItem:
                        if (directory)
                        {
                            Directory.CreateDirectory(target);
                        }
                        else if (op.Template != null) // a file of the user's Templates folder
                        {
                            File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Templates), op.Template), target);
                        }
                        else
                        {
                            File.WriteAllBytes(target, new byte[0]);
                        }
                        break;
                }
                return NativeComObject.S_OK;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return e.HResult < 0 ? e.HResult : NativeComObject.E_INVALIDARG;
            }
        }

        private static void Copy(string source, string target)
        {
            if (!Directory.Exists(source))
            {
                File.Copy(source, target);
                return;
            }

            Directory.CreateDirectory(target);
            foreach (var entry in Directory.EnumerateFileSystemEntries(source))
            {
                Copy(entry, Path.Combine(target, Path.GetFileName(entry)));
            }
        }

        private static void Delete(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
        }

        private static IntPtr Item(string path) =>
            File.Exists(path) || Directory.Exists(path) ? ItemPointer(Shell32FileSystemItem.Create(path)) : IntPtr.Zero;

        private static IntPtr ItemPointer(NativeComObject item)
        {
            var p = Marshal.AllocHGlobal(IntPtr.Size);
            item.Give(Shell32FileSystemItem.IID_IShellItemPointer, p);
            var pointer = Marshal.ReadIntPtr(p);
            Marshal.FreeHGlobal(p);
            return pointer;
        }

        // calls a method of the item's own sink and of each advised sink; gives the first failure
        private static int Call(State state, Operation op, Sink method, params IntPtr[] args)
        {
            var sinks = new List<IntPtr>(state.Sinks.Values);
            if (op != null && op.ItemSink != IntPtr.Zero)
            {
                sinks.Insert(0, op.ItemSink);
            }

            int result = NativeComObject.S_OK;
            foreach (var sink in sinks)
            {
                int hr = NativeCall.Method(sink, (int)method, args);
                if (hr < 0 && result == NativeComObject.S_OK)
                {
                    result = hr;
                }
            }
            return result;
        }

        // strings handed to the sinks for the time of one item
        private sealed class Strings : IDisposable
        {
            private readonly List<IntPtr> _strings = new List<IntPtr>();

            public IntPtr Add(string value)
            {
                if (value == null)
                    return IntPtr.Zero;

                var p = Marshal.StringToCoTaskMemUni(value);
                _strings.Add(p);
                return p;
            }

            public void Dispose() => _strings.ForEach(Marshal.FreeCoTaskMem);
        }
    }
}
