/*
 * Tests the synchronization library in four groups. The first is the SQLite state provider,
 * covering entries per end point, changes, jobs, downloads, nested named transactions and
 * read-only opening. The second is name escaping, done by static methods on MultiPointSynchronizer
 * that can be routed through a static handler. The third is the rules that decide whether an entry
 * moved or changed. The last runs end-to-end through LocalFileSystem folders whose results are
 * polled on disk. Every instance works in its own temporary folder, which holds the state database
 * too.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ValviVan.Core.Synchronization;
using Xunit;

namespace ValviVan.Core.Tests
{
    public class SynchronizationTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vvsync-" + Guid.NewGuid().ToString("N"));

        public SynchronizationTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            // The handler is static, so it is reset after each test. Otherwise a handler set by
            // one test would change escaping in every test that runs after it.
            MultiPointSynchronizer.FileNameEscapeHandler = null;
            // An IOException during cleanup is swallowed so that it does not fail a test that
            // otherwise passed.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// A minimal end point with root id "root" and no capabilities. This is enough to register
        /// end points for the state tests, whose entries use "root" as a parent id.
        /// </summary>
        private sealed class RootOnly : ISyncFileSystem
        {
            public string RootId => "root";
            public EndPointSynchronizer EndPointSynchronizer { get; set; }
            public bool HasCapability(SyncFileSystemCapability capability) => false;
        }

        /// <summary>
        /// The timestamps carry a non-zero offset and milliseconds, so the round-trip check on read
        /// can see whether both survive storage.
        /// </summary>
        private static StateSyncEntry Entry(string id, string parentId, string name, long size = 0) => new StateSyncEntry
        {
            Id = id, ParentId = parentId, Name = name, Size = size,
            LastWriteTime = new DateTimeOffset(2020, 1, 2, 3, 4, 5, 600, TimeSpan.FromHours(2)),
            CreationTime = new DateTimeOffset(2019, 1, 1, 0, 0, 0, TimeSpan.Zero),
        };

        [Fact]
        public void StateProviderStoresEntriesPerEndPointAndResolvesPaths()
        {
            // The property key is "FilePath" here and "filepath" elsewhere, and both open the same
            // file. Asking ExecuteCommand for "FilePath" returns that path.
            using (var state = new SQLiteStateProvider("m", new Dictionary<string, object> { ["FilePath"] = Path.Combine(_dir, "s.db") }))
            using (var mps = new MultiPointSynchronizer("m", state))
            {
                Assert.Equal(Path.Combine(_dir, "s.db"), mps.StateProvider.ExecuteCommand(new Dictionary<string, object> { ["Command"] = "FilePath" }));
                var a = mps.AddEndPoint("a", new RootOnly());
                var b = mps.AddEndPoint("b", new RootOnly());
                var dir = Entry("1", "root", "Dir");
                dir.Attributes = SyncEntryAttributes.Directory;
                dir.SetExtendedDataValue("k", 42);
                state.SaveEntry(a, dir);
                // The '/' in this name must be escaped when a file path is built from it.
                state.SaveEntry(a, Entry("2", "1", "a/b", 7));   // name with a char that is invalid in file names
                // A reserved device name that must be wrapped in a file path.
                state.SaveEntry(a, Entry("3", "2", "con"));
                state.SaveEntry(b, Entry("1", "root", "Other"));

                var read = state.GetEntry(a, "1");
                // The extended value, saved as the int 42, reads back as the string "42".
                Assert.Equal(new object[] { "root", "Dir", dir.LastWriteTime, dir.CreationTime, SyncEntryAttributes.Directory, "42" },
                    new object[] { read.ParentId, read.Name, read.LastWriteTime, read.CreationTime, read.Attributes, read.GetNullifiedExtendedDataValue("k") });
                Assert.Equal("Other", state.GetEntry(b, "1").Name);
                // By default only direct children are listed. AllChildren adds grandchildren
                // (entry 3), and a null parent lists every entry of end point a, which is 3,
                // excluding b's entry.
                Assert.Equal(new[] { "2" }, state.EnumerateEntries(a, "1").Select(e => e.Id));
                Assert.Equal(new[] { "2", "3" }, state.EnumerateEntries(a, "1", new SyncEnumerateEntriesOptions { Level = EnumerationLevel.AllChildren }).Select(e => e.Id).OrderBy(i => i));
                Assert.Equal(3, state.EnumerateEntries(a, null).Count());

                // The path is built from the entry's chain of parents up to the root, escaping
                // each name: "Dir", then "a/b" escaped, then "con" wrapped as ｟con｠.
                var path = state.GetEntryFilePath(a, "3");
                Assert.Equal(Path.Combine("Dir", MultiPointSynchronizer.EscapeNameToFileName("a/b"), "｟con｠"), path);
                // Looking an entry up by path ignores case.
                Assert.Equal("3", state.GetEntryByFilePath(a, path.ToUpperInvariant()).Id);
                // The root resolves to an empty path. End point b has no entry at this path, and
                // an entry whose parent chain never reaches the root has no path at all (null).
                Assert.Equal(string.Empty, state.GetEntryFilePath(a, "root"));
                Assert.Null(state.GetEntryByFilePath(b, path));
                state.SaveEntry(a, Entry("4", "missing", "orphan"));
                Assert.Null(state.GetEntryFilePath(a, "4"));

                // Saving an id that already exists updates that entry instead of adding a new one.
                state.SaveEntry(a, Entry("2", "1", "renamed"));
                Assert.Equal("renamed", state.GetEntry(a, "2").Name);
                state.DeleteEntries(a, "2");
                Assert.Null(state.GetEntry(a, "2"));
                // An entry with no name is refused with a ConstraintException.
                Assert.Throws<ConstraintException>(() => state.SaveEntry(a, new StateSyncEntry { Id = "5", ParentId = "root" }));

                // ClearState removes only b's entries, and a's entries remain.
                mps.RemoveEndPoint("b", new EndPointSynchronizerOptions { ClearState = true });
                Assert.Empty(state.EnumerateEntries(b, null));
                Assert.NotEmpty(state.EnumerateEntries(a, null));
            }
        }

        [Fact]
        public void StateProviderStoresChangesJobsAndDownloads()
        {
            using (var state = new SQLiteStateProvider("m", new Dictionary<string, object> { ["filepath"] = Path.Combine(_dir, "s.db") }))
            {
                // The event time is Local, so the read below can check that both the value and its
                // Kind come back.
                StateSyncChange Change(string path) => new StateSyncChange
                {
                    EventEndPointIdentifier = "a", EntryId = path, ParentEntryId = "root", FilePath = path,
                    EventType = SyncFileSystemEventType.Created, EventTime = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Local),
                };
                var c1 = Change("x");
                var c2 = Change("y");
                state.SaveChange(c1);
                state.SaveChange(c2);
                // Ids are assigned on save and increase with each new change.
                Assert.True(c1.Id > 0 && c2.Id > c1.Id);
                c2.Status = ChangeStatus.Started;
                state.SaveChange(c2);
                // Once c2 is marked Started, the parameterless enumeration no longer returns it.
                Assert.Equal(new[] { c1.Id }, state.EnumerateChanges().Select(c => c.Id));
                var read = state.GetChange(c2.Id);
                Assert.Equal(new object[] { "y", ChangeStatus.Started, SyncFileSystemEventType.Created, c2.EventTime, DateTimeKind.Local },
                    new object[] { read.FilePath, read.Status, read.EventType, read.EventTime, read.EventTime.Kind });

                var job = new StateSyncJob { EventEndPointIdentifier = "b", ErrorCount = 2 };
                state.SaveJob(job);
                state.SaveJobChange(new StateSyncJobChange { JobId = job.Id, ChangeId = c1.Id });
                state.SaveJobChange(new StateSyncJobChange { JobId = job.Id, ChangeId = c2.Id, Status = SyncJobChangeStatus.Downloaded });
                Assert.Equal(new object[] { job.Id, 2 }, state.EnumerateJobs().Select(j => new object[] { j.Id, j.ErrorCount }).Single());
                Assert.Equal(SyncJobChangeStatus.Downloaded, state.EnumerateJobChanges(job.Id).Single(jc => jc.ChangeId == c2.Id).Status);
                // Only the link between the job and c1 is removed, and the c2 link stays.
                state.DeleteJobChanges(job.Id, c1.Id);
                Assert.Equal(new[] { c2.Id }, state.EnumerateJobChanges(job.Id).Select(jc => jc.ChangeId));
                // Deleting the job also removes its remaining job changes.
                state.DeleteJobs(job.Id);
                Assert.Empty(state.EnumerateJobs());
                Assert.Empty(state.EnumerateJobChanges(job.Id));

                state.SaveDownload(new StateSyncDownload { ChangeId = c1.Id, FilePath = "p1" });
                state.SaveDownload(new StateSyncDownload { ChangeId = c2.Id, FilePath = "p2", Status = DownloadStatus.Downloaded });
                Assert.Equal(2, state.EnumerateDownloads().Count());
                // Downloads can be filtered either by status or by change id.
                Assert.Equal("p2", state.EnumerateDownloads(status: DownloadStatus.Downloaded).Single().FilePath);
                Assert.Equal("p1", state.EnumerateDownloads(c1.Id).Single().FilePath);
                state.DeleteDownloads(c1.Id);
                Assert.Empty(state.EnumerateDownloads(c1.Id));

                // With id 0 and a status, every change in that status is deleted: c2 goes and c1
                // stays. A later call by id removes c1.
                state.DeleteChanges(0, ChangeStatus.Started);
                Assert.Null(state.GetChange(c2.Id));
                Assert.NotNull(state.GetChange(c1.Id));
                state.DeleteChanges(c1.Id);
                Assert.Null(state.GetChange(c1.Id));
            }
        }

        [Fact]
        public void StateProviderNamedTransactionsNestAndRollBack()
        {
            using (var state = new SQLiteStateProvider("m", new Dictionary<string, object> { ["filepath"] = Path.Combine(_dir, "s.db") }))
            {
                // The job is saved immediately so that its id is assigned.
                StateSyncJob Job() { var j = new StateSyncJob { EventEndPointIdentifier = "a" }; state.SaveJob(j); return j; }
                state.BeginTransaction("outer");
                var kept = Job();
                state.BeginTransaction("inner");
                Job();
                // The rollback undoes only the job saved inside "inner". A second rollback of a
                // name that has already ended has no effect.
                state.RollbackTransaction("inner");
                state.RollbackTransaction("inner"); // already ended: nothing
                state.BeginTransaction("inner2");
                var committed = Job();
                state.CommitTransaction("inner2");
                state.CommitTransaction("outer");
                state.RollbackTransaction("outer"); // already ended: nothing
                Assert.Equal(new[] { kept.Id, committed.Id }.OrderBy(i => i), state.EnumerateJobs().Select(j => j.Id).OrderBy(i => i));

                // The inner commit does not hold up against the outer rollback: the job saved
                // under "u" is discarded, and the count stays at 2.
                state.BeginTransaction("t");
                state.BeginTransaction("u");
                Job();
                state.CommitTransaction("u");
                state.RollbackTransaction("t");
                Assert.Equal(2, state.EnumerateJobs().Count());
            }
        }

        [Fact]
        public void StateProviderOpensReadOnly()
        {
            var file = Path.Combine(_dir, "s.db");
            var readOnly = new Dictionary<string, object> { ["filepath"] = file, ["options"] = SqlNado.SQLiteOpenOptions.SQLITE_OPEN_READONLY };
            // Opening a missing file read-only fails and does not create the file.
            Assert.ThrowsAny<Exception>(() => new SQLiteStateProvider("m", readOnly));
            Assert.False(File.Exists(file));
            using (var state = new SQLiteStateProvider("m", new Dictionary<string, object> { ["filepath"] = file }))
            {
                state.SaveJob(new StateSyncJob { EventEndPointIdentifier = "a" });
            }
            using (var state = new SQLiteStateProvider("m", readOnly))
            {
                Assert.True(state.IsReadOnly);
                Assert.Single(state.EnumerateJobs());
                // Reads succeed in read-only mode, but saves throw.
                Assert.ThrowsAny<Exception>(() => state.SaveJob(new StateSyncJob { EventEndPointIdentifier = "a" }));
            }
            var options = new MultiPointSynchronizerOptions { IsStateReadOnly = true };
            options.StateProviderProperties["filepath"] = file;
            // With no provider passed in, the synchronizer builds one from the option properties,
            // here opened read-only. Dispose then runs without Start ever being called.
            new MultiPointSynchronizer("m", null, options).Dispose(); // nothing to stop
        }

        [Theory]
        [InlineData("plain.txt", "plain.txt")]
        [InlineData("con", "｟con｠")]
        [InlineData("con.txt", "con.txt")]
        [InlineData(".", "｟.｠")]
        [InlineData("a/b", "a｟u002F｠b")]
        public void EscapesNamesIntoFileNamesAndBack(string name, string fileName)
        {
            Assert.Equal(fileName, MultiPointSynchronizer.EscapeNameToFileName(name));
            Assert.Equal(name, MultiPointSynchronizer.UnescapeFileNameToName(fileName));
        }

        [Fact]
        public void EscapingCutsLongNamesAndKeepsUnknownEscapes()
        {
            // The result stays shorter than the limit given: a limit of 10 cuts twenty characters
            // to 9.
            Assert.Equal(new string('x', 9), MultiPointSynchronizer.EscapeNameToFileName(new string('x', 20), 10));
            // A bracketed sequence that is not a valid escape, or an unclosed bracket, is kept
            // literally on unescaping.
            Assert.Equal("｟uZZZZ｠", MultiPointSynchronizer.UnescapeFileNameToName("｟uZZZZ｠"));
            Assert.Equal("｟x", MultiPointSynchronizer.UnescapeFileNameToName("｟x"));
            var high = "\uFFFE";
            // EscapeInvalidChar also accepts a noncharacter at the top of the range, and
            // unescaping gives it back unchanged.
            Assert.Equal(high, MultiPointSynchronizer.UnescapeFileNameToName(MultiPointSynchronizer.EscapeInvalidChar(high[0])));
        }

        /// <summary>
        /// Returns fixed strings that the test changes afterwards so that the handler's output
        /// becomes invalid.
        /// </summary>
        private sealed class Handler : IFileNameEscapeHandler
        {
            public string Reserved;
            public string Invalid;
            public string EscapeReservedName(string reservedName) => Reserved;
            public string EscapeInvalidChar(char invalidChar) => Invalid;
            public string UnescapeFileName(string fileName) => "u:" + fileName;
        }

        [Fact]
        public void EscapeHandlerReplacesEscapingAndIsChecked()
        {
            var handler = new Handler { Reserved = "_con", Invalid = "_" };
            MultiPointSynchronizer.FileNameEscapeHandler = handler;
            Assert.Equal("_con", MultiPointSynchronizer.EscapeNameToFileName("con"));
            Assert.Equal("a_b", MultiPointSynchronizer.EscapeNameToFileName("a/b"));
            Assert.Equal("u:x", MultiPointSynchronizer.UnescapeFileNameToName("x"));
            // useHandler false bypasses the handler and gives the built-in escape.
            Assert.Equal("｟con｠", MultiPointSynchronizer.EscapeNameToFileName("con", useHandler: false));
            handler.Reserved = "NUL";
            // The handler's result is checked: a replacement that is itself a reserved name is
            // rejected.
            Assert.StartsWith("SYN0027", Assert.Throws<SynchronizationException>(() => MultiPointSynchronizer.EscapeNameToFileName("con")).Message);
            handler.Invalid = "/";
            // A replacement that still contains an invalid character is rejected as well.
            Assert.StartsWith("SYN0028", Assert.Throws<SynchronizationException>(() => MultiPointSynchronizer.EscapeNameToFileName("a/b")).Message);
        }

        [Fact]
        public void DetectsMovedChangedAndContentChangedEntries()
        {
            using (var state = new SQLiteStateProvider("m", new Dictionary<string, object> { ["filepath"] = Path.Combine(_dir, "s.db") }))
            using (var mps = new MultiPointSynchronizer("m", state))
            {
                var ep = mps.AddEndPoint("a", new RootOnly());
                var stored = Entry("1", "root", "File.txt", 10);
                StateSyncEntry Current(Action<StateSyncEntry> change) { var e = Entry("1", "root", "File.txt", 10); change(e); return e; }

                // Names are compared without case when detecting a move, so a change of case alone
                // is not a move. A new name or a new parent is a move.
                Assert.False(ep.HasEntryMoved(stored, Current(e => e.Name = "FILE.TXT")));
                Assert.True(ep.HasEntryMoved(stored, Current(e => e.Name = "Other.txt")));
                Assert.True(ep.HasEntryMoved(stored, Current(e => e.ParentId = "2")));

                // 600 ms plus 300 ms stays within the same second, so this counts as no change of
                // any kind. Adding a whole second does count as a content change.
                var sameSecond = Current(e => e.LastWriteTime = e.LastWriteTime.AddMilliseconds(300));
                Assert.False(ep.HasEntryContentChanged(stored, sameSecond));
                Assert.False(ep.HasEntryChanged(stored, sameSecond));
                Assert.True(ep.HasEntryContentChanged(stored, Current(e => e.Size = 11)));
                Assert.True(ep.HasEntryContentChanged(stored, Current(e => e.LastWriteTime = e.LastWriteTime.AddSeconds(1))));
                Assert.True(ep.HasEntryContentChanged(stored, Current(e => e.ContentVersion = "v2")));
                // An attribute change makes the entry changed without changing its content.
                var hidden = Current(e => e.Attributes = SyncEntryAttributes.Hidden);
                Assert.False(ep.HasEntryContentChanged(stored, hidden));
                Assert.True(ep.HasEntryChanged(stored, hidden));

                // For a directory, neither a new size nor a later write time counts as a content
                // change, though the entry still counts as changed.
                var dir = Entry("1", "root", "d");
                dir.Attributes = SyncEntryAttributes.Directory;
                var newerDir = Entry("1", "root", "d", 5);
                newerDir.Attributes = SyncEntryAttributes.Directory;
                newerDir.LastWriteTime = dir.LastWriteTime.AddHours(1);
                Assert.False(ep.HasEntryContentChanged(dir, newerDir));
                Assert.True(ep.HasEntryChanged(dir, newerDir));
            }
        }
        // The local folder end point sees a file created on disk through its watcher.
        [Fact]
        public void LocalFileSystemReportsAFileCreatedOnDisk()
        {
            TestHost.Ensure();
            var root = Directory.CreateDirectory(Path.Combine(_dir, "w")).FullName;
            using (var fs = new LocalFileSystem(root))
            using (var seen = new System.Threading.ManualResetEventSlim())
            {
                SyncFileSystemEvent created = null;
                // Only Created events are kept. Setting the event wakes the wait below.
                fs.Event += (s, e) => { foreach (var ev in e.Events.Where(ev => ev.Type == SyncFileSystemEventType.Created)) { created = ev; seen.Set(); } };
                fs.StartEventMonitoring();
                File.WriteAllText(Path.Combine(root, "new.txt"), "hello");
                Assert.True(seen.Wait(10000));
                fs.StopEventMonitoring();
                Assert.Equal("new.txt", created.Entry.Name);
                // A file directly under the watched folder has the root id as its parent.
                Assert.Equal(((ISyncFileSystem)fs).RootId, created.Entry.ParentId);
            }
        }

        /// <summary>
        /// The factory for end-point folders. Tests replace it with FailingFolder before calling
        /// NewSynchronizer, and xUnit's new instance per test keeps that replacement from reaching
        /// other tests.
        /// </summary>
        private Func<string, LocalFileSystem> _newFolder = root => new LocalFileSystem(root);

        // The default options but a quicker grouping of events and the state file in the test's folder.
        private MultiPointSynchronizer NewSynchronizer(EndPointSynchronizerOptions options, params string[] names)
        {
            // Passing null as the state provider makes the synchronizer open its own, at state.db
            // in the test folder.
            var mpsOptions = new MultiPointSynchronizerOptions { EventsGroupingTimeout = 200 };
            mpsOptions.StateProviderProperties["filepath"] = Path.Combine(_dir, "state.db");
            var mps = new MultiPointSynchronizer("local", null, mpsOptions);
            foreach (var name in names)
                mps.AddEndPoint(name, _newFolder(Directory.CreateDirectory(Path.Combine(_dir, name)).FullName), options);
            return mps;
        }

        // A folder that gives its content from an offset on and whose first reads, writes and job saves fail: a read
        // after half the bytes asked.
        private sealed class FailingFolder : LocalFileSystem, ISyncFileSystemSynchronizationEventsSink
        {
            /// <summary>
            /// The first _failures calls of each kind fail and later calls reach the base class.
            /// Each counter is incremented after its comparison, so a value of 1 fails exactly the
            /// first call, and int.MaxValue fails every call.
            /// </summary>
            private readonly int _failures;
            private int _reads, _writes, _jobs;

            public FailingFolder(string root, int failures) : base(root) => _failures = failures;

            /// <summary>
            /// Partial content is advertised so that a failed download can be resumed from where it
            /// stopped.
            /// </summary>
            public override bool HasCapability(SyncFileSystemCapability capability) => capability == SyncFileSystemCapability.GetPartialContent || base.HasCapability(capability);

            public override async System.Threading.Tasks.Task GetEntryContentAsync(SyncContext context, StateSyncEntry entry, Stream output, SyncGetEntryContentOptions options = null)
            {
                if (_reads++ >= _failures)
                {
                    await base.GetEntryContentAsync(context, entry, output, options);
                    return;
                }
                var all = new MemoryStream();
                await base.GetEntryContentAsync(context, entry, all, options);
                // Half of the content is written to the output before the throw, which leaves a
                // partial file behind to resume from.
                output.Write(all.GetBuffer(), 0, (int)all.Length / 2);
                throw new IOException("The read stopped.");
            }

            public override System.Threading.Tasks.Task SetEntryContentAsync(SyncContext context, StateSyncEntry entry, Stream input, SyncSetEntryContentOptions options = null) =>
                _writes++ >= _failures ? base.SetEntryContentAsync(context, entry, input, options) : throw new IOException("The write failed.");

            /// <summary>
            /// Throwing while a job is being saved makes the synchronizer build that job again.
            /// </summary>
            public bool OnSavingJob(StateSyncJob job) => _jobs++ >= _failures ? true : throw new IOException("The job was not saved.");
            public void OnSavedJob(StateSyncJob job) { }
            public bool OnSavingChange(StateSyncChange change, StateEvent stateEvent) => true;
            public void OnSavedChange(StateSyncChange change, StateEvent stateEvent) { }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // 150 tries, 100 ms apart, wait at most about 15 seconds. An IOException counts as not
            // yet true.
            for (var i = 0; i < 150; i++)
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (IOException) { } // a file being written
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        // Three local folders synchronized with the default options (direct content access): creates both ways, a
        // content change, and a folder's delete that reaches every other folder with a create made with it (in a new folder,
        // whose state is updated after the deleted one's); Stop raises Stopped.
        [Fact]
        public void SynchronizesLocalFoldersWithDefaultOptions()
        {
            TestHost.Ensure();
            var names = new[] { "left", "right", "third" };
            string P(string name, params string[] path) => Path.Combine(_dir, name, Path.Combine(path));
            // With null text, Everywhere checks that the file is absent in every folder. Otherwise
            // it checks that it exists everywhere with that text.
            bool Everywhere(string text, params string[] path) => names.All(n => text == null ? !File.Exists(P(n, path)) : File.Exists(P(n, path)) && File.ReadAllText(P(n, path)) == text);
            using (var mps = NewSynchronizer(null, names))
            {
                var stopped = false;
                mps.Stopped += (s, e) => stopped = true;
                Directory.CreateDirectory(P("left", "d"));
                File.WriteAllText(P("left", "d", "a.txt"), "before");
                // The file written before Start is still synchronized.
                mps.Start();
                Assert.True(WaitFor(() => Everywhere("before", "d", "a.txt")));
                File.WriteAllText(P("right", "d", "b.txt"), "from right");
                Assert.True(WaitFor(() => Everywhere("from right", "d", "b.txt")));
                File.WriteAllText(P("left", "d", "b.txt"), "changed on left");
                Assert.True(WaitFor(() => Everywhere("changed on left", "d", "b.txt")));
                System.Threading.Thread.Sleep(2100); // the folders' own writes are not taken for changes for 2 s
                Directory.Delete(P("third", "d"), true);
                Directory.CreateDirectory(P("third", "e"));
                File.WriteAllText(P("third", "e", "c.txt"), "c");
                // Both the delete of "d" and the new "e/c.txt" have to reach all three folders.
                Assert.True(WaitFor(() => names.All(n => !Directory.Exists(P(n, "d"))) && Everywhere("c", "e", "c.txt")));
                Assert.True(mps.Stop(10000));
                Assert.True(stopped);
            }
        }

        // Two names in one folder that differ only by case are both left out; the one synchronized before is not taken
        // for deleted on the other side.
        [Fact]
        public void ANameClashingByCaseDeletesNothingElsewhere()
        {
            TestHost.Ensure();
            string P(string name, string file) => Path.Combine(_dir, name, file);
            using (var mps = NewSynchronizer(null, "left", "right"))
            {
                File.WriteAllText(P("left", "a.txt"), "a");
                mps.Start();
                Assert.True(WaitFor(() => File.Exists(P("right", "a.txt"))));
                // "A.txt" clashes by case with "a.txt". After b.txt arrives on the right and
                // another second passes, right's "a.txt" is checked to be unchanged.
                File.WriteAllText(P("left", "A.txt"), "A");
                File.WriteAllText(P("left", "b.txt"), "b");
                Assert.True(WaitFor(() => File.Exists(P("right", "b.txt"))));
                System.Threading.Thread.Sleep(1000);
                Assert.Equal("a", File.ReadAllText(P("right", "a.txt")));
                Assert.True(mps.Stop(10000));
            }
        }

        // A reserved name is escaped on the other side, and the path is then in sync there.
        [Fact]
        public void EscapesNamesAndTellsWhetherInSync()
        {
            TestHost.Ensure();
            using (var mps = NewSynchronizer(null, "left", "right"))
            {
                var right = Path.Combine(_dir, "right");
                mps.Start();
                Directory.CreateDirectory(Path.Combine(_dir, "left", "con"));
                // "con" arrives on the right under its wrapped name.
                Assert.True(WaitFor(() => Directory.Exists(Path.Combine(right, "｟con｠"))));
                var endPoint = mps.GetEndPoint("right");
                // IsSynchronized takes the escaped name as it appears in that end point's folder.
                Assert.True(WaitFor(() => endPoint.IsSynchronized("｟con｠")));
                Assert.False(endPoint.IsSynchronized("missing"));
                Assert.True(mps.Stop(10000));
            }
        }

        // With direct content access off, a file's content is moved (downloaded, then uploaded through the receiving
        // folder's default temporary folder) in several copy blocks, and so is a change of the received file; a job
        // whose save failed is built again, and a failed download or upload made again, a download from where the
        // partial file stopped.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MovesFileContentBetweenFolders(bool failingOnce)
        {
            TestHost.Ensure();
            if (failingOnce)
                _newFolder = root => new FailingFolder(root, 1);
            using (var mps = NewSynchronizer(new EndPointSynchronizerOptions { EnableDirectContentAccess = false }, "left", "right"))
            {
                mps.Start();
                // 200000 bytes with varying values. The second pass sends back a 150000-byte
                // version, with the first 50000 bytes dropped, from right to left.
                var content = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7 / 3)).ToArray();
                foreach (var (from, to, version) in new[] { ("left", "right", content), ("right", "left", content.Skip(50000).ToArray()) })
                {
                    File.WriteAllBytes(Path.Combine(_dir, from, "a.bin"), version);
                    var copy = Path.Combine(_dir, to, "a.bin");
                    Assert.True(WaitFor(() => File.Exists(copy) && File.ReadAllBytes(copy).SequenceEqual(version)));
                }
                Assert.True(mps.Stop(10000));
            }
        }

        // Stop ends the jobs loop when made at once after Start, and while every pass fails to build a job.
        [Fact]
        public void StopEndsTheJobsLoop()
        {
            TestHost.Ensure();
            using (var mps = NewSynchronizer(null, "left", "right"))
            {
                // Five Start and Stop cycles in a row. Stop is not awaited, and half a second
                // later the synchronizer must report that it is no longer started.
                for (var i = 0; i < 5; i++)
                {
                    mps.Start();
                    mps.Stop();
                    System.Threading.Thread.Sleep(500);
                    Assert.False(mps.IsStarted);
                }
            }
            // Every job save fails for good, yet Stop must still return true within 10 seconds.
            _newFolder = root => new FailingFolder(root, int.MaxValue);
            using (var mps = NewSynchronizer(null, "failing", "other"))
            {
                File.WriteAllText(Path.Combine(_dir, "other", "a.txt"), "a");
                mps.Start();
                System.Threading.Thread.Sleep(1000);
                Assert.True(mps.Stop(10000));
            }
        }
    }
}
