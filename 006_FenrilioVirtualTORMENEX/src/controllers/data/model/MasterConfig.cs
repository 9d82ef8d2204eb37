/*
 * Holds the master-side settings that GetServiceConfig reads and AddServiceConfig writes: a TCP
 * port, a COM port name, a connection type string stored as MstConnType, and an inactivity
 * timeout, each a plain property.
 */
namespace Fenrilio.Virtual.TORMENEX.controllers.data.model
{
    public class MasterConfig
    {
        private int _TcpPort;
        public int TcpPort
        {
            get { return _TcpPort; }
            set { _TcpPort = value; }
        }

        private string _ComPortName;
        public string ComPortName
        {
            get { return _ComPortName; }
            set { _ComPortName = value; }
        }

        private string _MasterConnection;
        public string MasterConnection
        {
            get { return _MasterConnection; }
            set { _MasterConnection = value; }
        }

        private int _InactiveTimeOut;
        public int InactiveTimeOut
        {
            get { return _InactiveTimeOut; }
            set { _InactiveTimeOut = value; }
        }
    }
}
