/*
 * Gives each component a named logger that turns every call into one line holding the local time,
 * the level and the logger's name, then hands the line to System.Diagnostics.Trace. The five level
 * methods differ only in the level word they pass to one shared writer.
 */
using System;

namespace GARSALIA.Logging
{
    public interface ILogIt
    {
        void Trace(string message, Exception ex = null);
        void Debug(string message, Exception ex = null);
        void Info(string message, Exception ex = null);
        void Warn(string message, Exception ex = null);
        void Error(string message, Exception ex = null);
    }

    /// <summary>
    /// Hands out named loggers that write through System.Diagnostics.Trace, so the host decides
    /// where the lines go by the trace listeners it installs.
    /// </summary>
    public class LogItFactory
    {
        /// <summary>
        /// Created on first use of the class; the private constructor makes this the only instance.
        /// </summary>
        public static LogItFactory Instance { get; } = new LogItFactory();

        private LogItFactory()
        {
        }

        public ILogIt GetLogger(string name)
        {
            // Each call makes a new logger. A logger keeps nothing but its name, so two loggers
            // made with the same name write identical prefixes.
            return new TraceLogIt(name);
        }

        private class TraceLogIt : ILogIt
        {
            private readonly string name;

            public TraceLogIt(string name)
            {
                this.name = name;
            }

            public void Trace(string message, Exception ex = null) => Write("TRACE", message, ex);
            public void Debug(string message, Exception ex = null) => Write("DEBUG", message, ex);
            public void Info(string message, Exception ex = null) => Write("INFO", message, ex);
            public void Warn(string message, Exception ex = null) => Write("WARN", message, ex);
            public void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

            private void Write(string level, string message, Exception ex)
            {
                // Example: Warn("late") on logger "X" at 14:03:07.250 local time writes
                // "14:03:07.250 WARN X: late".
                string line = $"{DateTime.Now:HH:mm:ss.fff} {level} {name}: {message}";
                if (ex != null)
                {
                    // Exception.ToString adds the type, the message and the stack trace on the
                    // lines after the message.
                    line += Environment.NewLine + ex;
                }
                System.Diagnostics.Trace.WriteLine(line);
            }
        }
    }
}
