using System;
using System.Timers;
using ValviVan.Core.Diagnostics;
using ValviVan.Core.Utilities;

namespace ValviVan.Core.Synchronization;

/// <summary>
/// Options for work run when the system is idle; the action is held internally and set by the
/// owner.
/// </summary>
public class IdleTaskOptions
{
    internal Action _action;

    public IdleTaskOptions()
    {
        MinZeroJobCreatedRunCount = 2;
        AllowJobsRunning = false;
    }

    /// <summary>The minimum number of times to run after there are no pending jobs with state == Created.</summary>
    public virtual Int32 MinZeroJobCreatedRunCount { get; set; }

    public virtual Boolean AllowJobsRunning { get; set; }
}
