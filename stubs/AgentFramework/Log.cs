// Stand-in for the agent framework's logging (Torritix.Client.Framework.Common.ILog): timestamped lines with
// level and plugin name, written to the console and to agent.log in the agent's data folder.
using System;
using System.IO;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Trace(string format, params object[] args);
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public sealed class Log : ILog
    {
        private static readonly object WriteLock = new();
        private readonly string _logFile;
        private readonly string _name;

        public Log(string dataDirectory, string name)
        {
            _logFile = Path.Combine(dataDirectory, "agent.log");
            _name = name;
        }

        public void Trace(string format, params object[] args) => Write("TRACE", format, args);
        public void Debug(string format, params object[] args) => Write("DEBUG", format, args);
        public void Info(string format, params object[] args) => Write("INFO", format, args);
        public void Warning(string format, params object[] args) => Write("WARN", format, args);
        public void Error(string format, params object[] args) => Write("ERROR", format, args);

        private void Write(string level, string format, object[] args)
        {
            string message = args.Length == 0 ? format : string.Format(format, args);
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{_name}] {message}";
            lock (WriteLock)
            {
                Console.WriteLine(line);
                File.AppendAllText(_logFile, line + Environment.NewLine);
            }
        }
    }
}
