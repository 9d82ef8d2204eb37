 /*
  * Lists the device commands. Each Description holds the exact text a command writes to the serial
  * port, read through GetEnumDescription. Changing a description therefore changes the frame the
  * device receives.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.command.enums
{
    public enum CommandName
    {
        [Description("ENTRYGET")]
        EntryGet = 1,

        [Description("GETINC")]
        GetInc = 2,

        [Description("RTCRD")]
        RtcRd = 3,

        [Description("RTCWR")]
        RtcWr = 4,

        [Description("STAFFADD")]
        StaffAdd = 5,

        [Description("STAFFCLR")]
        StaffClr = 6,

        [Description("FREEPASS")]
        FreePass = 7,

        [Description("TEMPLIMITS1WR")]
        TempLimS1Wr = 8,

        [Description("TEMPLIMITS1RD")]
        TempLimS1Rd = 9,

        [Description("PRODRST")]
        ProdRst = 10,

        [Description("FREEENTRY")]
        FreeEntry = 11,

        /// <summary>
        /// Unknown has no Description attribute and stands apart at 99.
        /// </summary>
        Unknown = 99
    }
}
