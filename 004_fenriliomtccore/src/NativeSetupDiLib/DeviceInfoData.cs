 /*
  * Device information record for SetupDi calls: size, class GUID, device instance and a reserved
  * pointer.
  */
 using System;

namespace NativeSetupDiLib
{
    public struct DeviceInfoData
    {
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }
}
