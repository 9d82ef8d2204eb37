/*
 * One traffic entry as text: each side's connection info, frame and date, plus the request and
 * response states. For the master, the connection info is an IP address or a serial port name,
 * depending on the connection type.
 */
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class TrafficResponse
  {
    [DataMember]
    public string MasterCommInfo { get; set; }

    [DataMember]
    public string MasterFrame { get; set; }

    [DataMember]
    public string MasterDate { get; set; }

    [DataMember]
    public string SlaveCommInfo { get; set; }

    [DataMember]
    public string SlaveFrame { get; set; }

    [DataMember]
    public string SlaveDate { get; set; }

    [DataMember]
    public string RequestState { get; set; }

    [DataMember]
    public string ResponseState { get; set; }
  }
}
