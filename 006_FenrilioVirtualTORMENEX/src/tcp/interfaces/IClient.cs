/*
 * Contract for one connected TCP peer. It exposes an ID, the socket, the IP, port and connection
 * date, sends bytes and disconnects. Events report received data, sent data, disconnects, and
 * request and inactivity timeouts.
 */
using System;
using System.Net.Sockets;

namespace Fenrilio.Virtual.TORMENEX.tcp.interfaces
{
    public interface IClient
    {
        event Action<Client> Disconnected;
        event Action<Client> RequestTimeOut;
        event Action<Client> InactiveTimeOut;
        event Action<Client, byte[]> DataReceived;
        event Action<Client, byte[]> DataSent;

        Guid ID { get; }
        Socket RemoteClient { get; }
        string IP { get; }
        int Port { get; }
        string ConnectionDate { get; }

        void Initialize();
        void Disconnect();
        void SendData(byte[] data);
    }
}
