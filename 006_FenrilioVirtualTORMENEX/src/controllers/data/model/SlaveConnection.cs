/*
 * One row of the history of slave connections, joined with the slave's description.
 */
namespace Fenrilio.Virtual.TORMENEX.controllers.data.model
{
    public class SlaveConnection
    {
        public int SlaveId { get; set; }
        public string Description { get; set; }
        public string IpAddress { get; set; }
        public string ConnectionDate { get; set; }
        public string LastConnectionDate { get; set; }
        public string Comment { get; set; }
    }
}
