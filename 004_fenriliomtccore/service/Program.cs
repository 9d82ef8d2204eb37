/*
 * The "Fenrilio Mtc Service" process (fenrilio.mtc.service.exe): it creates the MTC core's service
 * and sets it going. Under Mono it runs with mono-service, which calls OnStart and, on SIGTERM,
 * OnStop.
 */
using System.ServiceProcess;
using fenrilio.mtc.core.service;

namespace fenrilio.mtc.service
{
    public class Program : ServiceBase
    {
        public Program()
        {
            ServiceName = "Fenrilio Mtc Service";
        }

        protected override void OnStart(string[] args)
        {
            MtcService.Instance.Initialize();
            MtcService.Instance.Start();
        }

        protected override void OnStop()
        {
            MtcService.Instance.Stop();
        }

        public static void Main()
        {
            Run(new Program());
        }
    }
}
