/*
 * Pairs a numeric id with a name and an EmpId string.
 */
using System;

namespace fenrilio.mtc.core.controllers.data.model
{
    public class PersonInfo
    {
        public Int64 Id { get; set; }
        public String Name { get; set; }
        public String EmpId { get; set; }
    }
}
