using System;
using System.IO;

namespace ConfigureIIS
{
    internal static class Logger
    {
        /// <summary>
        /// Appends the message, after the date and time, to ConfigureIIS.log in the temp folder.
        /// </summary>
        public static void Log(string msg)
        {
            // Each call opens the file, creating it if missing, and appends one line stamped with
            // DateTime.Now in the current culture's format.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "ConfigureIIS.log"), DateTime.Now + " " + msg + Environment.NewLine);
        }
    }
}
