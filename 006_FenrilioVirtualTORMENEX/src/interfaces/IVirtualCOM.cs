/*
 * Contract for the virtual serial port pair (installed, updated and removed by the driver setup).
 */
namespace Fenrilio.Virtual.TORMENEX.interfaces
{
    public interface IVirtualCOM
    {
        void Uninstall();
        void PreInstall();
        void Update();
        void CleanPreviousInf();
        bool Install(string portNameA, string portNameB);
    }
}
