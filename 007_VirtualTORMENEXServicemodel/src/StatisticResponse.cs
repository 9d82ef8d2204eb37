/*
 * Counters of the running service: master frames sent and received, master request timeouts, and
 * counts of absent and duplicated slaves.
 */
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class StatisticResponse
  {
    [DataMember]
    public int MasterFrameSended { get; set; }

    [DataMember]
    public int MasterFrameReceived { get; set; }

    [DataMember]
    public int MasterReqTimeOut { get; set; }

    [DataMember]
    public int AbsentSlave { get; set; }

    [DataMember]
    public int DuplicatedSlave { get; set; }
  }
}
