/*
 * Carries a job and the kind of change that happened to it. As a CancelEventArgs, it lets handlers
 * set Cancel for the code that raised the event to read.
 */
using System;
using System.ComponentModel;

namespace ValviVan.Core.Synchronization;

public class SyncJobChangedEventArgs : CancelEventArgs
{
    public SyncJobChangedEventArgs(SyncJobChangedEventType type, SyncJob job)
    {
        Type = type;
        Job = job;
    }

    public SyncJobChangedEventType Type { get; }
    public SyncJob Job { get; }
}
