using System.Collections.Generic;

namespace MelbeTix
{
    /// <summary>
    /// One entry of the log: the item (file or object) and what happened to it
    /// </summary>
    public class LogItem
    {
        public string Item { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The log shared by the commands of the add-in
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// One log for the whole process, created once when the class is first used.
        /// </summary>
        static readonly Logger instance = new Logger();

        /// <summary>
        /// Entries collect across calls until ClearLog empties both lists.
        /// </summary>
        public List<LogItem> logInfo = new List<LogItem>();
        public List<LogItem> logError = new List<LogItem>();

        public static Logger GetInstance()
        {
            return instance;
        }

        public void ClearLog()
        {
            logInfo.Clear();
            logError.Clear();
        }

        public void AppendInfo(string item, string message)
        {
            logInfo.Add(new LogItem { Item = item, Message = message });
        }

        public void AppendError(string item, string message)
        {
            logError.Add(new LogItem { Item = item, Message = message });
        }
    }
}
