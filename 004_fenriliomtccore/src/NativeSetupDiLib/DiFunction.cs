/*
 * SetupAPI device installation function codes (DIF_*) used in a class install header.
 */
namespace NativeSetupDiLib
{
    internal enum DiFunction
    {
        PropertyChange = 0x00000012
    }
}
