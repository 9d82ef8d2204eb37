/*
 * Records a person id, a registration date and a temperature condition. Each member is marked for
 * data-contract serialization.
 */
using fenrilio.mtc.core.enums;
using System;
using System.Runtime.Serialization;

namespace fenrilio.mtc.core.controllers.data.model
{
    [DataContract]
    public class ConditionInfo
    {
        [DataMember]
        public long          PersonId   { get; set; }
        [DataMember]
        public DateTime      RegDate    { get; set; }
        [DataMember]
        public TempCondition Condition  { get; set; }
    }
}
