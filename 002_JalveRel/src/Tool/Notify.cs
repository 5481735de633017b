using System;
using System.IO;
using System.Threading;

namespace JalveRel.Tool
{
    /// <summary>
    /// The agent log: the file named by nbs.agent_log_file_name, rolled by nbs.max_log_size (MB)
    /// and nbs.max_log_count. Nothing here throws into a hooked method.
    /// </summary>
    public static class Notify
    {
        /// <summary>
        /// The levels the control panel offers, from quietest to most verbose.
        /// </summary>
        private static readonly string[] Levels = { "OFF", "CRITICAL", "ERROR", "WARNING", "INFO", "VERBOSE", "DEBUG" };
        private const int ERROR = 2;
        private const int WARNING = 3;
        private const int INFO = 4;
        private const int DEBUG = 6;

        private static volatile int level = INFO;
        private static object syncFile = new object();

        public static bool DebugEnabled
        {
            get
            {
                return level >= DEBUG;
            }
        }

        /// <summary>
        /// Unknown text keeps the current level.
        /// </summary>
        public static void SetLogLevel(string name)
        {
            int index = Array.IndexOf(Levels, (name ?? string.Empty).Trim().ToUpperInvariant());
            if (index >= 0) level = index;
        }

        public static void Error(string message)
        {
            Write(ERROR, message);
        }

        public static void Warning(string message)
        {
            Write(WARNING, message);
        }

        public static void Info(string message)
        {
            Write(INFO, message);
        }

        public static void Debug(string message)
        {
            Write(DEBUG, message);
        }

        private static void Write(int messageLevel, string message)
        {
            if (messageLevel > level) return;
            try
            {
                string file = Ini.GetString("nbs.agent_log_file_name", string.Empty);
                if (string.IsNullOrEmpty(file)) return;
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}{4}", DateTime.Now, Levels[messageLevel], Thread.CurrentThread.ManagedThreadId, message, Environment.NewLine);
                lock (syncFile)
                {
                    Roll(file);
                    File.AppendAllText(file, line);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A full file becomes file.1, file.1 becomes file.2, and so on; the oldest past
        /// nbs.max_log_count is deleted.
        /// </summary>
        private static void Roll(string file)
        {
            FileInfo info = new FileInfo(file);
            if (!info.Exists || info.Length < Ini.GetInteger("nbs.max_log_size", 32) * 1024L * 1024L) return;
            int count = Ini.GetInteger("nbs.max_log_count", 8);
            for (int i = count - 1; i >= 1; i--)
            {
                string from = i == 1 ? file : file + "." + (i - 1);
                string to = file + "." + i;
                if (!File.Exists(from)) continue;
                if (File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
            if (File.Exists(file)) File.Delete(file);
        }
    }
}
