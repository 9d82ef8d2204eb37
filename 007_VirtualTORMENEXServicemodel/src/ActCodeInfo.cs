/*
 * Carries an activation code and whether the service is activated, as JSON.
 */
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class ActCodeInfo
  {
    [DataMember]
    public string ActCode { get; set; }

    [DataMember]
    public bool Activated { get; set; }
  }
}
