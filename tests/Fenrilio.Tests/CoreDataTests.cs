using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using fenrilio.mtc.core;
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.data.model.enums;
using fenrilio.mtc.core.enums;
using Xunit;

namespace Fenrilio.Tests
{
    /// <summary>
    /// DataController on the database the core creates from its shipped schema; each test starts
    /// from a machine without a database.
    /// </summary>
    public class CoreDataTests : IDisposable
    {
        private readonly DataController data;

        public CoreDataTests()
        {
            File.Delete(DataBaseLite.DataBasePath);
            data = new DataController();
        }

        public void Dispose()
        {
            File.Delete(DataBaseLite.DataBasePath);
        }

        private static Person Register(long cardId, DateTime date, RegisterType type, TempCondition condition)
        {
            return new Person
            {
                Id = cardId.ToString(),
                TagId = cardId,
                Name = "Ana O'Neil",
                Date = date,
                RegType = (int)type,
                Temperature = "36,5",
                EnvTemperature = "24,0",
                CondType = (int)condition
            };
        }

        [Fact]
        public void RegistersAreStoredAndReadBack()
        {
            DateTime now = DateTime.Today.AddHours(8);
            Assert.True(data.AddRegister(Register(1001, now, RegisterType.Incoming, TempCondition.normal)));
            Assert.True(data.AddRegister(Register(1001, now.AddHours(1), RegisterType.Outgoing, TempCondition.elevated)));
            Assert.True(data.AddRegister(Register(1002, now.AddDays(-1), RegisterType.Incoming, TempCondition.normal)));
            Assert.True(File.Exists(DataBaseLite.DataBasePath));

            var today = data.GetTodayRegisterList();
            Assert.Equal(2, today.Count);
            Person first = today[0];
            Assert.Equal("1001", first.Id);
            Assert.Equal("Ana O'Neil", first.Name);
            Assert.Equal(now, first.Date);
            Assert.Equal("Entrada", first.Register);
            Assert.Equal("36,5", first.Temperature);
            Assert.Equal("Temperatura Normal", first.Condition);

            Person last = data.GetLastRegister();
            Assert.Equal((int)RegisterType.Outgoing, last.RegType);
            Assert.Equal(2, last.RegId);
            Assert.Equal(now, data.GetLastIncoming(1001).Date);
            Assert.Null(data.GetLastIncoming(1002));
            Assert.Equal(3, data.GetRegisterList().Count);
            Assert.Single(data.GetRegisterList(now.AddDays(-2), now.AddDays(-1)));
        }

        [Fact]
        public void TodaysIncomingIsFoundOnAMonthFirstThread()
        {
            DateTime now = DateTime.Today.AddHours(8);
            Assert.True(data.AddRegister(Register(1001, now, RegisterType.Incoming, TempCondition.normal)));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                Assert.Equal(now, data.GetLastIncoming(1001)?.Date);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DayAndWeekStatisticsCountEachPersonOncePerCondition()
        {
            DateTime today = DateTime.Today;
            data.AddRegister(Register(1, today.AddHours(8), RegisterType.Incoming, TempCondition.normal));
            data.AddRegister(Register(1, today.AddHours(9), RegisterType.Outgoing, TempCondition.normal));
            data.AddRegister(Register(2, today.AddHours(9), RegisterType.Incoming, TempCondition.critical));
            data.AddRegister(Register(3, today.AddHours(10), RegisterType.Incoming, TempCondition.elevated));
            data.AddRegister(Register(4, today.AddDays(-8), RegisterType.Incoming, TempCondition.normal));

            RegTotal day = data.GetAnyDayStatistic(today);
            Assert.Equal(1, day.Normal);
            Assert.Equal(1, day.Elevated);
            Assert.Equal(1, day.Critical);

            var week = data.GetAnyWeekStatistic(Utils.GetIso8601WeekOfYear(today));
            Assert.Equal(7, week.Count);
            int todayIndex = ((int)today.DayOfWeek + 6) % 7;
            Assert.Equal(3, week[todayIndex].Normal + week[todayIndex].Elevated + week[todayIndex].Critical);
            Assert.Equal(3, week.Sum(d => d.Normal + d.Elevated + d.Critical));
        }

        [Fact]
        public void UsersAndDevicesAreAddedUpdatedAndDeleted()
        {
            Assert.True(data.AddUser(123456789012, "Juan"));
            Assert.False(data.AddUser(123456789012, "Otro"));
            Assert.True(data.UpdateUser(123456789012, "Juan Pérez"));
            var user = Assert.Single(data.GetUserList());
            Assert.Equal(123456789012, user.Id);
            Assert.Equal("Juan Pérez", user.Name);
            Assert.Null(data.GetEmpId(new Person { TagId = 123456789012 }));
            Assert.True(data.DeleteUser(123456789012));
            Assert.Empty(data.GetUserList());

            Assert.True(data.AddDevice(7, "Entrada", new Threshold { TempMin = "28.00", TempMax = "37.50" }));
            Assert.True(data.UpdateDevice(7, "Puerta"));
            Assert.True(data.UpdateDevice(7, "30.00", "37.20"));
            var device = Assert.Single(data.GetDeviceList());
            Assert.Equal(7, device.SerialNumber);
            Assert.Equal("Puerta", device.Description);
            Assert.Equal("30.00", device.TempMin);
            Assert.Equal("37.20", device.TempMax);
            Assert.True(data.DeleteDevice(7));
            Assert.Empty(data.GetDeviceList());
        }

        [Fact]
        public void BufferIsFirstInFirstOutAndLocalStatusIsReset()
        {
            data.Enqueue(new BufferItem { Name = "ENTRYGET", Address = 1, Body = "first", State = RespState.OK, StateCrc = CrcState.Ok });
            data.Enqueue(new BufferItem { Name = "ENTRYGET", Address = 2, Body = "second" });
            Assert.Equal(2, data.Count());
            BufferItem item = data.Dequeue();
            Assert.Equal("first", item.Body);
            Assert.Equal(RespState.OK, item.State);
            Assert.True(data.Delete(item.BufferId));
            Assert.Equal("second", data.Dequeue().Body);
            Assert.True(data.Clear());
            Assert.True(data.Reset());
            Assert.Equal(0, data.Count());

            Assert.True(data.ResetLocalStatus());
            Assert.True(data.SetLocalStatus(new LocalStatus { LocServStatus = LocServSt.connected, LocDevPortStatus = LocDevPortSt.transmitting }));
            Assert.Equal(System.Data.ConnectionState.Closed, data.Connection.State);
            LocalStatus status = data.GetLocalStatus();
            Assert.Equal(LocServSt.connected, status.LocServStatus);
            Assert.Equal(LocDevPortSt.transmitting, status.LocDevPortStatus);
        }

        [Fact]
        public void DefaultConfigurationIsWrittenOnce()
        {
            string file = Path.Combine(Utils.ConfigurationPath, "configuration.xml");
            File.Delete(file);
            Configuration.SetConfiguration();

            Configuration config = Configuration.Read();
            Assert.Equal(3, config.ServiceMode);
            Assert.Equal("COM1", config.DeviceConfig.DevicePort);
            Assert.Equal("127.0.0.1", config.ServerConfig.Host);
            Assert.Equal(5154, config.ServerConfig.TcpPort);
            Assert.Equal(9095, config.TerminalConfig.TcpPort);
            Assert.Contains("server = 127.0.0.1", config.ServerConfig.SqlServerConnection);

            config.ServiceMode = 1;
            Configuration.Generate(file, config);
            Configuration.SetConfiguration();
            Assert.Equal(1, Configuration.Read().ServiceMode);
            File.Delete(file);
            Configuration.SetConfiguration();
        }
    }
}
