/*
 * Plain holder pairing a connection's Guid and IP address with a block of bytes. The array is
 * stored by reference, so later changes made by the caller show through.
 */
using System;

namespace Fenrilio.Virtual.TORMENEX.controllers.data.model
{
    public class StoreInfo
    {
        private Guid connectionId;
        private String ipAddress;
        private byte[] data;

        public Guid ConnectionId
        {
            get { return connectionId; }
            set { connectionId = value; }
        }

        public String IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }
    }
}
