/*
 * Plain holder for four integer listener settings: a TCP port, a response timeout, an inactivity
 * timeout and a connection limit. The properties store and return values as given, with no range
 * checks, so zero or negative values pass through unchanged.
 */
namespace Fenrilio.Virtual.TORMENEX.controllers.data.model
{
    public class SlaveConfig
    {
        private int tcpPort;
        private int responseTimeOut;
        private int inactiveTimeOut;
        private int maxconn;

        public int TcpPort
        {
            get { return tcpPort; }
            set { tcpPort = value; }
        }

        public int ResponseTimeOut
        {
            get { return responseTimeOut; }
            set { responseTimeOut = value; }
        }

        public int InactiveTimeOut
        {
            get { return inactiveTimeOut; }
            set { inactiveTimeOut = value; }
        }

        public int MaxConn
        {
            get { return maxconn; }
            set { maxconn = value; }
        }
    }
}
