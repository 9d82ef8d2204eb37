 /*
  * How an instance runs: as server hub, as client, or standalone; the values start at 1, so 0
  * names no mode.
  */
 namespace fenrilio.mtc.core.service.enums
{
    public enum ConnectionMode
    {
        ServerHub = 1,
        Client = 2,
        Standalone = 3
    }
}
