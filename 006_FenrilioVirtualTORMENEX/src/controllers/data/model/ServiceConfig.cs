/*
 * Bundles master and slave settings with a Configured flag. The constructor creates both parts and
 * sets Configured false, so GetServiceConfig can fill fields directly and report whether a stored
 * row existed.
 */
namespace Fenrilio.Virtual.TORMENEX.controllers.data.model
{
    public class ServiceConfig
    {
        private MasterConfig _MasterConfig;
        public MasterConfig MasterConfig
        {
            get { return _MasterConfig; }
            set { _MasterConfig = value; }
        }

        private SlaveConfig _SlaveConfig;
        public SlaveConfig SlaveConfig
        {
            get { return _SlaveConfig; }
            set { _SlaveConfig = value; }
        }

        private bool _Configured;
        public bool Configured
        {
            get { return _Configured; }
            set { _Configured = value; }
        }


        public ServiceConfig()
        {
            MasterConfig = new MasterConfig();
            SlaveConfig = new model.SlaveConfig();
            Configured = false;
        }
    }
}
