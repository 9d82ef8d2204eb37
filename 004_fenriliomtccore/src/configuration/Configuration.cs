/*
 * Root settings object stored as configuration.xml under Utils.ConfigurationPath. SetConfiguration
 * creates the folder if needed and writes a default file only when none exists. Read loads it and
 * returns null on any failure. The Generate overloads return the path on success and an empty
 * string on failure, which SetConfiguration turns into an IOException.
 */
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.service.enums;
using System;
using System.Xml.Serialization;
using System.IO;

namespace fenrilio.mtc.core.configuration
{
    [Serializable()]
    public class Configuration
    {
        public int              ServiceMode { get; set; }
        public DeviceConfig     DeviceConfig{ get; set; }
        public ServerConfig     ServerConfig{ get; set; }
        public TerminalConfig   TerminalConfig { get; set; }
        /// <summary>
        /// TerminalConfig is left null here; only SetConfiguration's defaults fill it.
        /// </summary>
        public Configuration()
        {
            this.DeviceConfig = new DeviceConfig();
            this.ServerConfig = new ServerConfig();
        }

        /// <summary>
        /// An existing configuration.xml is left as it is, even if it is incomplete. Defaults are
        /// written only when the file is missing.
        /// </summary>
        public static void SetConfiguration()
        {
            String configPath = Utils.ConfigurationPath;
            if (!Directory.Exists(configPath))
            {
                Directory.CreateDirectory(configPath);
            }

            String filePath = Path.Combine(configPath, "configuration.xml");
            if (!File.Exists(filePath))
            {
                var config = new Configuration();
                config.ServiceMode = (int)ConnectionMode.Standalone;
                config.DeviceConfig = new DeviceConfig()
                {
                    DevicePort = "COM1",
                    RequestInterval = 1000,
                    LastQuickPassSelected = 0
                };
                config.ServerConfig = new ServerConfig()
                {
                    Host = "127.0.0.1",
                    TcpPort = 5154,
                    MaxConn = 50,
                    RequestTimeOut = 3,
                    InactiveTimeOut = 1,
                    SqlServerConnection = "server = 127.0.0.1; uid = <user>; pwd = <password>; database = IntranetPortal"
                };
                config.TerminalConfig = new TerminalConfig()
                {
                    MaxConn = 10,
                    TcpPort = 9095,
                    RequestInterval = 5
                };
                // Generate reports failure as an empty string, so length 0 means the write failed.
                if (Generate(filePath, config).Length == 0)
                {
                    throw new IOException("The default configuration could not be written to " + filePath);
                }
            }
        }
        /// <summary>
        /// Writes a Configuration holding only constructor defaults and does not delete an existing
        /// file first, unlike the two-argument overload.
        /// </summary>
        public static String Generate(String fullPath)
        {
            try
            {
                Configuration config = new Configuration();
                Serializer serializer = new Serializer();
                serializer.Serialize<Configuration>(config, fullPath);
                return fullPath;
            }
            catch
            {
                return "";
            }
        }
        public static String Generate(String fullPath, Configuration configuration)
        {
            try
            {
                // Delete the File.
                if (File.Exists(fullPath))
                {
                    // Because the file is deleted before serializing, a failed write leaves no
                    // file at all, and the method returns "".
                    File.Delete(fullPath);
                }
                Serializer serializer = new Serializer();
                serializer.Serialize<Configuration>(configuration, fullPath);
                return fullPath;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Any error, including a missing or malformed file, yields null, so callers must check for
        /// it before use.
        /// </summary>
        public static Configuration Read(string fullPath)
        {
            try
            {
                Serializer serializer = new Serializer();
                return serializer.Deserialize<Configuration>(fullPath);
            }
            catch
            {
                return null;
            }
        }
        public static Configuration Read()
        {
            // Same folder and file name that SetConfiguration writes.
            String fullPath = Path.Combine(Utils.ConfigurationPath, "configuration.xml");
            return Read(fullPath);
        }
    }
}
