using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ValviVan.Core.Synchronization
{
    /// <summary>
    /// Represents an ongoing operation to <see cref="MultiPointSynchronizer"/>.
    /// </summary>
    public class SyncContext
    {
        /// <summary>
        /// Keys are compared without regard to case. A copy is taken of the properties the caller
        /// supplies.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _invokerProperties;
        /// <summary>
        /// This is a plain List with no lock, so AddError and Throw are not guarded against being
        /// called at the same time from several threads.
        /// </summary>
        private readonly List<Exception> _errors = new List<Exception>();
        private ApplyChangeStatus _errorChangeStatus;

        /// <summary>
        /// Initializes a new instance of the <see cref="SyncContext"/> class.
        /// </summary>
        /// <param name="synchronizer">The containing synchronizer.</param>
        /// <param name="invoker">The object invoking the operation, such as an <see cref="EndPointSynchronizer"/> or the <see cref="IProgressSink"/> instance.</param>
        /// <param name="invokerProperties">Additional properties provided by the <paramref name="invoker"/>.</param>
        /// <param name="progressSink">The optional progress sink.</param>
        public SyncContext(
            MultiPointSynchronizer synchronizer,
            object? invoker = null,
            IDictionary<string, object>? invokerProperties = null,
            IProgressSink? progressSink = null)
        {
            // Errors default to Retry when no status is given.
            MultiPointSynchronizer = synchronizer;
            Id = Guid.NewGuid();
            Invoker = invoker;
            if (invokerProperties == null)
            {
                _invokerProperties = new ConcurrentDictionary<string, object>(
                    StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                _invokerProperties = new ConcurrentDictionary<string, object>(
                    invokerProperties, StringComparer.OrdinalIgnoreCase);
            }
            ProgressSink = progressSink;
            ErrorChangeStatus = ApplyChangeStatus.Retry;
        }

        public MultiPointSynchronizer MultiPointSynchronizer { get; }

        /// <summary>
        /// Gets a unique value representing this instance.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Gets an <see cref="IEnumerable{Exception}"/> containing all nested captured exceptions during synchronization.
        /// </summary>
        public virtual IReadOnlyList<Exception> Errors => _errors;

        public bool HasErrors => _errors.Count > 0;

        /// <summary>
        /// Gets the synchronizer causing the current operation to take place.
        /// </summary>
        public object? Invoker { get; }

        /// <summary>
        /// Gets the optional invoker provided properties.
        /// </summary>
        public virtual IReadOnlyDictionary<string, object> InvokerProperties => _invokerProperties;

        public IProgressSink? ProgressSink { get; }

        public ApplyChangeStatus ErrorChangeStatus
        {
            get { return _errorChangeStatus; }
            set
            {
                if (_errorChangeStatus == value)
                {
                    return;
                }
                // Only Retry and Failure are accepted. Setting the current value again returns
                // early, before this check.
                if (value != ApplyChangeStatus.Retry && value != ApplyChangeStatus.Failure)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                _errorChangeStatus = value;
            }
        }

        /// <summary>
        /// Does nothing when there are no errors. A single error is thrown again as it is, and more
        /// than one is wrapped in an AggregateException.
        /// </summary>
        public virtual void Throw()
        {
            if (_errors.Count == 0)
            {
                return;
            }
            if (_errors.Count == 1)
            {
                throw _errors[0];
            }
            throw new AggregateException(_errors.ToArray());
        }

        /// <summary>
        /// Adds new error to the current list of <see cref="Errors"/>.
        /// </summary>
        /// <param name="error">The error to add.</param>
        /// <param name="methodName">The method name calling this method.</param>
        public virtual void AddError(Exception error, [CallerMemberName] string? methodName = null)
        {
            if (error == null)
            {
                throw new ArgumentNullException(nameof(error));
            }
            _errors.Add(error);
            // Each error is also logged as a warning, with the name of the calling method.
            Log(TraceLevel.Warning, error.ToString(), methodName);
        }

        /// <summary>
        /// Logs to the underlying <see cref="MultiPointSynchronizer"/>.
        /// </summary>
        /// <param name="level">The <see cref="TraceLevel"/> of this trace information.</param>
        /// <param name="value">The value to trace.</param>
        /// <param name="methodName">The method calling this method. The value is automatically set by the compiler.</param>
        public virtual void Log(TraceLevel level, object? value, [CallerMemberName] string? methodName = null)
        {
            // The "SC(id):" prefix ties log lines to this context. Nothing is logged when there is
            // no synchronizer.
            this.MultiPointSynchronizer?.Log(level, "SC(" + Id + "):" + value, methodName);
        }
    }
}
