/*
 * Writes log lines to System.Diagnostics.Trace as comma-separated fields: local timestamp, level,
 * module and message. GetLogger makes a new instance on every call.
 */
using System;
using System.Diagnostics;


namespace Quasavia.Telvino.AgentLib
{
    public class Log
    {
        private string module;

        public static Log GetLogger(string module) { return new Log(module); }

        private Log(string module) { this.module = module; }

        public void Info(string message)
        {
            WriteEntry(message, "Info", this.module);
        }

        /// <summary>
        /// A call with no extra arguments binds to Info(string), so braces in a message are treated
        /// as format placeholders only when args are passed.
        /// </summary>
        public void Info(string format, params object[] args)
        {
            this.Info(string.Format(format, args));
        }

        public void Error(string message)
        {
            WriteEntry(message, "Error", this.module);
        }

        public void Error(string message, Exception ex)
        {
            this.Error(message + ex.ToString());
        }

        public void ErrorFormat(string format, params object[] args)
        {
            this.Error(string.Format(format, args));
        }

        private void WriteEntry(string message, string type, string module)
        {
            // The timestamp uses local time on a 24-hour clock.
            Trace.WriteLine(string.Format("{0},{1},{2},{3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), type, module, message));
        }

    }
}
