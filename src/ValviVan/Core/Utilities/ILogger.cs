using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Receives trace messages.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Logs a value at a trace level; <paramref name="methodName"/> is the calling method by default.
        /// </summary>
        void Log(TraceLevel level, object value, [CallerMemberName] string methodName = null);
    }
}
