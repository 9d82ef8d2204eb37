using Fenrilio.Virtual.TORMENEX.controllers.data;
using Fenrilio.Virtual.TORMENEX.controllers.data.model;
using Fenrilio.Virtual.TORMENEX.util;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Fenrilio.Tests.TestHelpers;

namespace Fenrilio.Tests
{
    /// <summary>
    /// The service program (Fenrilio.Virtual.TORMENEX.Service.exe) started as the service manager starts it, on a fresh
    /// database whose slave and master ports are free; its web API answers on 127.0.0.1:8000.
    /// </summary>
    public class TormenexServiceHost : IDisposable
    {
        private class HostedProgram : global::Virtual.TORMENEX.Service.Program
        {
            // Opened off xunit's synchronization context, which WCF would otherwise dispatch the calls to.
            public void Begin() { Task.Run(() => OnStart(new string[0])).Wait(); }
            public void End() { OnStop(); }
        }

        private static readonly string DbFile = Path.Combine(Util.ConfigurationPath, @"Data\virtualrgi.db").Replace('\\', Path.DirectorySeparatorChar);
        private readonly HostedProgram program = new HostedProgram();
        public readonly int SlavePort = FreePort(), MasterPort = FreePort();

        public TormenexServiceHost()
        {
            if (File.Exists(DbFile))
                File.Delete(DbFile);
            Assert.True(new DataController().AddServiceConfig(new ServiceConfig
            {
                MasterConfig = new MasterConfig { TcpPort = MasterPort, ComPortName = "COMM", MasterConnection = "Tcp", InactiveTimeOut = 5 },
                SlaveConfig = new SlaveConfig { TcpPort = SlavePort, ResponseTimeOut = 500, InactiveTimeOut = 5, MaxConn = 10 }
            }));
            program.Begin();
        }

        /// <summary>Stops the program and removes the database, so later runs start from the shipped schema.</summary>
        public void Dispose()
        {
            program.End();
            File.Delete(DbFile);
        }

    }

    public class TormenexServiceTests : IClassFixture<TormenexServiceHost>
    {
        private const string Url = "http://127.0.0.1:8000/";
        private readonly TormenexServiceHost host;

        public TormenexServiceTests(TormenexServiceHost host)
        {
            this.host = host;
        }

        private static string Get(string operation)
        {
            using (var web = new WebClient())
                return web.DownloadString(Url + operation);
        }

        /// <summary>POSTs json (written with ' for ") as the operation's JSON string; without json, an empty form (as curl -d '' sends).</summary>
        private static string Post(string operation, string json = null)
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = json == null ? "application/x-www-form-urlencoded" : "application/json";
                return web.UploadString(Url + operation, json == null ? "" : "\"" + json.Replace("'", "\\\"") + "\"");
            }
        }

        /// <summary>GETs the operation as another client of this machine, from the address 127.0.0.2.</summary>
        private static string GetFromOtherClient(string operation)
        {
            using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                client.Connect(IPAddress.Loopback, 8000);
                byte[] request = Encoding.ASCII.GetBytes("GET /" + operation + " HTTP/1.0\r\nHost: 127.0.0.1:8000\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                string response = new StreamReader(client.GetStream()).ReadToEnd();
                return response.Substring(response.IndexOf("\r\n\r\n") + 4);
            }
        }

        [Fact]
        public void MadeUpKeyIsRefusedAndConfigurationStaysAsItWas()
        {
            string code = Get("GetActivationCode");
            Assert.Matches("^{\"ActCode\":\"\\S{4}(-\\S{4}){5}\",\"Activated\":false}$", code);
            Assert.Equal("false", Post("Activate", "{'ActCode':'ABCD-EFGH-IJKL-MNOP-QRST-UVWX','ProdKey':'" + new string('a', 64) + "'}"));
            Assert.Equal(code, Get("GetActivationCode"));

            string config = "{\"Configured\":true,\"MasterConfig\":{\"ComPortName\":\"COMM\",\"InactiveTimeOut\":5,\"MasterConnection\":\"Tcp\",\"TcpPort\":" + host.MasterPort +
                "},\"SlaveConfig\":{\"InactiveTimeOut\":5,\"MaxConn\":10,\"ResponseTimeOut\":500,\"TcpPort\":" + host.SlavePort + "}}";
            Assert.Equal(config, Get("GetServiceConfiguration"));
            // Without activation the new configuration is handed back unsaved.
            Assert.Contains("\"Configured\":false", Post("SetServiceConfiguration",
                "{'MasterConfig':{'TcpPort':6000,'ComPortName':'COM9','MasterConnection':'Serial','InactiveTimeOut':1},'SlaveConfig':{'TcpPort':6001,'ResponseTimeOut':9,'InactiveTimeOut':1,'MaxConn':1}}"));
            Assert.Equal(config, Get("GetServiceConfiguration"));
            Assert.Equal("{\"Active\":false,\"LastConnection\":\"\",\"SerialCom\":\"COMM\",\"TcpPort\":" + host.MasterPort + "}", Get("GetMasterState"));
        }

        [Fact]
        public void SlavesAreAddedUpdatedListedAndDeleted()
        {
            Assert.Equal("true", Post("AddSlaveInfo", "{'Number':11,'Description':'eleven','Active':true}"));
            Assert.Equal("false", Post("AddSlaveInfo", "{'Number':11,'Description':'again','Active':true}"));
            Assert.Equal("true", Post("UpdateSlaveInfo", "{'Number':11,'Description':'once','Active':false}"));
            Assert.Contains("{\"Active\":false,\"Description\":\"once\",\"Number\":11}", Get("GetSlaveInfoList"));
            Assert.Equal("true", Post("DeleteSlaveInfo/11"));
            Assert.DoesNotContain("\"Number\":11", Get("GetSlaveInfoList"));
            Assert.Equal("false", Post("DeleteSlaveInfo/11"));
        }

        [Fact]
        public void UsersAreAddedUpdatedListedAndDeleted()
        {
            Assert.Equal("true", Post("AddUser", "{'Name':'ana','Password':'pw','Role':2}"));
            Assert.Equal("false", Post("AddUser", "{'Name':'ana','Password':'other','Role':1}"));
            Assert.NotEqual("pw", new DataController().GetUser("ana").Password);
            Assert.Contains("{\"Name\":\"ana\",\"Role\":\"Operator\"}", Get("GetUserList"));
            Assert.Equal("true", Post("UpdateUser", "{'Name':'ana','Role':'Administrator'}"));
            Assert.Contains("{\"Name\":\"ana\",\"Role\":\"Administrator\"}", Get("GetUserList"));

            // The update kept the password.
            Assert.Equal("{\"Authenticated\":true,\"Name\":\"ana\",\"Role\":1}", Post("Login", "{'Name':'ana','Password':'pw'}"));
            Assert.Equal("{\"Authenticated\":true,\"Name\":\"ana\",\"Role\":1}", Get("GetLoginUser"));
            // Another client is not logged in by it.
            Assert.Contains("\"Authenticated\":false", GetFromOtherClient("GetLoginUser"));
            Post("Logout");
            Assert.Contains("\"Authenticated\":false", Get("GetLoginUser"));
            Assert.Contains("\"Authenticated\":false", Post("Login", "{'Name':'ana','Password':'wrong'}"));
            Assert.Equal("{\"Authenticated\":true,\"Name\":\"admin\",\"Role\":1}", Post("Login", "{'Name':'admin','Password':'admin'}"));

            Assert.Equal("true", Post("DeleteUser/ana"));
            Assert.Equal("[{\"Name\":\"admin\",\"Role\":\"Administrator\"}]", Get("GetUserList"));
        }

        [Fact]
        public void ConnectedSlavesShowInTheHistoricList()
        {
            Assert.Equal("true", Post("AddSlaveInfo", "{'Number':7,'Description':'seven','Active':true}"));
            using (var first = new TcpClient("127.0.0.1", host.SlavePort))
            using (var second = new TcpClient("127.0.0.1", host.SlavePort))
            {
                WaitFor(() => Get("GetHistoricConnectionList").StartsWith("{\"ActiveConnections\":2,"));
                // The first byte of a slave's frame is its number.
                first.GetStream().Write(new byte[] { 7, 0x41 }, 0, 2);
                WaitFor(() => Get("GetHistoricConnectionList").EndsWith("\"TransmitConnections\":1}"));
                Assert.Matches("\"Description\":\"seven\",\"IpAddress\":\"127.0.0.1\",.*\"SlaveId\":7}", Get("GetHistoricConnectionList"));
            }
            Post("DeleteSlaveInfo/7");
        }

        [Fact]
        public void TrafficStatisticsAndPortsAnswerWithoutMaster()
        {
            // No master can connect without activation, so nothing has been relayed.
            Assert.Equal("[]", Get("GetLastTrafficList/A"));
            Assert.Equal("[]", Get("GetLastTrafficList/H"));
            Post("ResetStatistics");
            Assert.Equal("{\"AbsentSlave\":0,\"DuplicatedSlave\":0,\"MasterFrameReceived\":0,\"MasterFrameSended\":0,\"MasterReqTimeOut\":0}", Get("GetStatistics"));
            Assert.Equal(SerialPort.GetPortNames().Count(p => p != "COMM"), Get("GetComPorts").Split(new[] { "PortName" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void StopShutsTheSlavePortAndStartOpensItAgain()
        {
            Post("Stop");
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", host.SlavePort).Close());
            Assert.Equal("true", Post("Start"));
            using (new TcpClient("127.0.0.1", host.SlavePort))
            using (new TcpClient("127.0.0.1", host.SlavePort))
                WaitFor(() => Get("GetHistoricConnectionList").StartsWith("{\"ActiveConnections\":2,"));
        }
    }
}
