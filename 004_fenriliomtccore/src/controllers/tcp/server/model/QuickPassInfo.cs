/*
 * Data contract for one quick-pass event exchanged with terminals. The person and visit details,
 * the date and both temperature readings are kept as plain strings, alongside the Device, a
 * RegisterType and a TimeOut flag.
 */
#region

using System.Runtime.Serialization;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.enums;

#endregion

namespace fenrilio.mtc.core.controllers.tcp.server.model
{
    [DataContract]
    public class QuickPassInfo
    {
        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public Device Device { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Document { get; set; }

        [DataMember]
        public string Date { get; set; }

        [DataMember]
        public string Temperature { get; set; }

        [DataMember]
        public string EnvTemperature { get; set; }

        [DataMember]
        public string VisitReason { get; set; }

        [DataMember]
        public RegisterType RegType { get; set; }

        [DataMember]
        public bool TimeOut { get; set; }

        /// <summary>
        /// These defaults apply only to objects built in code, because DataContractSerializer does
        /// not run constructors when deserializing. Members missing from an incoming message stay
        /// null, Incoming is not assumed, and TimeOut stays false.
        /// </summary>
        public QuickPassInfo()
        {
            ClientId = "";
            Device = null;
            Name = "";
            Document = "";
            Date = "";
            Temperature = "";
            EnvTemperature = "";
            VisitReason = "";
            RegType = RegisterType.Incoming;
            TimeOut = false;
        }
    }
}
