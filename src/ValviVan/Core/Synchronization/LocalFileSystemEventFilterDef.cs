/*
 * Describes a file-system change that a caller expects, by an optional change type, path and old
 * path, and counts how many events it has matched. Matches checks an event against each criterion
 * that is set, comparing paths without regard to case, and raises Count on success. Once Count
 * reaches MaximumCount, the filter stops matching. Equality and hashing use only the three
 * criteria and ignore the counts, so two filters with the same criteria are equal however often
 * each has matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization;

public class LocalFileSystemEventFilterDef : IEquatable<LocalFileSystemEventFilterDef>
{
    public LocalFileSystemEventFilterDef(WatcherChangeTypes? action = null, String path = null, String oldPath = null)
    {
        Action = action;
        Path = path;
        OldPath = oldPath;
        // By default a filter matches one event and then stops. Setting this to null removes the
        // limit, and a higher value allows more matches.
        MaximumCount = 1;
    }

    public WatcherChangeTypes? Action { get; }
    public String Path { get; }
    public String OldPath { get; }
    public virtual Int32? MaximumCount { get; set; }

    public virtual Int32 Count { get; set; }

    public Boolean HasReachedMaximum
    {
        get
        {
            // With no maximum this is always false. For example, MaximumCount 1 with Count 1 gives
            // true, so the next Matches call returns false.
            return MaximumCount.HasValue ? Count >= MaximumCount.Value : false;
        }
    }

    public virtual Boolean Matches(LocalFileSystemWatcherEventArgs e)
    {
        if (e == null)
        {
            throw new ArgumentNullException("e");
        }
        // This check comes before any criterion, so a filter that has used up its matches rejects
        // even an event that fits it exactly.
        if (HasReachedMaximum)
        {
            return false;
        }
        // A criterion left null acts as a wildcard and is skipped.
        if (Action.HasValue)
        {
            if (e.Action != Action.Value)
            {
                return false;
            }
        }
        if (Path != null && !Conversions.EqualsIgnoreCase(e.Path, Path))
        {
            return false;
        }
        if (OldPath != null && !Conversions.EqualsIgnoreCase(e.OldPath, OldPath))
        {
            return false;
        }
        // Count rises only after every set criterion has passed. A rejected event leaves it
        // unchanged.
        Count++;
        return true;
    }

    public override string ToString()
    {
        List<String> l = new List<String>();
        if (Action.HasValue)
        {
            l.Add("Action: " + Action.Value.ToString());
        }
        if (Path != null)
        {
            l.Add("Path: '" + Path + "'");
        }
        if (OldPath != null)
        {
            l.Add("OldPath: '" + OldPath + "'");
        }
        return String.Join(", ", l);
    }

    #region IEquatable<LocalFileSystemEventFilterDef>

    public override Int32 GetHashCode()
    {
        Int32 result = 0;
        if (Action.HasValue)
        {
            result ^= Action.Value.GetHashCode();
        }
        if (Path != null)
        {
            // This hash ignores case, as Equals does, so filters that differ only in path case
            // hash alike.
            result ^= StringComparer.OrdinalIgnoreCase.GetHashCode(Path);
        }
        if (OldPath != null)
        {
            result ^= StringComparer.OrdinalIgnoreCase.GetHashCode(OldPath);
        }
        return result;
    }

    public override Boolean Equals(Object obj)
    {
        return Equals(obj as LocalFileSystemEventFilterDef);
    }

    public Boolean Equals(LocalFileSystemEventFilterDef other)
    {
        return other != null &&
            other.Action == Action &&
            Conversions.EqualsIgnoreCase(other.Path, Path) &&
            Conversions.EqualsIgnoreCase(other.OldPath, OldPath);
    }

    #endregion
}
