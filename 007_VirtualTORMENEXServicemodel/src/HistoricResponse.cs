/*
 * Response of the connection history: counts of active and transmitting slave connections, plus
 * one entry per stored slave connection with its id, description, IP address, dates and comment as
 * text.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class HistoricResponse
  {
    [DataMember]
    public int ActiveConnections { get; set; }

    [DataMember]
    public int TransmitConnections { get; set; }

    [DataMember]
    public List<HistoricConnection> HistoricList { get; set; }

    /// <summary>
    /// Starts with zero counts and an empty list rather than null, so an unfilled response
    /// serializes with an empty array.
    /// </summary>
    public HistoricResponse()
    {
      ActiveConnections = 0;
      TransmitConnections = 0;
      HistoricList = new List<HistoricConnection>();
    }
  }

  [DataContract]
  public class HistoricConnection
  {
    [DataMember]
    public int SlaveId { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public string IpAddress { get; set; }

    [DataMember]
    public string ConnectionDate { get; set; }

    [DataMember]
    public string LastConnectionDate { get; set; }

    [DataMember]
    public string Comment { get; set; }
  }
}
