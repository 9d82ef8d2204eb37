 /*
  * Whether a device answered a command OK or NOK; a new Response defaults to NOK.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.command.enums
{
    public enum RespState
    {
        [Description("OK")]
        OK,

        [Description("NOK")]
        NOK
    }
}
