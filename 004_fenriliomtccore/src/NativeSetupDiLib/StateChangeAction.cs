 /*
  * Actions a device property change can request: enable, disable, property change, start or stop.
  */
 namespace NativeSetupDiLib
{
    internal enum StateChangeAction
    {
        Enable      = 0x00000001,
        Disable     = 0x00000002,
        PropChange  = 0x00000003,
        Start       = 0x00000004,
        Stop        = 0x00000005
    }
}
