/*
 * Holds one device response as a record, with the response fields plus a BufferId.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.controllers.tcp.enums;

namespace fenrilio.mtc.core.controllers.data.model
{
    public class BufferItem
    {
        public int         BufferId    { get; set; }
        public RequestType RequestType { get; set; }
        public string      Name        { get; set; }
        public int         Address     { get; set; }
        public RespState   State       { get; set; }
        public string      Body        { get; set; }
        public string      CRC         { get; set; }
        public CrcState    StateCrc    { get; set; }
        public string      Frame       { get; set; }
        /// <summary>
        /// Starts as NOK with CRC Fail, so an unfilled item never reads as a good reply.
        /// </summary>
        public BufferItem()
        {
            BufferId    = 0;
            RequestType = RequestType.Command;
            Name        = "";
            Address     = 0;
            Body        = "";
            CRC         = "";
            State       = RespState.NOK;
            StateCrc    = CrcState.Fail;
            Frame       = "";
        }
        /// <summary>
        /// Copies every response field except BufferId, which stays 0 until set.
        /// </summary>
        public BufferItem(Response response)
        {
            RequestType = response.RequestType;
            Name        = response.Name;
            Address     = response.Address;
            Body        = response.Body;
            CRC         = response.CRC;
            State       = response.State;
            StateCrc    = response.StateCrc;
            Frame       = response.Frame;
        }
    }
}
