using System.Collections.Generic;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Optional queries a state provider answers itself; without them the synchronizers filter the
    /// results of <see cref="ISyncStateProvider"/>.
    /// </summary>
    public interface ISyncStateProvider2 : ISyncStateProvider
    {
        /// <summary>
        /// Returns whether there is no job and no new change.
        /// </summary>
        bool IsIdle();

        StateSyncEntry GetEntryByName(EndPointSynchronizer endPoint, string parentId, string name);
        IEnumerable<StateSyncJob> EnumerateJobsByEndPoint(EndPointSynchronizer endPoint);

        /// <summary>
        /// Enumerates the new changes raised by the end point, only those of <paramref name="filePath"/> when it is not blank.
        /// </summary>
        IEnumerable<StateSyncChange> EnumerateChanges(EndPointSynchronizer endPoint, string filePath);
    }
}
