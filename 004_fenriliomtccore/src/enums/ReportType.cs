 /*
  * Report filter choosing entries made with a card or entries made without one.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.enums
{
    public enum ReportType
    {
        [Description("Ingresos con tarjeta")]
        WithCard,

        [Description("Ingresos sin tarjeta")]
        WithoutCard
    }
}
