/*
 * Contract for the TCP server: Start listens on a port with request and inactivity timeouts, and
 * AsyncAcceptConnection is the accept callback taking an IAsyncResult. Events report state
 * changes, errors, client connects and disconnects, timeouts and data sent or received.
 * GetMasterClient gives the first connected client.
 */
using Fenrilio.Virtual.TORMENEX.tcp.enums;
using System;

namespace Fenrilio.Virtual.TORMENEX.tcp.interfaces
{
    public interface IServer
    {
        event Action<ServerState> StateChanged;
        event Action<String> ServerError;
        event Action<Client> ClientConnected;
        event Action<Client> ClientDisconnected;
        event Action<Client> ClientRequestTimeOut;
        event Action<Client> ClientInactive;
        event Action<Client, byte[]> ClientDataReceived;
        event Action<Client, byte[]> ClientDataSent;

        ServerState State { get; }

        void Start(int port, int clientRequestTimeOut, int clientInactiveTimeOut);
        void Stop();
        void AsyncAcceptConnection(IAsyncResult asyncResult);
        Client GetMasterClient();
    }
}
