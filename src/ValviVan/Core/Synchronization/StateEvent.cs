/*
 * Wraps a state-sync entry, an optional previous entry and an optional file-system event, stamps
 * it with local time when it is built, and orders such records. When an event is present,
 * CompareTo uses that event's EventTime instead of the wrapper's stamp. When both records have
 * events of different types, the type value decides the order before time does.
 */
using System;

namespace ValviVan.Core.Synchronization;

public class StateEvent : IComparable, IComparable<StateEvent>
{
    public StateEvent(StateSyncEntry entry, StateSyncEntry oldEntry = null, SyncFileSystemEvent @event = null)
    {
        if (entry == null)
        {
            throw new ArgumentNullException("entry");
        }
        Entry = entry;
        OldEntry = oldEntry;
        Event = @event;
        EventTime = DateTime.Now;
    }

    public StateSyncEntry Entry { get; }

    public StateSyncEntry OldEntry { get; }

    public virtual SyncFileSystemEvent Event { get; set; }

    public virtual DateTime EventTime { get; set; }

    public override string ToString()
    {
        return "@" + EventTime.ToString() + " Entry:" + Entry.Trace() + " Event:" + Event?.ToString();
    }

    int IComparable.CompareTo(object obj)
    {
        return CompareTo(obj as StateEvent);
    }

    public virtual int CompareTo(StateEvent other)
    {
        // Null is rejected, not sorted. This includes the non-generic path, where any object that
        // is not a StateEvent becomes null.
        if (other == null)
        {
            throw new ArgumentNullException("other");
        }
        if (Event == null)
        {
            // A wrapper without an event is compared by its own stamp, either against the other's
            // stamp or against the other's event time.
            return other.Event == null ? EventTime.CompareTo(other.EventTime) : EventTime.CompareTo(other.Event.EventTime);
        }
        else if (other.Event == null)
        {
            return Event.EventTime.CompareTo(other.EventTime);
        }
        else if (Event.Type != other.Event.Type)
        {
            // Type outranks time: an event with a lower type value sorts first even if it happened
            // later.
            return ((Int32)Event.Type).CompareTo((Int32)other.Event.Type);
        }
        else
        {
            return Event.EventTime.CompareTo(other.Event.EventTime);
        }
    }
}
