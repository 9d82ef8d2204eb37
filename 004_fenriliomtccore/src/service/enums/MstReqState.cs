 /*
  * Master request states, waiting, idle or offline, declared as MstReqState.
  */
 namespace fenrilio.mtc.core.service.enums
{
    public enum MstReqState
    {
        Waiting,

        Idle,

        Offline
    }
}
