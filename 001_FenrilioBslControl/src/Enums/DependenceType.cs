/*
 * Marks each embedded tool file as the executable to run or a supporting library.
 */
namespace Fenrilio.Bsl.Control.Enums
{
    public enum DependenceType
    {
        Executable,
        Library
    }
}
