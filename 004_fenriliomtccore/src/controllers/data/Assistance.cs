/*
 * One attendance row as read by DataBase.GetAssistance or passed to AddAssistance, with hours kept
 * as text and the date as a dd/MM/yyyy string; ToString prints every field.
 */
using fenrilio.mtc.core.enums;

namespace fenrilio.mtc.core.controllers.data
{
    public class Assistance
    {
        public int Id { get; set; }
        /// <summary>
        /// DataBase.GetAssistance never sets this, so it stays 0 on rows read there.
        /// </summary>
        public int BaseId { get; set; }
        public int EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public string AssistanceDate { get; set; }
        public int StateId { get; set; }
        public string EntryHour { get; set; }
        public string ExitHour { get; set; }
        public string Observation { get; set; }
        public RegisterMode EntryMode { get; set; }
        public RegisterMode ExitMode { get; set; }

        /// <summary>
        /// Both modes start as RegisterMode.Unknown, so an Assistance built in code reports Unknown
        /// until a mode is assigned.
        /// </summary>
        public Assistance()
        {
            EntryMode = RegisterMode.Unknown;
            ExitMode = RegisterMode.Unknown;
        }

        public override string ToString()
        {
            return $"Id: {Id}, BaseId: {BaseId}, EmployeeId: {EmployeeId}, EmployeeName: {EmployeeName}, AssistanceDate: {AssistanceDate}, StateId: {StateId}, EntryHour: {EntryHour}, ExitHour: {ExitHour}, " +
                $"Observation: {Observation}, EntryMode: {fenrilio.mtc.core.Utils.GetEnumDescription(EntryMode)}, EntryMode: {fenrilio.mtc.core.Utils.GetEnumDescription(ExitMode)} ";
        }
    }
}
