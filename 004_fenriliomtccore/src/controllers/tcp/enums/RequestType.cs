 /*
  * Kinds of message exchanged between hub and terminals, carried in RequestType on every request
  * and response. Command wraps a device command; the other values ask for register and device
  * lists, day to year statistics, staff, clock, device and temperature threshold syncs, quick
  * pass, or today's registers.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.controllers.tcp.enums
{
    public enum RequestType
    {
        [Description("Command")]
        Command = 0,

        [Description("Register List")]
        RegisterList = 1,

        [Description("Report Register List")]
        ReportRegisterList = 2,

        [Description("Last Register")]
        LastRegister = 3,

        [Description("Device List")]
        DeviceList = 4,

        [Description("Day Statistic")]
        AnyDayStat = 5,

        [Description("Week Statistic")]
        AnyWeekStat = 6,

        /// <summary>
        /// Values 7 and 8 carry month and year statistics despite the week prefix in their names.
        /// </summary>
        [Description("Month Statistic")]
        AnyWeekStatMonth = 7,

        [Description("Year Statistic")]
        AnyWeekStatYear = 8,

        [Description("Device Staff Sync")]
        StaffSync = 9,

        [Description("Device Rtc Sync")]
        RtcSync = 10,

        [Description("Device List Sync")]
        DeviceSync = 11,

        [Description("Temperature Threshold Sync")]
        TempThresHoldSync = 12,

        [Description("Device Quick Pass")]
        QuickPass = 13,

        [Description("Today Registers List")]
        RegisterTodayList = 14
    }
}
