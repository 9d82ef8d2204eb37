using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using System;
using System.Reflection;

namespace Fenrilio.Virtual.TORMENEX.log
{
    public class Logger
    {
        /// <summary>
        /// Propiedad que permite usar el log de eventos de esta instancia
        /// </summary>
        public ILog Log => log;

        /// <summary>
        /// Ruta por defecto de logs en la app.
        /// </summary>
        private string LogDefaultFile = "Fenrilio.Virtual.TORMENEX.log";

        /// <summary>
        /// Logger
        /// </summary>
        private readonly log4net.ILog log;

        /// <summary>
        /// Constructor de la clase Logger.
        /// </summary>
        public Logger()
        {
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Constructor de la clase Logger con un archivo de logs indicado.
        /// </summary>
        /// <param name="logFile">Ruta del archivo de logs donde se registran los eventos de la aplicación</param>
        public Logger(string logFile) : this()
        {
            LogDefaultFile = logFile;
            Console.WriteLine("DEBUG: Log File " + logFile);
        }

        /// <summary>
        /// Configra el componente de registro log4net
        /// </summary>
        public void Initialize(bool rollingAppender = false)
        {
            if (rollingAppender)
            {
                CreateRollingFileAppender();
            }
            else
            {
                CreateFileAppender();
            }

            Hierarchy hier = (Hierarchy)log4net.LogManager.GetRepository();
            hier.Root.Level = log4net.Core.Level.All;
            hier.Configured = true;
        }

        /// <summary>
        /// Crea un nuevo log con el nombre indicado en el constructor del Logger (variable LogDefaultFile).
        /// Si el log ya existe, los nuevos eventos se agregan al final.
        /// </summary>
        private void CreateFileAppender()
        {
            Console.WriteLine("DEBUG: CreateFileAppender " + LogDefaultFile);

            // Create a new file appender
            FileAppender roller = new FileAppender()
            {
                File = LogDefaultFile,
                AppendToFile = true
            };

            // Set log format by PatternLayout
            PatternLayout layout = new PatternLayout
            {
                ConversionPattern = "%date %level - %message%newline"
            };
            layout.ActivateOptions();

            roller.Layout = layout;
            roller.ActivateOptions();

            // Add appender and configure log system
            ILoggerRepository rep = LogManager.GetRepository();
            log4net.Repository.Hierarchy.Hierarchy hier = (log4net.Repository.Hierarchy.Hierarchy)rep;
            hier.Root.AddAppender(roller);
        }

        private void CreateRollingFileAppender()
        {
            RollingFileAppender roller = new RollingFileAppender()
            {
                File = LogDefaultFile,
                AppendToFile = true
            };

            // Set log format by PatternLayout
            PatternLayout layout = new PatternLayout
            {
                ConversionPattern = " %date - Virtual TORMENEX Service -> %message%newline"
            };
            layout.ActivateOptions();

            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.MaxSizeRollBackups = -1;
            roller.MaxFileSize = 50 * 1024 * 1024; // 50MB
            roller.ImmediateFlush = true;
            roller.Layout = layout;
            roller.ActivateOptions();

            // Add appender and configure log system
            ILoggerRepository rep = LogManager.GetRepository();
            log4net.Repository.Hierarchy.Hierarchy hier = (log4net.Repository.Hierarchy.Hierarchy)rep;
            hier.Root.AddAppender(roller);
        }
    }
}
