 /*
  * Classifies a temperature reading as normal, elevated or critical, with Spanish labels for
  * display.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.enums
{
    public enum TempCondition
    {
        [Description("Temperatura Normal")]
        normal,

        [Description("Temperatura Elevada")]
        elevated,

        [Description("Temperatura Crítica")]
        critical
    }
}
