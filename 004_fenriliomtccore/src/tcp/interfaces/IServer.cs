 /*
  * Contract for the TCP server: Start listens on a port with request and inactivity timeouts, and
  * AsyncAcceptConnection is the accept callback taking an IAsyncResult. Events report state
  * changes, errors, client connects and disconnects, timeouts and data sent or received.
  */
 using fenrilio.mtc.core.enums;
using System;

namespace fenrilio.mtc.core.tcp.interfaces
{
    public interface IServer
    {
        event Action<ServiceState> StateChanged;
        event Action<String> ServerError;
        event Action<Client> ClientConnected;
        event Action<Client> ClientDisconnected;
        event Action<Client> ClientRequestTimeOut;
        event Action<Client> ClientInactive;
        event Action<Client, byte[]> ClientDataReceived;
        event Action<Client, byte[]> ClientDataSent;

        ServiceState State { get; }

        void Start(int port, int connectionRequestTimeOut, int connectionInactiveTimeOut);
        void Stop();
        void AsyncAcceptConnection(IAsyncResult asyncResult);
    }
}
