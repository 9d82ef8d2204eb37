/*
 * Snapshot of the master link: its serial port, TCP port, whether it is active, and the last
 * connection time as text.
 */
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class MasterStateInfo
  {
    [DataMember]
    public string SerialCom { get; set; }

    [DataMember]
    public int TcpPort { get; set; }

    [DataMember]
    public bool Active { get; set; }

    [DataMember]
    public string LastConnection { get; set; }
  }
}
