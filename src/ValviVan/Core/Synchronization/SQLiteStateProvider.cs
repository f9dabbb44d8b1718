/*
 * Keeps synchronization state in one SQLite file, mapping each state class to a table by
 * reflecting over its public read-write properties. The constructor resolves the file path,
 * optionally backs up the file, opens the connection and, when writable, creates the tables and
 * the child index. Public methods check arguments and pick a WHERE clause; Query and Save build
 * the column list from the same Table property order, and NewCommand binds values as @p0, @p1...
 * after ToDb, while FromDb converts columns back. Each database call runs under a lock on the
 * connection, and named transactions are savepoints stacked in _transactions, so they must end in
 * reverse order of beginning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mono.Data.Sqlite;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// The default <see cref="ISyncStateProvider"/>: one SQLite file per multi-point synchronizer.
    /// Each StateSync* class is a table named after it, one column per mapped property: [Key] makes
    /// the primary key, [Required] and value types NOT NULL, [DatabaseGenerated(Identity)] an
    /// autoincrement id. Entries also carry their end point identifier as first key column.
    /// Named transactions are SQLite savepoints.
    /// </summary>
    /// <remarks>
    /// Properties (keys ignore case): "filepath" (the file, default under LocalApplicationData),
    /// "backup" (true copies an existing file to "file.bak" before opening), "logger" (an
    /// <see cref="ILogger"/>, or true for <see cref="Trace"/>), "options" (a
    /// <see cref="SqlNado.SQLiteOpenOptions"/>; SQLITE_OPEN_READONLY opens an existing file read-only).
    /// </remarks>
    public class SQLiteStateProvider : ISyncStateProvider, IDisposable
    {
        /// <summary>
        /// Both separators, so a path written with either '\' or '/' splits into the same segments.
        /// </summary>
        private static readonly char[] _separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        private readonly SqliteConnection _connection;
        private readonly object _logger;
        /// <summary>
        /// Stack of open transactions, oldest first; a name may appear more than once and the last
        /// one is ended first.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _transactions = new List<KeyValuePair<string, string>>(); // name, savepoint
        /// <summary>
        /// Only increases, so each savepoint name ("t1", "t2"...) is unique for the life of the
        /// connection.
        /// </summary>
        private int _savepointCount;
        /// <summary>
        /// Entries of every end point share this table and are told apart by the EndPoint column,
        /// which leads the primary key.
        /// </summary>
        private readonly Table _entries = new Table(typeof(StateSyncEntry), "EndPoint");
        private readonly Table _changes = new Table(typeof(StateSyncChange));
        private readonly Table _jobs = new Table(typeof(StateSyncJob));
        private readonly Table _jobChanges = new Table(typeof(StateSyncJobChange));
        private readonly Table _downloads = new Table(typeof(StateSyncDownload));

        /// <param name="multiPointIdentifier">The synchronizer identifier, which names the default file.</param>
        /// <param name="properties">The optional properties, see remarks.</param>
        public SQLiteStateProvider(string multiPointIdentifier, IDictionary<string, object> properties = null)
        {
            if (multiPointIdentifier == null)
                throw new ArgumentNullException(nameof(multiPointIdentifier));

            // Copied in order, so a later key overrides an earlier one differing only in case.
            var props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (properties != null)
            {
                foreach (var kv in properties)
                {
                    props[kv.Key] = kv.Value;
                }
            }
            // Any object is kept; Log decides whether it is a logger, true, or nothing usable.
            props.TryGetValue("logger", out _logger);
            props.TryGetValue("filepath", out object filePath);
            // A non-string "filepath" is ignored. Without it the file is LocalApplicationData,
            // then the namespace of the runtime type, then the made-valid identifier plus ".db".
            // GetFullPath makes a relative path absolute against the current directory.
            FilePath = Path.GetFullPath(filePath as string ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GetType().Namespace, IOUtilities.PathToValidFileName(multiPointIdentifier, null, null) + ".db"));
            // Only an SQLiteOpenOptions value with the read-only flag counts; any other value or
            // type opens for writing.
            IsReadOnly = props.TryGetValue("options", out object options) && options is SqlNado.SQLiteOpenOptions openOptions && openOptions.HasFlag(SqlNado.SQLiteOpenOptions.SQLITE_OPEN_READONLY);
            // Only a boxed boolean true enables the backup, so the string "true" does not. The
            // copy is made before opening, so it holds the file as it was before any table is
            // created, and it overwrites an older ".bak".
            if (props.TryGetValue("backup", out object backup) && backup is true && File.Exists(FilePath))
            {
                Log(TraceLevel.Info, "Backing up '" + FilePath + "'.");
                File.Copy(FilePath, FilePath + ".bak", true);
            }
            if (!IsReadOnly)
            {
                // A read-only open needs an existing file, so no folder is created for it.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            }
            Log(TraceLevel.Info, "Opening '" + FilePath + "' read-only: " + IsReadOnly + ".");
            // FailIfMissing follows IsReadOnly, so a read-only open of a missing file throws
            // instead of creating an empty database.
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = FilePath, ReadOnly = IsReadOnly, FailIfMissing = IsReadOnly }.ConnectionString);
            _connection.Open();
            if (!IsReadOnly)
            {
                // CREATE TABLE IF NOT EXISTS keeps the data of an existing file, and an existing
                // table keeps its columns as they are.
                foreach (var table in new[] { _entries, _changes, _jobs, _jobChanges, _downloads })
                {
                    Execute(table.CreateSql());
                }
                // The index serves the EndPoint and ParentId lookups of EnumerateEntries and
                // GetEntryByFilePath.
                Execute("CREATE INDEX IF NOT EXISTS StateSyncEntryParentId ON StateSyncEntry (EndPoint, ParentId)");
            }
        }

        /// <summary>
        /// Gets the path of the SQLite file.
        /// </summary>
        public string FilePath { get; }

        /// <summary>
        /// Gets whether the file was opened read-only.
        /// </summary>
        public bool IsReadOnly { get; }

        /// <summary>
        /// Only a "command" value of "filepath" (any case) is answered, with FilePath; any other
        /// value or a missing key gives null.
        /// </summary>
        public virtual object ExecuteCommand(IDictionary<string, object> properties)
        {
            if (properties == null)
                throw new ArgumentNullException(nameof(properties));
            var command = properties.FirstOrDefault(kv => string.Equals(kv.Key, "command", StringComparison.OrdinalIgnoreCase)).Value as string;
            return string.Equals(command, "filepath", StringComparison.OrdinalIgnoreCase) ? FilePath : null;
        }

        /// <summary>
        /// With <see cref="EndPointSynchronizerOptions.ClearState"/>, the end point's state is cleared.
        /// </summary>
        public virtual void AddEndPoint(EndPointSynchronizer endPoint, EndPointSynchronizerOptions options)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            // Null options leave the stored state in place.
            if (options != null && options.ClearState)
            {
                ClearState(endPoint.Identifier);
            }
        }

        /// <summary>
        /// The state is kept for a later run unless <see cref="EndPointSynchronizerOptions.ClearState"/> is set.
        /// </summary>
        public virtual void RemoveEndPoint(EndPointSynchronizer endPoint, EndPointSynchronizerOptions options)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            if (options != null && options.ClearState)
            {
                ClearState(endPoint.Identifier);
            }
        }

        /// <summary>
        /// Deletes the end point's entries, the jobs targeting it and the changes it raised, with
        /// their job changes and downloads.
        /// </summary>
        protected virtual void ClearState(string identifier)
        {
            Log(TraceLevel.Info, "Clearing state of end point '" + identifier + "'.");
            // Holding the lock across the deletes keeps other threads' calls from running between
            // them. Job changes and downloads go first because their subqueries find ids in
            // StateSyncJob and StateSyncChange, which would already be empty if those were deleted
            // first.
            lock (_connection)
            {
                // The EndPoint column is declared COLLATE NOCASE, so this comparison ignores case
                // like the explicit NOCASE ones below.
                Execute("DELETE FROM StateSyncEntry WHERE EndPoint = @p0", identifier);
                Execute("DELETE FROM StateSyncJobChange WHERE JobId IN (SELECT Id FROM StateSyncJob WHERE EventEndPointIdentifier = @p0 COLLATE NOCASE)"
                    + " OR ChangeId IN (SELECT Id FROM StateSyncChange WHERE EventEndPointIdentifier = @p0 COLLATE NOCASE)", identifier);
                Execute("DELETE FROM StateSyncDownload WHERE ChangeId IN (SELECT Id FROM StateSyncChange WHERE EventEndPointIdentifier = @p0 COLLATE NOCASE)", identifier);
                Execute("DELETE FROM StateSyncJob WHERE EventEndPointIdentifier = @p0 COLLATE NOCASE", identifier);
                Execute("DELETE FROM StateSyncChange WHERE EventEndPointIdentifier = @p0 COLLATE NOCASE", identifier);
            }
        }

        public virtual void BeginTransaction(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            lock (_connection)
            {
                // The first call issues SAVEPOINT t1. Outside any transaction a SQLite SAVEPOINT
                // also opens one.
                var savepoint = "t" + (++_savepointCount);
                Execute("SAVEPOINT " + savepoint);
                // A duplicate name is added again; EndTransaction then ends the latest one.
                _transactions.Add(new KeyValuePair<string, string>(name, savepoint));
            }
        }

        public virtual void CommitTransaction(string name) => EndTransaction(name, false);

        public virtual void RollbackTransaction(string name) => EndTransaction(name, true);

        private void EndTransaction(string name, bool rollback)
        {
            lock (_connection)
            {
                // A name already ended, such as a rollback in a catch after the commit, does nothing.
                var index = _transactions.FindLastIndex(t => t.Key == name);
                if (index < 0)
                    return;
                var savepoint = _transactions[index].Value;
                if (rollback)
                {
                    // ROLLBACK TO undoes the work but leaves the savepoint open, so it is still
                    // released just after.
                    Execute("ROLLBACK TO " + savepoint);
                }
                // Releasing a savepoint also ends the ones begun after it.
                Execute("RELEASE " + savepoint);
                // Drops this entry and all later ones, matching the savepoints the RELEASE ended.
                // With A on t1 and B on t2, committing A releases both and empties the list, so a
                // later commit of B finds nothing and returns.
                _transactions.RemoveRange(index, _transactions.Count - index);
            }
        }

        public virtual IEnumerable<StateSyncEntry> EnumerateEntries(EndPointSynchronizer endPoint, string parentId, SyncEnumerateEntriesOptions options = null)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            // Without a parent, every entry of the end point comes back, at any depth.
            if (parentId == null)
                return Query<StateSyncEntry>(_entries, "EndPoint = @p0", endPoint.Identifier);
            // The recursive query seeds the direct children of parentId and then adds children of
            // each found id within the same end point. UNION drops rows already found, so a cycle
            // in ParentId ends the recursion instead of looping.
            if (options != null && options.Level == EnumerationLevel.AllChildren)
                return Query<StateSyncEntry>(_entries, "EndPoint = @p0 AND Id IN (WITH RECURSIVE d(Id) AS (SELECT Id FROM StateSyncEntry WHERE EndPoint = @p0 AND ParentId = @p1"
                    + " UNION SELECT e.Id FROM StateSyncEntry e JOIN d ON e.ParentId = d.Id WHERE e.EndPoint = @p0) SELECT Id FROM d)", endPoint.Identifier, parentId);
            return Query<StateSyncEntry>(_entries, "EndPoint = @p0 AND ParentId = @p1", endPoint.Identifier, parentId);
        }

        public virtual StateSyncEntry GetEntry(EndPointSynchronizer endPoint, string id)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            return Query<StateSyncEntry>(_entries, "EndPoint = @p0 AND Id = @p1", endPoint.Identifier, id).FirstOrDefault();
        }

        public virtual StateSyncEntry GetEntryByFilePath(EndPointSynchronizer endPoint, string filePath)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath));
            // An empty path, or one made only of separators, has no segments and returns null, not
            // the root entry.
            StateSyncEntry entry = null;
            var parentId = endPoint.FileSystem.RootId;
            foreach (var segment in filePath.Split(_separators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Paths are made of file names (escaped names). The name lookup ignores ASCII case
                // only, so the children are then scanned ignoring case as the synchronizers do.
                entry = Query<StateSyncEntry>(_entries, "EndPoint = @p0 AND ParentId = @p1 AND Name = @p2 COLLATE NOCASE",
                        endPoint.Identifier, parentId, MultiPointSynchronizer.UnescapeFileNameToName(segment)).FirstOrDefault()
                    ?? Query<StateSyncEntry>(_entries, "EndPoint = @p0 AND ParentId = @p1", endPoint.Identifier, parentId)
                        .FirstOrDefault(e => string.Equals(e.FileName, segment, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    return null;
                // The matched entry becomes the parent for the next segment.
                parentId = entry.Id;
            }
            return entry;
        }

        public virtual string GetEntryFilePath(EndPointSynchronizer endPoint, string id)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            if (id == null)
                throw new ArgumentNullException(nameof(id));
            var names = new List<string>();
            // An id seen twice means a ParentId cycle; the walk then returns null instead of
            // looping.
            var visited = new HashSet<string>();
            var rootId = endPoint.FileSystem.RootId;
            // For c under b under the root, names collects c then b and is reversed into "b\c"; an
            // id equal to the root gives an empty string.
            while (id != rootId)
            {
                var entry = visited.Add(id) ? GetEntry(endPoint, id) : null;
                // Reaching a missing entry or one without parent before the root means the chain
                // is broken, so there is no path.
                if (entry == null || entry.ParentId == null)
                    return null;
                names.Add(entry.FileName);
                id = entry.ParentId;
            }
            names.Reverse();
            return names.Count == 0 ? string.Empty : Path.Combine(names.ToArray());
        }

        public virtual void SaveEntry(EndPointSynchronizer endPoint, StateSyncEntry entry)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));
            // The end point identifier fills the first key column of the row.
            Save(_entries, entry, endPoint.Identifier);
        }

        public virtual void DeleteEntries(EndPointSynchronizer endPoint, string id)
        {
            if (endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            // Only the row with this id is deleted; rows whose ParentId points to it stay. A null
            // id binds as NULL, which no Id equals, so nothing is deleted.
            Execute("DELETE FROM StateSyncEntry WHERE EndPoint = @p0 AND Id = @p1", endPoint.Identifier, id);
        }

        /// <summary>
        /// The enum is bound as an integer by ToDb, the same form Save stored.
        /// </summary>
        public virtual IEnumerable<StateSyncChange> EnumerateChanges() => Query<StateSyncChange>(_changes, "Status = @p0", ChangeStatus.New);

        public virtual StateSyncChange GetChange(long id) => Query<StateSyncChange>(_changes, "Id = @p0", id).FirstOrDefault();

        public virtual void SaveChange(StateSyncChange change)
        {
            if (change == null)
                throw new ArgumentNullException(nameof(change));
            Save(_changes, change);
        }

        public virtual void DeleteChanges(long id, ChangeStatus? status = null)
        {
            // An id of 0 matches every id and a null status every status, so DeleteChanges(0)
            // deletes all changes. Job changes and downloads of the deleted changes are not
            // touched here.
            Execute("DELETE FROM StateSyncChange WHERE (@p0 = 0 OR Id = @p0) AND (@p1 IS NULL OR Status = @p1)", id, status);
        }

        /// <summary>
        /// A null where clause selects all jobs.
        /// </summary>
        public virtual IEnumerable<StateSyncJob> EnumerateJobs() => Query<StateSyncJob>(_jobs, null);

        public virtual void SaveJob(StateSyncJob job)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            Save(_jobs, job);
        }

        public virtual void DeleteJobs(Guid id)
        {
            lock (_connection)
            {
                // The job's changes are deleted before the job, under one lock.
                Execute("DELETE FROM StateSyncJobChange WHERE JobId = @p0", id);
                Execute("DELETE FROM StateSyncJob WHERE Id = @p0", id);
            }
        }

        /// <summary>
        /// The Guid is bound as "N" text, the same form Save wrote it in, so the comparison
        /// matches.
        /// </summary>
        public virtual IEnumerable<StateSyncJobChange> EnumerateJobChanges(Guid jobId) => Query<StateSyncJobChange>(_jobChanges, "JobId = @p0", jobId);

        public virtual void SaveJobChange(StateSyncJobChange jobChange)
        {
            if (jobChange == null)
                throw new ArgumentNullException(nameof(jobChange));
            Save(_jobChanges, jobChange);
        }

        public virtual void DeleteJobChanges(Guid jobId, long changeId)
        {
            Execute("DELETE FROM StateSyncJobChange WHERE JobId = @p0 AND ChangeId = @p1", jobId, changeId);
        }

        public virtual IEnumerable<StateSyncDownload> EnumerateDownloads(long changeId = 0, DownloadStatus? status = null)
        {
            // Same filter pattern as DeleteChanges: 0 and null match everything.
            return Query<StateSyncDownload>(_downloads, "(@p0 = 0 OR ChangeId = @p0) AND (@p1 IS NULL OR Status = @p1)", changeId, status);
        }

        public virtual void SaveDownload(StateSyncDownload download)
        {
            if (download == null)
                throw new ArgumentNullException(nameof(download));
            Save(_downloads, download);
        }

        public virtual void DeleteDownloads(long changeId)
        {
            Execute("DELETE FROM StateSyncDownload WHERE ChangeId = @p0", changeId);
        }

        /// <summary>
        /// Logs to the "logger" property: an <see cref="ILogger"/>, or <see cref="Trace"/> when it is true.
        /// </summary>
        protected virtual void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null)
        {
            // Any other value, such as false or a string, logs nothing.
            if (_logger is ILogger logger)
            {
                logger.Log(level, value, methodName);
            }
            else if (_logger is true)
            {
                Trace.WriteLine(methodName + ": " + value);
            }
        }

        /// <summary>
        /// Inserts or replaces a row; an identity key of 0 is left to SQLite and read back.
        /// </summary>
        private void Save(Table table, object item, string endPoint = null)
        {
            // The identity property must be a long, since unboxing another type throws; a value of
            // 0 marks a row never saved.
            var isNew = table.Identity != null && (long)table.Identity.GetValue(item) == 0;
            // A new row leaves the identity column out so SQLite assigns it.
            var properties = table.Properties.Where(p => !isNew || p != table.Identity).ToList();
            var names = properties.Select(p => p.Name).ToList();
            var values = properties.Select(p => p.GetValue(item)).ToList();
            if (table.EndPointColumn != null)
            {
                // Inserted at index 0 in both lists so names and values stay aligned, and the end
                // point becomes @p0.
                names.Insert(0, table.EndPointColumn);
                values.Insert(0, endPoint);
            }
            // For a table T with Id and A plus an end point column, this gives "INSERT OR REPLACE
            // INTO T (EndPoint, Id, A) VALUES (@p0, @p1, @p2)". A row with the same primary key is
            // replaced whole.
            var sql = "INSERT OR REPLACE INTO " + table.Name + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
            lock (_connection)
            {
                Execute(sql, values.ToArray());
                // The id is read under the same lock as the insert, so no other insert on the
                // connection comes between them, and written back so the caller's object carries
                // it.
                if (isNew)
                {
                    using (var command = new SqliteCommand("SELECT last_insert_rowid()", _connection))
                    {
                        table.Identity.SetValue(item, (long)command.ExecuteScalar());
                    }
                }
            }
        }

        private List<T> Query<T>(Table table, string where, params object[] values)
        {
            // Columns are selected in Properties order, so reader column i fills property i.
            var sql = "SELECT " + string.Join(", ", table.Properties.Select(p => p.Name)) + " FROM " + table.Name + (where != null ? " WHERE " + where : null);
            var list = new List<T>();
            lock (_connection)
            {
                using (var command = NewCommand(sql, values))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // T needs a public parameterless constructor.
                        var item = Activator.CreateInstance<T>();
                        for (var i = 0; i < table.Properties.Length; i++)
                        {
                            table.Properties[i].SetValue(item, FromDb(reader.GetValue(i), table.Properties[i].PropertyType));
                        }
                        list.Add(item);
                    }
                }
            }
            // Rows are all read before the lock is released, so callers enumerate the list without
            // holding the connection.
            return list;
        }

        /// <summary>
        /// A failed SQLite constraint (NOT NULL, key) is thrown as <see cref="ConstraintException"/>.
        /// </summary>
        private void Execute(string sql, params object[] values)
        {
            // The lock is reentrant, so methods that already hold it can call Execute.
            lock (_connection)
            {
                using (var command = NewCommand(sql, values))
                {
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (SqliteException e) when (e.ErrorCode == SQLiteErrorCode.Constraint)
                    {
                        throw new ConstraintException(e.Message, e);
                    }
                }
            }
        }

        private SqliteCommand NewCommand(string sql, object[] values)
        {
            // The SQL text is logged at Verbose, without the bound values.
            Log(TraceLevel.Verbose, sql);
            var command = new SqliteCommand(sql, _connection);
            for (var i = 0; i < values.Length; i++)
            {
                // Value i binds to @pi, the names the SQL text uses.
                command.Parameters.AddWithValue("@p" + i, ToDb(values[i]));
            }
            return command;
        }

        // Enums are stored as integers; Guid, DateTime and DateTimeOffset as invariant text.
        private static object ToDb(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Enum e:
                    return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case Guid g:
                    // "N" gives 32 hex digits without hyphens, which Guid.Parse reads back in
                    // FromDb.
                    return g.ToString("N");
                case DateTime dt:
                    return dt.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset dto:
                    return dto.ToString("o", CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        private static object FromDb(object value, Type type)
        {
            if (value is DBNull)
                return null;
            // The stored integer is turned back into the property's enum type.
            if (type.IsEnum)
                return Enum.ToObject(type, value);
            if (type == typeof(Guid))
                return Guid.Parse((string)value);
            if (type == typeof(DateTime))
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // Other columns are converted to the property type, such as a SQLite integer into an
            // int property.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            // Locked so no command is running on the connection while it is disposed.
            lock (_connection)
            {
                _connection.Dispose();
            }
        }

        /// <summary>
        /// A StateSync* class mapped to a table by its data annotations.
        /// </summary>
        private sealed class Table
        {
            public Table(Type type, string endPointColumn = null)
            {
                // The table is named after the class, the name the hand-written SQL above uses.
                Name = type.Name;
                EndPointColumn = endPointColumn;
                // Only public instance properties with both accessors and no NotMapped attribute
                // become columns.
                Properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && !p.IsDefined(typeof(NotMappedAttribute))).ToArray();
                // The first property marked as database-generated identity, if any.
                Identity = Properties.FirstOrDefault(p => p.GetCustomAttribute<DatabaseGeneratedAttribute>()?.DatabaseGeneratedOption == DatabaseGeneratedOption.Identity);
            }

            public string Name { get; }
            public string EndPointColumn { get; }
            public PropertyInfo[] Properties { get; }
            public PropertyInfo Identity { get; }

            public string CreateSql()
            {
                var columns = new List<string>();
                var keys = new List<string>();
                if (EndPointColumn != null)
                {
                    // The end point column is text compared without case, and it leads the key.
                    columns.Add(EndPointColumn + " TEXT NOT NULL COLLATE NOCASE");
                    keys.Add(EndPointColumn);
                }
                foreach (var p in Properties)
                {
                    var type = p.PropertyType;
                    // Enums, int and long are INTEGER; everything else, including Guid and dates
                    // that ToDb writes as text, is TEXT.
                    var isInteger = type.IsEnum || type == typeof(int) || type == typeof(long);
                    var column = p.Name + (isInteger ? " INTEGER" : " TEXT");
                    var isKey = p.IsDefined(typeof(KeyAttribute));
                    if (p == Identity)
                    {
                        // SQLite accepts AUTOINCREMENT only on an INTEGER PRIMARY KEY, so the
                        // identity must be an int or long property.
                        column += " PRIMARY KEY AUTOINCREMENT";
                    }
                    else if (isKey || type.IsValueType || p.IsDefined(typeof(RequiredAttribute)))
                    {
                        column += " NOT NULL";
                    }
                    // Non-identity keys are collected for a composite primary key.
                    if (isKey && p != Identity)
                    {
                        keys.Add(p.Name);
                    }
                    columns.Add(column);
                }
                // A table with an identity has it as sole primary key; otherwise a class with
                // [Key] Id and an end point column gets PRIMARY KEY (EndPoint, Id).
                if (Identity == null)
                {
                    columns.Add("PRIMARY KEY (" + string.Join(", ", keys) + ")");
                }
                return "CREATE TABLE IF NOT EXISTS " + Name + " (" + string.Join(", ", columns) + ")";
            }
        }
    }
}
