 /*
  * Flags, combinable with bitwise OR, that filter which devices a SetupDi class device query
  * returns, for example only present ones.
  */
 using System;

namespace NativeSetupDiLib
{
    [Flags]
    internal enum SetupDiGetClassDevsFlags
    {
        Default          = 0x00000001,
        Present          = 0x00000002,
        AllClasses       = 0x00000004,
        Profile          = 0x00000008,
        DeviceInterface  = 0x00000010
    }
}
