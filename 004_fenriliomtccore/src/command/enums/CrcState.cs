 /*
  * Result of checking a frame's checksum; the descriptions appear in Response log lines.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.command.enums
{
    public enum CrcState
    {
        [Description("OK")]
        Ok,

        [Description("Fail")]
        Fail
    }
}
