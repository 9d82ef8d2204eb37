/*
 * Activation code and product key parsed from the JSON that Activate receives.
 */
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class ActivationInfo
  {
    [DataMember]
    public string ActCode { get; set; }

    [DataMember]
    public string ProdKey { get; set; }
  }
}
