using System;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// A file system that raises an event for each change of its entries while monitoring.
    /// </summary>
    public interface ISyncFileSystemEvents : ISyncFileSystem
    {
        event EventHandler<SyncFileSystemEventArgs> Event;

        void StartEventMonitoring();
        void StopEventMonitoring();
    }
}
