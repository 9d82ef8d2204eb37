 /*
  * Attendance states for a person, with Spanish display labels: present, absent, on leave, several
  * kinds of absence, and holidays.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.controllers.data
{
    public enum AssistanceState
    {
        [Description("Ausente")]
        Absent,

        [Description("Presente")]
        Presented,

        [Description("Licencia")]
        License,

        [Description("Ausente ART")]
        AbsentArt,

        [Description("Ausente PMC")]
        AbsentPmc,

        [Description("Ausente FALL")]
        AbsentFall,

        [Description("Feriado")]
        AbsentHoliday,

        [Description("Feriado Obras")]
        WorkPersonalDayOff
    }
}
