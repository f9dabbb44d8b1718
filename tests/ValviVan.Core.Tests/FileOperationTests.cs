/*
 * Checks FileOperation, which queues copy, move, rename, delete and new-item requests and carries
 * them out only when PerformOperations runs, whether called directly or on Dispose when the
 * constructor asks for that. Each test gets a temp folder with sub, a.txt, old.txt and gone.txt.
 * The tests trace which events fire and in what order, how a pre-event handler that sets a failure
 * HResult stops what is still queued, and how errors surface either as a Win32Exception or as a
 * returned HResult when throwOnError is false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ValviVan.Core.Utilities;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class FileOperationTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fileop-" + Guid.NewGuid().ToString("N"));

        public FileOperationTests()
        {
            TestHost.Ensure();
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            File.WriteAllText(Path.Combine(_dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(_dir, "old.txt"), "old");
            File.WriteAllText(Path.Combine(_dir, "gone.txt"), "gone");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// P builds paths inside the test folder, so expected event text is built from the same
        /// strings as the paths passed in.
        /// </summary>
        private string P(string name) => Path.Combine(_dir, name);

        [Fact]
        public void QueuedOperationsRunInOrderWithTheirEvents()
        {
            var events = new List<string>();
            // eventsEnabled makes the Pre/Post events fire, and performOperationsOnDispose runs
            // the queue when the using block ends, which is why the file checks come after it.
            using (var operation = new FileOperation(eventsEnabled: true, performOperationsOnDispose: true))
            {
                operation.StartOperations += (s, e) => events.Add("start");
                operation.PreCopyItem += (s, e) => events.Add("copy " + e.ItemPath + " to " + e.FolderPath + " as " + e.NewName);
                operation.PostCopyItem += (s, e) => events.Add("copied " + e.HResult + " " + e.NewPath);
                operation.PostMoveItem += (s, e) => events.Add("moved " + e.NewPath);
                operation.PreRenameItem += (s, e) => events.Add("rename " + e.ItemPath + " to " + e.NewName);
                operation.PostDeleteItem += (s, e) => events.Add("deleted " + e.ItemPath + " " + (e.New == null));
                operation.PostNewItem += (s, e) => events.Add("new " + e.NewPath + " " + e.FileAttributes);
                operation.UpdateProgress += (s, e) => events.Add("progress");
                operation.FinishOperations += (s, e) => events.Add("finish " + e.HResult);

                // Queue order matters: the copy of a.txt comes before its rename, so the copy
                // still finds a.txt under its old name.
                operation.CopyItem(P("a.txt"), P("sub"), "b.txt");
                operation.MoveItem(P("old.txt"), P("sub/moved.txt"));
                operation.RenameItem(P("a.txt"), "c.txt");
                operation.DeleteItem(P("gone.txt"));
                operation.NewItem(P("sub"), FileAttributes.Directory, "made");
                Assert.True(File.Exists(P("a.txt"))); // nothing runs before PerformOperations (here: on Dispose)
            }

            Assert.Equal("a", File.ReadAllText(P("sub/b.txt")));
            Assert.Equal("old", File.ReadAllText(P("sub/moved.txt")));
            Assert.Equal("a", File.ReadAllText(P("c.txt")));
            Assert.False(File.Exists(P("a.txt")) || File.Exists(P("old.txt")) || File.Exists(P("gone.txt")));
            Assert.True(Directory.Exists(P("sub/made")));
            // One start, then each operation's attached events followed by one progress entry,
            // then finish with HResult 0; the copy reports both Pre and Post because both handlers
            // are attached, and each of the others reports only the one handler attached for it.
            Assert.Equal(new[]
            {
                "start",
                "copy " + P("a.txt") + " to " + P("sub") + " as b.txt", "copied 0 " + P("sub/b.txt"), "progress",
                "moved " + P("sub/moved.txt"), "progress",
                "rename " + P("a.txt") + " to c.txt", "progress",
                "deleted " + P("gone.txt") + " True", "progress",
                "new " + P("sub/made") + " Directory", "progress",
                "finish 0",
            }, events);

            // the same for sets of items, one operation each
            using (var operation = new FileOperation())
            {
                // The second queue has no events and runs through an explicit PerformOperations
                // call.
                operation.CopyItems(new[] { P("c.txt"), P("sub/b.txt") }, P("sub/made"));
                operation.MoveItems(new[] { P("sub/moved.txt") }, _dir);
                // sub/b.txt has just been queued for copying into made, and this renames the
                // original in sub to r.txt; with moved.txt moved out, sub ends up holding only
                // r.txt.
                operation.RenameItems(new[] { P("sub/b.txt") }, "r.txt");
                operation.DeleteItems(new[] { P("c.txt") });
                operation.PerformOperations();
            }
            Assert.Equal(new[] { "b.txt", "c.txt" }, Directory.GetFiles(P("sub/made")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "moved.txt" }, Directory.GetFiles(_dir).Select(Path.GetFileName));
            Assert.Equal(new[] { "r.txt" }, Directory.GetFiles(P("sub")).Select(Path.GetFileName));
        }

        [Fact]
        public void APreEventHandlerFailingCancelsTheRest()
        {
            using (var operation = new FileOperation(eventsEnabled: true))
            {
                // The handler sets a failing HResult at the delete: the copy queued before it has
                // already run, while the delete and the rename after it do not.
                operation.PreDeleteItem += (s, e) => e.HResult = unchecked((int)0x80004004); // E_ABORT
                operation.CopyItem(P("a.txt"), P("sub"));
                operation.DeleteItem(P("gone.txt"));
                operation.RenameItem(P("old.txt"), "new.txt");

                // With throwOnError false the failure comes back as a value instead of an
                // exception, and HasAnyOperationsAborted reports the stop.
                Assert.Equal(unchecked((int)0x800704C7), operation.PerformOperations(throwOnError: false)); // ERROR_CANCELLED
                Assert.True(operation.HasAnyOperationsAborted);
            }
            Assert.True(File.Exists(P("sub/a.txt")));
            Assert.True(File.Exists(P("gone.txt")));
            Assert.True(File.Exists(P("old.txt")));
        }

        [Fact]
        public void ErrorsThrowOrComeBackAsHResults()
        {
            using (var operation = new FileOperation())
            {
                // A missing source fails as soon as the request is queued, before
                // PerformOperations, and by default throws a Win32Exception that carries the
                // HResult as its NativeErrorCode.
                var e = Assert.Throws<Win32Exception>(() => operation.CopyItem(P("missing.txt"), P("sub")));
                Assert.Equal(unchecked((int)0x80070002), e.NativeErrorCode);
                // The same failure comes back as the method's result when throwOnError is false.
                Assert.Equal(unchecked((int)0x80070002), operation.RenameItem(P("missing.txt"), "x", throwOnError: false));

                // a name already taken fails its item unless confirmations are off
                operation.CopyItem(P("a.txt"), _dir, "old.txt");
                // Copying a.txt onto the existing old.txt makes the run return this HResult and
                // leaves old.txt's content unchanged.
                Assert.Equal(unchecked((int)0x80070050), operation.PerformOperations(throwOnError: false));
                Assert.Equal("old", File.ReadAllText(P("old.txt")));

                // With FOF_NO_UI set, the same queued copy overwrites old.txt and
                // PerformOperations no longer fails.
                operation.SetOperationFlags(ValviVan.Core.WindowsShell.FOF.FOF_NO_UI);
                operation.CopyItem(P("a.txt"), _dir, "old.txt");
                operation.PerformOperations();
                Assert.Equal("a", File.ReadAllText(P("old.txt")));
            }
        }
    }
}
