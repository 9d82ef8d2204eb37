 /*
  * Contract for a serial device command. Write sends it to a port and address with optional
  * arguments, and events report the parsed response and completion.
  */
 using fenrilio.mtc.core.command.model;
using System;
using System.IO.Ports;

namespace fenrilio.mtc.core.interfaces
{
    public interface ICommand
    {
        event Action<Response> ResponseReceived;
        event Action Executed;

        string Name { get; }

        string CRLF { get; }

        void initialize();

        bool Write(SerialPort comPort, int address, params object[] args);
    }
}
