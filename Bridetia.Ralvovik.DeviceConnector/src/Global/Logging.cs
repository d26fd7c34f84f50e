using System;
using System.IO;

namespace Bridetia.Ralvovik.DeviceConnector.Global
{
    /// <summary>
    /// Appends lines to one file a day in Logs/subFolder beside the program.
    /// </summary>
    public static class Logging
    {
        private static readonly object _syncObject = new object();

        public static void Log(string subFolder, string text)
        {
            lock (_syncObject)
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", subFolder);
                Directory.CreateDirectory(folder);

                DateTime now = DateTime.Now;
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyy-MM-dd") + ".log"), now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }

        /// <summary>
        /// Writes the exception with its type, message and stack trace.
        /// </summary>
        public static void Error(string subFolder, Exception ex)
        {
            Log(subFolder, ex.ToString());
        }
    }
}
