using System;
using System.Xml.Serialization;

namespace fenrilio.mtc.core.configuration
{
    [Serializable()]
    public class ServerConfig
    {
        public String Host { get; set; }
        public int TcpPort { get; set; }
        public int MaxConn { get; set; }
        public int RequestTimeOut { get; set; }
        public int InactiveTimeOut { get; set; }
        /// <summary>
        /// Connection string of the SQL Server attendance database that the hub writes to.
        /// </summary>
        public String SqlServerConnection { get; set; }
    }
}
