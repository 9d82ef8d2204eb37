 /*
  * Hub message that also carries a result object for the request it answers.
  */
 namespace fenrilio.mtc.core.controllers.tcp.interfaces
{
    public interface IHubResponse : IHubSerialized
    {
        object Result { get; set; }
    }
}
