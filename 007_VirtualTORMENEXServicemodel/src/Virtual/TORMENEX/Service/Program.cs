/*
 * The Windows service "FENRILIO Virtual TORMENEX" (Fenrilio.Virtual.TORMENEX.Service.exe, which 008 installs): on start
 * it sets the relay going (TORMENEXService.Instance) and serves ServiceTORMENEX's JSON web API on port 8000; on stop it
 * closes both. The API answers on this machine only (127.0.0.1). Under Mono, mono-service runs it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;

using Fenrilio.Virtual.TORMENEX;

namespace Virtual.TORMENEX.Service
{
  public class Program : ServiceBase
  {
    public const string SERVICE_NAME = "FENRILIO Virtual TORMENEX";
    public const string WCF_ADDRESS = "http://127.0.0.1:8000/";

    private WebServiceHost host;

    public Program()
    {
      ServiceName = SERVICE_NAME;
    }

    static void Main()
    {
      Run(new Program());
    }

    protected override void OnStart(string[] args)
    {
      TORMENEXService.Instance.Start();
      host = new WebServiceHost(typeof(ServiceTORMENEX), new Uri(WCF_ADDRESS));
      host.AddServiceEndpoint(typeof(IServiceTORMENEX), new WebHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, "");
      host.Open();
    }

    protected override void OnStop()
    {
      host?.Close();
      TORMENEXService.Instance.Stop();
    }
  }
}
