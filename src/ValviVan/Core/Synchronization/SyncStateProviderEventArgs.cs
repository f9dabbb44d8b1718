/*
 * Event data for a state-provider event: a type, an optional return value and a property bag, with
 * Cancel inherited from CancelEventArgs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ValviVan.Core.Synchronization;

public class SyncStateProviderEventArgs : CancelEventArgs
{
    public SyncStateProviderEventArgs(SyncStateProviderEventType type, Object returnValue = null, IDictionary<String, Object> properties = null)
    {
        Type = type;
        ReturnValue = returnValue;
        // Without a supplied dictionary, a new one with case-insensitive keys is created. A
        // supplied dictionary keeps its own key comparer.
        Properties = properties ?? new Dictionary<String, Object>(StringComparer.OrdinalIgnoreCase);
    }

    public SyncStateProviderEventType Type { get; }
    public Object ReturnValue { get; }
    public IDictionary<String, Object> Properties { get; }
}
