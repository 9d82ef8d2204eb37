/*
 * Carries one person registration: ids, name, document, visit reason, date, register, both
 * temperatures, condition and type codes, and a date string. Every property is marked DataMember,
 * so all of them are written and read by a data-contract serializer. Date and StrDate are separate
 * members, so setting one does not update the other.
 */
using fenrilio.mtc.core.enums;
using System;
using System.Runtime.Serialization;

namespace fenrilio.mtc.core.controllers.data.model
{
    [DataContract]
    public class Person
    {
        [DataMember]
        public Int32             RegId           { get; set; }
        [DataMember]
        public String            Id              { get; set; }
        [DataMember]
        public Int64             TagId           { get; set; }
        [DataMember]
        public String            Name            { get; set; }
        [DataMember]
        public String            Document        { get; set; }
        [DataMember]
        public String            VisitReason     { get; set; }
        [DataMember]
        public DateTime          Date            { get; set; }
        [DataMember]
        public String            Register        { get; set; }
        [DataMember]
        public String            Temperature     { get; set; }
        [DataMember]
        public String            EnvTemperature  { get; set; }
        [DataMember]
        public String            Condition       { get; set; }
        [DataMember]
        public Int32             CondType        { get; set; }
        [DataMember]
        public Int32             RegType         { get; set; }
        [DataMember]
        public String            StrDate         { get; set; }   
    }
}
