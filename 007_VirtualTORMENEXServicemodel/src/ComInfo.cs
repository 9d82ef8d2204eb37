/*
 * One serial port name, flagged when it is the port the master uses.
 */
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class ComInfo
  {
    [DataMember]
    public string PortName { get; set; }

    [DataMember]
    public bool Master { get; set; }
  }
}
