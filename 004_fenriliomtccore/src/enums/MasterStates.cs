/*
 * Three master states, waiting, idle and offline, the same set MstReqState has.
 */
namespace fenrilio.mtc.core.enums
{
    /**
     * Estados del Maestro.
     */

    public enum MasterStates
    {
        Waiting,

        Iddle,

        Offline
    }
}
