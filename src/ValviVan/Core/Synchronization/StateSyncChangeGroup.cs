/*
 * Groups related state-sync changes under a root change. Changes returns the single backing list,
 * so callers add to it directly. ToString shows only the root, or null when no root is set.
 */
using System.Collections.Generic;

namespace ValviVan.Core.Synchronization;

public class StateSyncChangeGroup
{
    public virtual StateSyncChange RootChange { get; set; }

    public IList<StateSyncChange> Changes
    {
        get
        {
            return _changes;
        }
    }
    private readonly List<StateSyncChange> _changes = new List<StateSyncChange>();

    public override string ToString()
    {
        return RootChange?.ToString();
    }
}
