using System;
using System.Diagnostics;
using System.IO;

namespace Proxy.Log
{
    /// <summary>
    /// The product's log. Until InitializeFileLogger names a file, PrxLog writes to the trace
    /// listeners, so library callers that never initialize it can still log.
    /// </summary>
    public static class LogManager
    {
        public static PrxLogger PrxLog { get; private set; } = new PrxLogger(null);

        /// <summary>
        /// Sends the log to "name.log" beside the program.
        /// </summary>
        public static void InitializeFileLogger(string name)
        {
            PrxLog = new PrxLogger(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".log"));
        }
    }

    public class PrxLogger
    {
        private readonly string _path;

        internal PrxLogger(string path)
        {
            _path = path;
        }

        public void WriteInfo(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public void WriteError(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        public void WriteException(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        private void Write(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
            if (_path == null)
            {
                Trace.WriteLine(line);
                return;
            }
            lock (this)
            {
                File.AppendAllText(_path, line + Environment.NewLine);
            }
        }
    }
}
