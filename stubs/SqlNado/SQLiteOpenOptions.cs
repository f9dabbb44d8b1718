// Stand-in for SqlNado.SQLiteOpenOptions (the SqlNado SQLite library's sqlite3_open_v2 flags), which no package registry serves; only the flag the library uses, with SQLite's value.
using System;

namespace SqlNado
{
    [Flags]
    public enum SQLiteOpenOptions
    {
        SQLITE_OPEN_READONLY = 0x00000001,
    }
}
