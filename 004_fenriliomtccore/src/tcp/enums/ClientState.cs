 /*
  * TCP client connection state; Disconnected is zero, the default value.
  */
 namespace fenrilio.mtc.core.tcp.enums
{
    public enum ClientState
    {
        Disconnected = 0,
        Connected,
    }
}
