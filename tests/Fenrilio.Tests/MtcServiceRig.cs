/*
 * Test rig for the MTC service (fenrilio.mtc.service.exe): one running service with its own
 * configuration folder (mtc-service.sh bind-mounts it over the fixed configuration folder in a
 * private mount namespace), a pty pair made by socat as its serial line, and the stand-in device
 * (stubs/MtcDevice) on the other end. Terminal requests go through the core's own
 * TerminalController. Needs root, socat, gcc and `dotnet build Fenrilio.sln`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.controllers.terminal;
using Xunit;
using static Fenrilio.Tests.TestHelpers;

namespace Fenrilio.Tests
{
    public sealed class MtcServiceRig : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mtc-" + Guid.NewGuid().ToString("N"));
        public readonly int TerminalPort = FreePort();
        public readonly int HubPort;
        public readonly StringBuilder DeviceLog = new StringBuilder();
        public readonly StringBuilder ServiceLog = new StringBuilder();
        private readonly List<Process> processes = new List<Process>();
        private Process device;
        private Process service;

        public string DataBase => Path.Combine(Folder, "Configuration", "Data", "mtc.db");
        public string LogFile => Path.Combine(Folder, "Configuration", "fenrilio.mtc.core.log");

        /// <summary>
        /// Writes the configuration (a hub listens on a free port, a client connects to hubPort);
        /// with device addresses, starts the serial line and the stand-in.
        /// </summary>
        public MtcServiceRig(int serviceMode, string deviceAddresses, int hubPort = 0)
        {
            HubPort = hubPort == 0 ? FreePort() : hubPort;
            Directory.CreateDirectory(Path.Combine(Folder, "Configuration"));
            File.WriteAllText(LogFile, "");
            Configuration.Generate(Path.Combine(Folder, "Configuration", "configuration.xml"), new Configuration
            {
                ServiceMode = serviceMode,
                DeviceConfig = new DeviceConfig { DevicePort = Path.Combine(Folder, "x"), RequestInterval = 600 },
                ServerConfig = new ServerConfig
                {
                    Host = "127.0.0.1", TcpPort = HubPort, MaxConn = 10, RequestTimeOut = 3, InactiveTimeOut = 1,
                    SqlServerConnection = "server=127.0.0.1; uid=mtc; pwd=mtc; database=IntranetPortal; Connect Timeout=3"
                },
                TerminalConfig = new TerminalConfig { TcpPort = TerminalPort, MaxConn = 10, RequestInterval = 5 }
            });
            if (deviceAddresses != null)
            {
                Start("socat", $"pty,raw,echo=0,link={Folder}/x pty,raw,echo=0,link={Folder}/y", new StringBuilder());
                WaitFor(() => File.Exists(Path.Combine(Folder, "y")), 10, "the pty pair");
                device = Start("mono", $"{Root}/stubs/MtcDevice/bin/Debug/net48/MtcDevice.exe {Folder}/y {deviceAddresses}", DeviceLog, true);
            }
        }

        /// <summary>Starts the service and waits until it has built its database.</summary>
        public MtcServiceRig StartService()
        {
            lock (ServiceLog) ServiceLog.Clear();
            service = Start("bash", $"{Root}/004_fenriliomtccore/service/mtc-service.sh {Folder}", ServiceLog);
            WaitFor(() => File.Exists(DataBase), 30, "the service's database");
            return this;
        }

        public void WaitForTerminalServer() => WaitFor(() => Service.Contains($"(Port:{TerminalPort}) Listen..."), 20, "the terminal server");

        public void StopService()
        {
            Stop(service);
            processes.Remove(service);
        }

        /// <summary>A line "address,card,temperature,envTemperature" typed to the stand-in device.</summary>
        public void Read(string line)
        {
            device.StandardInput.WriteLine(line);
            device.StandardInput.Flush();
        }

        public string Device => Text(DeviceLog);
        public string Service => Text(ServiceLog);

        public List<object[]> Query(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            Sql(sql, values, command =>
            {
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
            });
            return rows;
        }

        public void Execute(string sql, params object[] values) => Sql(sql, values, command => command.ExecuteNonQuery());

        private void Sql(string sql, object[] values, Action<SQLiteCommand> run)
        {
            using (var connection = new SQLiteConnection("Data Source=" + DataBase))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    run(command);
                }
            }
        }

        public void WaitFor(Func<bool> done, int seconds, string what)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > until)
                    Fail(what, seconds);
                Thread.Sleep(200);
            }
        }

        private void Fail(string what, int seconds) =>
            Assert.Fail($"waited {seconds} s for {what}.\n--- service:\n{Tail(Service)}\n--- device:\n{Tail(Device)}");

        /// <summary>The core's TerminalController, connected to this rig's terminal server.</summary>
        public TerminalController Terminal()
        {
            var terminal = TerminalController.Instance;
            if (terminal.Configuration == null)
                terminal.Initialize();
            terminal.Stop();
            terminal.Configuration.ServerConfig.Host = "127.0.0.1";
            terminal.Configuration.TerminalConfig = new TerminalConfig { TcpPort = TerminalPort };
            terminal.Connect();
            Assert.True(terminal.Connected);
            return terminal;
        }

        /// <summary>Sends a request and returns the first value that the event raises.</summary>
        public T Reply<T>(Action<Action<T>> subscribe, Action<Action<T>> unsubscribe, Action send, int seconds = 10)
        {
            var values = new BlockingCollection<T>();
            Action<T> handler = values.Add;
            subscribe(handler);
            try
            {
                send();
                if (!values.TryTake(out var value, seconds * 1000))
                    Fail("an answer from the terminal server (" + typeof(T).Name + ")", seconds);
                return value;
            }
            finally
            {
                unsubscribe(handler);
            }
        }

        public List<Person> Today()
        {
            var terminal = TerminalController.Instance;
            return Reply<List<Person>>(h => terminal.RegisterListArrived += h, h => terminal.RegisterListArrived -= h,
                () => terminal.SendRequest(new TermRequest { RequestType = RequestType.RegisterTodayList }));
        }

        /// <summary>Today's registers of a card, asked of the terminal server until there are count of them.</summary>
        public List<Person> WaitForRegisters(string card, int count)
        {
            List<Person> registers = null;
            WaitFor(() => (registers = Today().Where(p => p.Id == card).ToList()).Count >= count, 20, $"{count} register(s) of card {card}");
            return registers;
        }

        /// <summary>A quick pass on device 1 for a visitor; once the device is open, the line is typed to it (none: nobody passes).</summary>
        public bool QuickPass(string visitor, string line, int seconds = 25)
        {
            var terminal = TerminalController.Instance;
            var info = new QuickPassInfo { Device = new Device { SerialNumber = 1, TempMax = "37.50" }, Name = visitor, Document = "30111222", VisitReason = "Meeting" };
            int opened = Count(Device, "open for a quick pass");
            return Reply<bool>(h => terminal.QuickPassResultArrived += h, h => terminal.QuickPassResultArrived -= h, () =>
            {
                terminal.SendRequest(new TermRequestParametrized<QuickPassInfo> { RequestType = RequestType.QuickPass, Argument = info });
                WaitFor(() => Count(Device, "open for a quick pass") > opened, 10, "FREEPASS");
                if (line != null)
                    Read(line);
            }, seconds);
        }

        public bool ThresholdChange(string min, string max)
        {
            var terminal = TerminalController.Instance;
            return Reply<bool>(h => terminal.ThresHoldChangeResultArrived += h, h => terminal.ThresHoldChangeResultArrived -= h,
                () => terminal.SendRequest(new TermRequestParametrized<ThresholdInfo>
                {
                    RequestType = RequestType.TempThresHoldSync,
                    Argument = new ThresholdInfo { Device = new Device { SerialNumber = 1, TempMin = min, TempMax = max } }
                }), 15);
        }

        public void Dispose()
        {
            TerminalController.Instance.Stop();
            foreach (var process in Enumerable.Reverse(processes))
                Stop(process);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        private Process Start(string file, string arguments, StringBuilder log, bool input = false)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(file, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = input
                }
            };
            DataReceivedEventHandler append = (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
            return process;
        }

        /// <summary>SIGTERM first, so that mono-service runs the service's OnStop.</summary>
        private static void Stop(Process process)
        {
            if (process == null || process.HasExited)
                return;
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            if (!process.WaitForExit(5000))
                process.Kill();
        }

        private static string Text(StringBuilder log)
        {
            lock (log) return log.ToString();
        }

        public static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        private static string Tail(string text) => text.Length > 3000 ? text.Substring(text.Length - 3000) : text;

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Fenrilio.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
