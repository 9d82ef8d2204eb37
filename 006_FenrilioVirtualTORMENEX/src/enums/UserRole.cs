/*
 * User roles with explicit values; None is -1, apart from both real roles.
 */
namespace Fenrilio.Virtual.TORMENEX.enums
{
    public enum UserRole
    {
        Administrator = 1,
        Operator = 2,
        None = -1
    }
}
