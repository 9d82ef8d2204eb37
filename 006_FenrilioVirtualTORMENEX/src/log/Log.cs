/*
 * Diagnostic log of the service: appends a dated line (and the exception, if any) to
 * Fenrilio.Virtual.TORMENEX.log under Util.LogPath, only when that file already exists. It never
 * throws, since it is called from catch blocks, and it stays apart from log4net's root logger,
 * which writes the traffic backup.
 */
using Fenrilio.Virtual.TORMENEX.util;
using System;
using System.IO;

namespace Fenrilio.Virtual.TORMENEX.log
{
    public static class Log
    {
        private static readonly object sync = new object();

        public static void WriteIfExists(string message)
        {
            WriteIfExists(message, null);
        }

        public static void WriteIfExists(string message, Exception ex)
        {
            try
            {
                string file = Path.Combine(Util.LogPath, "Fenrilio.Virtual.TORMENEX.log");
                if (!File.Exists(file))
                    return;

                string line = $"{DateTime.Now:dd-MM-yyyy HH:mm:ss} {message}{(ex != null ? " " + ex : "")}{Environment.NewLine}";
                lock (sync)
                {
                    File.AppendAllText(file, line);
                }
            }
            catch { }
        }
    }
}
