 /*
  * Hub message that also carries an argument array for the requested action.
  */
 namespace fenrilio.mtc.core.controllers.tcp.interfaces
{
    public interface IHubRequest : IHubSerialized
    {
        object[] Arguments { get; set; }
    }
}
