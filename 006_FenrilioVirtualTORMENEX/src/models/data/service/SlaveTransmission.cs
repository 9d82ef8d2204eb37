/*
 * One slave TCP connection that has sent data since it connected: the connection, the slave
 * number read from its frames, its end point and the first and last dates it sent.
 */
using System;

namespace Fenrilio.Virtual.TORMENEX.models.data.service
{
    public class SlaveTransmission
    {
        public Guid ConnectionId { get; set; }
        public int SlaveAddress { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public string FirstDate { get; set; }
        public string LastDate { get; set; }
    }
}
