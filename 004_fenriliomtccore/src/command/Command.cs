/*
 * Base of the serial device commands. Write sends the frame that PerformWrite builds
 * (NAME,address[,args]*CHECKSUM\r\n) and waits for the reply line on the same thread, so a caller
 * can read the command's results as soon as Write returns. A reply is parsed into a Response
 * (body before '*', checksum after it, checked against AsciiChecksum of the body), then
 * PerformResponse, PerformResponseReceived and CommandExecuted run in that order. When no line
 * arrives within the read timeout, PerformNotResponse runs instead.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.interfaces;
using fenrilio.mtc.core.log;
using System;
using System.IO.Ports;

namespace fenrilio.mtc.core.command
{
    public abstract class Command : ICommand
    {
        public event Action<Response> ResponseReceived;
        public event Action Executed;
        /// <summary>
        /// Raised by Write when it is given no port or a closed one.
        /// </summary>
        public event Action SerialPortClosed;

        public string Name { get; protected set; }

        public string CRLF { get { return "\r\n"; } }

        protected SerialPort ComPort;
        protected int address;
        protected object[] arguments;

        /// <summary>
        /// Write timeout of the port, in milliseconds.
        /// </summary>
        protected int PortTimeOut = 1000;

        /// <summary>
        /// Time the reply line may take, in milliseconds.
        /// </summary>
        protected int PortReadTimeOut = 500;

        protected Command()
        {
            initialize();
        }

        public virtual void initialize()
        {
        }

        /// <summary>
        /// False when the port is missing or closed, or when the frame cannot be written; true once
        /// the frame went out, whether or not a reply came.
        /// </summary>
        public bool Write(SerialPort comPort, int address, params object[] args)
        {
            ComPort = comPort;
            if (comPort == null || !comPort.IsOpen)
            {
                SerialPortClosed?.Invoke();
                return false;
            }

            string line;
            try
            {
                BeginExecute();
                comPort.DiscardInBuffer();
                comPort.WriteTimeout = PortTimeOut;
                comPort.ReadTimeout = PortReadTimeOut;
                if (!PerformWrite(address, args))
                    return false;
                line = comPort.ReadTo(CRLF);
            }
            catch (TimeoutException)
            {
                PerformNotResponse();
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: Command. Write ( " + Name + " )", ex);
                return false;
            }

            PerformReply(line, address);
            return true;
        }

        /// <summary>
        /// Parses the reply line read for the command written to the given address and hands the
        /// Response on.
        /// </summary>
        private void PerformReply(string line, int address)
        {
            int star = line.LastIndexOf('*');
            string body = star < 0 ? line : line.Substring(0, star);
            Response response = new Response
            {
                Name = Name,
                Address = address,
                Body = body,
                CRC = star < 0 ? "" : line.Substring(star + 1),
                StateCrc = star >= 0 && body.AsciiChecksum().Equals(line.Substring(star + 1)) ? CrcState.Ok : CrcState.Fail,
                State = PerformResponseState(line),
                Frame = line
            };
            PerformResponse(response);
            PerformResponseReceived(response);
            CommandExecuted();
        }

        protected void WritePort(string frame)
        {
            ComPort.Write(frame);
        }

        protected void ConsoleWrite(string message, ConsoleColor color = ConsoleColor.Yellow)
        {
            var old = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine($" Mtc Client Service (COMMAND {Name}) {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} -> " + message);
            Console.ForegroundColor = old;
        }

        protected abstract bool PerformWrite(int address, params object[] args);

        /// <summary>
        /// NOK when the text before the checksum holds "NOK", else OK.
        /// </summary>
        protected virtual RespState PerformResponseState(string data)
        {
            return data.Split('*')[0].Contains("NOK") ? RespState.NOK : RespState.OK;
        }

        protected abstract void PerformResponse(Response response);

        protected virtual void PerformNotResponse()
        {
        }

        public virtual void PerformResponseReceived(Response response)
        {
            ResponseReceived?.Invoke(response);
        }

        protected virtual void BeginExecute()
        {
        }

        protected virtual void CommandExecuted()
        {
            Executed?.Invoke();
        }
    }
}
