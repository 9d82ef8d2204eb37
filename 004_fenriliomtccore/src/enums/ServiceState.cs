 /*
  * Run state shared by the hub, client and server contracts: stopped or started.
  */
 namespace fenrilio.mtc.core.enums
{
    public enum ServiceState
    {
        Stopped,
        Started
    }
}
