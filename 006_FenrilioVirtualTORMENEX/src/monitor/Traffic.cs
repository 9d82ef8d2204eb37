/*
 * Carries one monitored exchange between a master and a slave. For each side it holds an IP
 * string, a byte array, a frame string and a date string, and for the slave also an integer
 * address. RequestState and ResponseState track the two halves separately using TrafficState
 * values. Every member is a plain get/set property over a backing field, so any code holding the
 * object can change any part of it.
 */
using Fenrilio.Virtual.TORMENEX.enums;

namespace Fenrilio.Virtual.TORMENEX.monitor
{
    public class Traffic
    {
        private string _MasterIP;
        public string MasterIP
        {
            get { return _MasterIP; }
            set { _MasterIP = value; }
        }

        private byte[] _MasterData;
        public byte[] MasterData
        {
            get { return _MasterData; }
            set { _MasterData = value; }
        }

        private string _MasterFrame;
        public string MasterFrame
        {
            get { return _MasterFrame; }
            set { _MasterFrame = value; }
        }

        private string _MasterDate;
        public string MasterDate
        {
            get { return _MasterDate; }
            set { _MasterDate = value; }
        }

        private string _SlaveIP;
        public string SlaveIP
        {
            get { return _SlaveIP; }
            set { _SlaveIP = value; }
        }

        private int _SlaveAddress;
        public int SlaveAddress
        {
            get { return _SlaveAddress; }
            set { _SlaveAddress = value; }
        }



        private byte[] _SlaveData;
        public byte[] SlaveData
        {
            get { return _SlaveData; }
            set { _SlaveData = value; }
        }

        private string _SlaveFrame;
        public string SlaveFrame
        {
            get { return _SlaveFrame; }
            set { _SlaveFrame = value; }
        }

        private string _SlaveDate;
        public string SlaveDate
        {
            get { return _SlaveDate; }
            set { _SlaveDate = value; }
        }

        private TrafficState _RequestState;
        public TrafficState RequestState
        {
            get { return _RequestState; }
            set { _RequestState = value; }
        }

        private TrafficState _ResponseState;
        public TrafficState ResponseState
        {
            get { return _ResponseState; }
            set { _ResponseState = value; }
        }

        /// <summary>
        /// Both states start as UNKNOWN; the byte arrays and strings stay null until a caller sets
        /// them.
        /// </summary>
        public Traffic()
        {
            RequestState = TrafficState.UNKNOWN;
            ResponseState = TrafficState.UNKNOWN;
        }
    }
}
