 /*
  * Contract for the TCP client side: it connects to a given host and port or a default target,
  * sends bytes, and raises events for received data, sent data and disconnects.
  */
 using fenrilio.mtc.core.tcp;
using System;

namespace fenrilio.mtc.core.controllers.interfaces
{
    public interface IClientController
    {
        event Action<Client> Disconnected;
        event Action<Client, byte[]> DataReceived;
        event Action<Client, byte[]> DataSent;

        void Initialize();
        Client Connect();
        Client Connect(string host, int port);
        void Disconnect();
        bool SendData(byte[] data);
    }
}
