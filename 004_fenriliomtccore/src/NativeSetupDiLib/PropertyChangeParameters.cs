 /*
  * Sequential-layout struct for a SetupDi property change: a size and function code, then the
  * state change action, scope and hardware profile.
  */
 using System.Runtime.InteropServices;

namespace NativeSetupDiLib
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyChangeParameters
    {
        public int Size;
        public DiFunction DiFunction;
        public StateChangeAction StateChange;
        public Scopes Scope;
        public int HwProfile;
    }
}
