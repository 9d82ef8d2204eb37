/*
 * Contract for the master link (TCP listener or serial port): master frames come in through
 * DataReceived and answers go out through SendData, behind the licence check.
 */
using Fenrilio.Virtual.TORMENEX.enums;
using System;

namespace Fenrilio.Virtual.TORMENEX.interfaces
{
    public interface IMaster
    {
        event Action<byte[], string, int> DataReceived;
        event Action Initialized;
        event Action MasterConnected;
        event Action InactiveTimeOut;

        bool Activated { get; }
        Guid MasterId { get; }
        string MasterSerialCom { get; }
        int MasterTcpPort { get; }
        MasterConnection ConnectionType { get; }
        MasterStates Activity { get; set; }
        DateTime LastConnection { get; }
        string ActivationCode { get; }
        string ProductKey { get; }

        void SendData(byte[] data);
        void GenerateProductKey(string code);
    }
}
