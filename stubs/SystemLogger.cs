// Stand-in for the host program's logger (namespace SystemLogger), which is not in this project.
// It holds only the members that src/ calls and writes each entry as one line to the console.
using System;
using System.Globalization;

namespace SystemLogger
{
    public class LogEntry
    {
        public string Domain { get; set; }
        public Logger.LogLevel Level { get; set; }
        public string Description { get; set; }
    }

    public class Logger
    {
        public enum LogLevel
        {
            Info,
            Error
        }

        private static readonly Logger _instance = new Logger();

        public static Logger Instance
        {
            get
            {
                return _instance;
            }
        }

        public void WriteToLog(LogEntry entry)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + entry.Level + " " + entry.Domain + ": " + entry.Description);
        }
    }
}
