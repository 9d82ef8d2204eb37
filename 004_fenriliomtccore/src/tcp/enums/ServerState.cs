 /*
  * TCP server run state; Stopped is zero, the default value.
  */
 namespace fenrilio.mtc.core.tcp.enums
{
    public enum ServerState
    {
        Stopped = 0,
        Started,
    }
}
