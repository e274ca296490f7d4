using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Permissions;

using Microsoft.VisualBasic.Logging;

namespace Quasavia
{
    /// <summary>
    /// Telvino specific file logging that doubles the delimiter and writes a sortable
    /// local date and time in front of each traced message.
    /// </summary>
    public class Tracer : FileLogTraceListener
    {
        /// <summary>
        /// FileLogTraceListener that writes each message with a local, sortable timestamp.
        /// </summary>
        public Tracer(string name)
            : base(name)
        {
            // Increase the delimiter
            Delimiter += Delimiter;
        }

        [HostProtection(SecurityAction.LinkDemand, Synchronization = true)]
        public override void TraceEvent(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id, String message)
        {
            // Only this TraceEvent overload is overridden; the other overloads keep the base
            // formatting.
            if ((Filter == null) || Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
            {
                // Output the date and time we received the trace entry too
                WriteLine(Delimiter + eventCache.DateTime.ToLocalTime().ToString("s", CultureInfo.InvariantCulture) + Delimiter + message);
            }
        }
    }
}
