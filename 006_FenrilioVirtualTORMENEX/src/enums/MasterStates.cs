namespace Fenrilio.Virtual.TORMENEX.enums
{
    /// <summary>
    /// Enum for indicate current coonnection state
    /// </summary>
    public enum MasterStates
    {
        Waiting,
        Idle,
        Offline
    }
}
