using Fenrilio.Virtual.TORMENEX;
using Fenrilio.Virtual.TORMENEX.controllers.data;
using Fenrilio.Virtual.TORMENEX.controllers.data.model;
using Fenrilio.Virtual.TORMENEX.enums;
using Fenrilio.Virtual.TORMENEX.tcp;
using Fenrilio.Virtual.TORMENEX.tcp.enums;
using Fenrilio.Virtual.TORMENEX.util;
using Fenrilio.Virtual.TORMENEX.util.xml;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static Fenrilio.Tests.TestHelpers;

namespace Fenrilio.Tests
{
    public class TormenexTests : IDisposable
    {
        private static readonly string DbFile = Path.Combine(Util.ConfigurationPath, @"Data\virtualrgi.db").Replace('\\', Path.DirectorySeparatorChar);

        /// <summary>The next run of the service starts from the shipped schema and its defaults.</summary>
        public void Dispose()
        {
            File.Delete(DbFile);
        }

        /// <summary>A database fresh from the shipped schema, configured on free local ports.</summary>
        private static (int master, int slave) FreshDataBase()
        {
            if (File.Exists(DbFile))
                File.Delete(DbFile);
            var config = new ServiceConfig();
            config.MasterConfig = new MasterConfig { TcpPort = FreePort(), ComPortName = "COMM", MasterConnection = "Tcp", InactiveTimeOut = 5 };
            config.SlaveConfig = new SlaveConfig { TcpPort = FreePort(), ResponseTimeOut = 500, InactiveTimeOut = 5, MaxConn = 10 };
            Assert.True(new DataController().AddServiceConfig(config));
            return (config.MasterConfig.TcpPort, config.SlaveConfig.TcpPort);
        }


        [Fact]
        public void SlaveListenerCountsSlavesAndKeepsTheirHistory()
        {
            var ports = FreshDataBase();
            var data = new DataController();
            Assert.True(data.AddSlave(7, "Slave seven", true));
            var service = new TORMENEXService();
            service.Start();
            try
            {
                Assert.Equal(ServerState.Started, service.State);
                using (var first = new TcpClient("127.0.0.1", ports.slave))
                using (var second = new TcpClient("127.0.0.1", ports.slave))
                {
                    WaitFor(() => service.SlaveActiveConnections == 2);

                    // The first byte of a slave's frame is its number.
                    first.GetStream().Write(new byte[] { 7, 0x41, 0x42 }, 0, 3);
                    WaitFor(() => data.GetSlaveConnections().Count == 1);
                    SlaveConnection row = data.GetSlaveConnections()[0];
                    Assert.Equal(7, row.SlaveId);
                    Assert.Equal("Slave seven", row.Description);
                    Assert.Equal("127.0.0.1", row.IpAddress);
                    Assert.Equal(1, service.SlaveTransmitConnections);

                    first.Close();
                    WaitFor(() => service.SlaveActiveConnections == 1);
                    WaitFor(() => data.GetSlaveConnections().Count == 0);
                    Assert.Equal(0, service.SlaveTransmitConnections);
                }
            }
            finally
            {
                service.Stop();
            }
            Assert.Equal(ServerState.Stopped, service.State);
        }

        [Fact]
        public void ServerKeepsTakingClientsAfterAResetPeerAndAfterARestart()
        {
            var server = new Server();
            int connected = 0;
            server.ClientConnected += client =>
            {
                // The first client's handler holds the processing thread while the next peer connects and resets.
                if (Interlocked.Increment(ref connected) == 1)
                    Thread.Sleep(500);
            };
            int port = FreePort();
            server.Start(port, 0, 0);
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    var reset = new TcpClient("127.0.0.1", port);
                    reset.LingerState = new LingerOption(true, 0);
                    reset.Close();
                    using (new TcpClient("127.0.0.1", port))
                        WaitFor(() => connected == 2);
                }

                // Started again after a Stop, the same server takes new clients.
                server.Stop();
                port = FreePort();
                server.Start(port, 0, 0);
                using (new TcpClient("127.0.0.1", port))
                using (new TcpClient("127.0.0.1", port))
                    WaitFor(() => connected == 4);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SerializerOverwritesALongerFile()
        {
            string file = Path.GetTempFileName();
            var serializer = new Serializer();
            Assert.True(serializer.Serialize(new List<string> { new string('x', 200) }, file));
            Assert.True(serializer.Serialize(new List<string> { "short" }, file));
            Assert.Equal(new[] { "short" }, serializer.Deserialize<List<string>>(file));
            File.Delete(file);
        }

        [Fact]
        public void MadeUpKeyIsRefusedAndNotStored()
        {
            FreshDataBase();
            var service = new TORMENEXService();

            Assert.Matches(@"^\S{4}(-\S{4}){5}$", service.ActivationCode);
            Assert.Equal(service.ActivationCode.ToUpper(), service.ActivationCode);
            Assert.False(service.Activated);

            Assert.False(service.Activate(service.ActivationCode, new string('a', 64)));
            Assert.False(service.Activated);
            Assert.Equal("", new DataController().GetProductKey());
        }

        [Fact]
        public void MasterListenerStaysShutWithoutActivation()
        {
            var ports = FreshDataBase();
            var service = new TORMENEXService();
            service.Start();
            try
            {
                Assert.False(service.Activated);
                Assert.Equal(ports.master, service.MasterTcpPort);
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", ports.master).Close());
                new TcpClient("127.0.0.1", ports.slave).Close();
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void DataControllerKeepsSlaveUserAndHistoryRows()
        {
            FreshDataBase();
            var data = new DataController();

            Assert.Equal(UserRole.Administrator, data.GetUsers().Single().Role);
            Assert.True(data.AddUser("ana", "secret", UserRole.Operator));
            Assert.False(data.AddUser("ana", "other", UserRole.Operator));
            Assert.True(data.UpdateUser("ana", "secret2", UserRole.Administrator));
            Assert.Equal("secret2", data.GetUser("ana").Password);
            Assert.Equal(UserRole.Administrator, data.GetUser("ana").Role);
            Assert.True(data.DeleteUser("ana"));
            Assert.False(data.DeleteUser("ana"));

            Assert.True(data.AddSlave(3, "three", true));
            Assert.True(data.AddSlave(1, "one", false));
            Assert.False(data.AddSlave(3, "again", true));
            Assert.Equal(new[] { 1, 3 }, data.GetSlaves().Select(s => s.Number));
            Assert.True(data.UpdateSlave(1, "uno", true));
            Assert.Equal("uno", data.GetSlave(1).Description);
            Assert.True(data.GetSlave(1).Active);

            // Only a registered, active slave gets a history row.
            Guid active = Guid.NewGuid(), unknown = Guid.NewGuid();
            Assert.True(data.AddSlaveConnection(active, 3, "10.0.0.3", "01-01-2026 10:00:00", ""));
            Assert.True(data.AddSlaveConnection(unknown, 9, "10.0.0.9", "01-01-2026 10:00:00", ""));
            Assert.Single(data.GetSlaveConnections());
            Assert.True(data.UpdateSlaveConnection(3, "10.0.0.4", "01-01-2026 11:00:00", "late"));
            SlaveConnection row = data.GetSlaveConnections(active).Single();
            Assert.Equal(("three", "10.0.0.4", "01-01-2026 10:00:00", "01-01-2026 11:00:00", "late"),
                         (row.Description, row.IpAddress, row.ConnectionDate, row.LastConnectionDate, row.Comment));
            Assert.True(data.DeleteSlaveConnection(active));
            Assert.Empty(data.GetSlaveConnections());

            Assert.True(data.DeleteSlave(3));
            Assert.Equal(new[] { 1 }, data.GetSlaves().Select(s => s.Number));
        }
    }
}
