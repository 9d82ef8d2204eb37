/*
 * One slave's number, description and active flag, as added, updated and listed through the
 * service.
 */
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class SlaveInfo
  {
    [DataMember]
    public int Number { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public bool Active { get; set; }
  }
}
