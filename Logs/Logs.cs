using System;
using System.IO;

namespace Logs
{
    /// <summary>
    /// Appends a line with the time, the source and the error to Error.log in the working folder.
    /// </summary>
    public static class ErrorLog
    {
        public static void WriteLine(Exception e, string source)
        {
            Log.Append("Error.log", source, e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Appends a line with the time, the source and the message to Debug.log in the working folder.
    /// </summary>
    public static class DebugLog
    {
        public static void WriteLine(string message, string source)
        {
            Log.Append("Debug.log", source, message);
        }
    }

    internal static class Log
    {
        private static readonly object sync = new object();

        internal static void Append(string fileName, string source, string text)
        {
            lock (sync)
                File.AppendAllText(Path.Combine(Directory.GetCurrentDirectory(), fileName),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + source.Trim() + ": " + text + Environment.NewLine);
        }
    }
}
