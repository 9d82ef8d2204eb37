/*
 * Holds the terminal listener port, connection limit and request interval for XML storage in
 * Configuration.
 */
using System;
using System.Xml.Serialization;

namespace fenrilio.mtc.core.configuration
{
    [Serializable()]
    public class TerminalConfig
    {
        public int TcpPort { get; set; }
        public int MaxConn { get; set; }
        public int RequestInterval { get; set; }
    }
}
