/*
 * Writes a backup log of master/slave traffic exchanges. The constructor builds a rolling file
 * logger and stores its log4net handle in a static field shared by every instance. Each LogBackup
 * call hands a list of Traffic entries to a new thread. That thread formats each entry into a
 * multi-line block and writes it at Info level.
 */
using Fenrilio.Virtual.TORMENEX.log;
using Fenrilio.Virtual.TORMENEX.monitor;
using Fenrilio.Virtual.TORMENEX.util;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System;

namespace Fenrilio.Virtual.TORMENEX.controllers
{
    public class LogController
    {
        private Logger backupLogger;

        public LogController()
        {
            Initialize();
        }

        private void Initialize()
        {
            backupLogger = new Logger("Respaldo\\Virtual.TORMENEX.Backup.log");
            // Passing true selects the size-based rolling appender: files roll at 50 MB with
            // unlimited backups, and each write is flushed at once.
            backupLogger.Initialize(true);
            // The field is static, so the most recently constructed LogController decides which
            // logger every instance writes through.
            LogController.logger = this.backupLogger.Log;
        }

        public void LogBackup(List<Traffic> list)
        {
            // Each call gets its own thread and is never joined, so blocks from concurrent calls
            // can land in the file in any order.
            Thread auxThread = new Thread(new ParameterizedThreadStart(LogBackupThread));
            auxThread.Start(list);
        }

        public void LogBackup(Traffic traffic)
        {
            // A single entry is wrapped in a one-element list so both overloads share the same
            // thread routine.
            var list = new List<Traffic>();
            list.Add(traffic);
            Thread auxThread = new Thread(new ParameterizedThreadStart(LogBackupThread));
            auxThread.Start(list);
        }

        protected static log4net.ILog logger;

        private void LogBackupThread(object threadObj)
        {
            var list = (List<Traffic>)threadObj;
            if (logger == null) Log.WriteIfExists("Logger es NULL");

            // If any entry throws, the entries after it in the same list are not written.
            try
            {
                foreach (Traffic traffic in list)
                {
                    String strLog = DoLog(traffic);
                    Console.WriteLine("DEBUG - Loger Info:" + strLog);
                    logger.Info(strLog);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: No se pudo generar el log de respaldo." + e.Message);
                Log.WriteIfExists("Error: No se pudo generar el log de respaldo.", e);
            }
        }

        private string DoLog(Traffic traffic)
        {
            StringBuilder sb = new StringBuilder();
            // The rolling layout prefixes each message with " %date - Virtual TORMENEX Service ->
            // ", so this empty first line leaves that prefix alone on its line and the block
            // starts below it.
            sb.AppendLine("");
            sb.AppendLine("*** MAESTRO ACTIVO ***");
            sb.AppendLine(string.Format("Fecha:      {0}", traffic.MasterDate));
            sb.AppendLine(string.Format("Tx (Ascii): {0}", Util.BytesToString(traffic.MasterData)));
            sb.AppendLine(string.Format("Tx (Hex):   {0}", Util.ByteArrayToHex(traffic.MasterData)));
            sb.AppendLine(string.Format("Status:     {0}", traffic.RequestState));
            sb.AppendLine("*** RESPUESTA ***");
            sb.AppendLine(string.Format("IP:         {0}", traffic.SlaveIP));
            sb.AppendLine(string.Format("Fecha:      {0}", traffic.SlaveDate));
            sb.AppendLine(string.Format("Rx (Ascii): {0}", Util.BytesToString(traffic.SlaveData)));
            sb.AppendLine(string.Format("Rx (Hex):   {0}", Util.ByteArrayToHex(traffic.SlaveData)));
            sb.AppendLine(string.Format("Status:     {0}", traffic.ResponseState));
            return sb.ToString();
        }
    }
}
