 /*
  * Bit flags selecting whether a device state change applies globally, to a specific
  * configuration, or in general.
  */
 using System;

namespace NativeSetupDiLib
{
    /// <summary>
    /// Device scope
    /// </summary>
    [Flags]
    internal enum Scopes
    {
        Global                 = 0x00000001,
        ConfigSpecific         = 0x00000002,
        ConfigGeneral          = 0x00000004,
    };
}
