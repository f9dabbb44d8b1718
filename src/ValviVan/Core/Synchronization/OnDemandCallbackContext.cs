/*
 * Holds the details of one on-demand callback, copied from an IPC callback record: the file path,
 * its size and, when the record has it, the requesting process. The two internal keys identify the
 * connection and the transfer. Equality, hashing and ToString use only those keys, so two contexts
 * for the same transfer are equal even when their offsets or flags differ. The internal setters
 * let library code fill in per-call values, such as cancellation, offset and length, after
 * construction.
 */
using System;
using System.Threading;
using ValviVan.Core.Ipc;

namespace ValviVan.Core.Synchronization;

public class OnDemandCallbackContext : IEquatable<OnDemandCallbackContext>
{
    internal OnDemandCallbackContext(ref IpcServer.SB_CALLBACK_INFO info)
    {
        _connectionKey = info.ConnectionKey;
        _transferKey = info.TransferKey;
        FileSize = info.FileSize;
        FullPath = info.FullPath;
        IpcServer.SB_PROCESS_INFO? processInfo = info.ProcessInfo;
        // When the record has no process info, the process properties keep their defaults: null
        // strings and a ProcessId of 0.
        if (processInfo.HasValue)
        {
            ProcessImagePath = processInfo.Value.ImagePath;
            ProcessId = processInfo.Value.ProcessId;
            ProcessPackageName = processInfo.Value.PackageName;
            ProcessApplicationId = processInfo.Value.ApplicationId;
        }
    }

    public string ProcessImagePath { get; }

    public int ProcessId { get; }

    public long FileSize { get; }

    public string ProcessPackageName { get; }

    public string ProcessApplicationId { get; }

    public string FullPath { get; }

    public CancellationToken CancellationToken { get; internal set; }

    public long? Offset { get; internal set; }

    public OnDemandDehydrationReason? LastDehydrationReason { get; internal set; }

    public DateTime? LastDehydrationTime { get; internal set; }

    public OnDemandFetchDataFlags? FetchDataFlags { get; internal set; }

    public long? OptionalFileOffset { get; internal set; }

    public long? OptionalLength { get; internal set; }

    public long? Count { get; internal set; }

    internal long _connectionKey;
    internal long _transferKey;

    public bool Equals(OnDemandCallbackContext other)
    {
        return other != null &&
            _connectionKey == other._connectionKey &&
            _transferKey == other._transferKey;
    }

    public override bool Equals(object obj)
    {
        OnDemandCallbackContext other = obj as OnDemandCallbackContext;
        return other != null && Equals(other);
    }

    public override int GetHashCode()
    {
        return _connectionKey.GetHashCode() ^ _transferKey.GetHashCode();
    }

    public override string ToString()
    {
        // For example, connection key 5 and transfer key 12 give "5:12".
        return _connectionKey.ToString() + ":" + _transferKey.ToString();
    }
}
