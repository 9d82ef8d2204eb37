/*
 * Polls a set of devices on a serial port with entry-read commands. In client mode it forwards
 * each response to a hub over TCP; otherwise it records the response locally as a person register.
 * The master request timer drives the poll loop. Command objects raise response events that set
 * flags, the request handlers busy-wait on those flags, and separate System.Timers timers end each
 * wait after a fixed timeout. Messages from the hub and requests from the local terminal server
 * start staff sync, clock sync, device list refresh, temperature threshold write-and-verify and
 * quick pass flows. These flows share deviceBusIsBusy, haltRequest and firstLoop to pause polling
 * while they use the bus, and responses that could not be sent to the hub are buffered and
 * replayed on the next connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;
using fenrilio.mtc.core.command;
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.command.model;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.staff;
using fenrilio.mtc.core.controllers.tcp.client;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.model;
using fenrilio.mtc.core.controllers.tcp.server;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.service.client.model;
using fenrilio.mtc.core.service.enums;
using fenrilio.mtc.core.tcp;
using Timer = System.Timers.Timer;

namespace fenrilio.mtc.core.service.client
{
    /// <summary>
    /// Base for the running client service; StartMtcClient and StopMtcClient are empty virtual
    /// hooks for subclasses. Nothing here creates MtcMasterRequestTimer, ComPort, Configuration,
    /// RegDevices, localDevices, ClientController or terminalServer, yet the handlers dereference
    /// them, so whatever derives from this class must assign them before any timer or event handler
    /// can run.
    /// </summary>
    public class MtcClientBase : LocalStatusMonitor
    {
        /// <summary>
        /// Drives one poll cycle per Elapsed event. It is not created in this class, but
        /// CloseTimers and the poll handler dereference it, and the staff sync and error paths
        /// restart it after haltRequest is cleared.
        /// </summary>
        protected Timer MtcMasterRequestTimer;
        /// <summary>
        /// Bounds the wait for an RTC write or read-back to 3000 ms; on expiry it sets
        /// RtcSyncExecuted so the busy-wait loops move on to the next device.
        /// </summary>
        private Timer MtcRtcSyncTimeOut;
        /// <summary>
        /// Bounds each phase (write, then read-back) of a temperature threshold change to 4000 ms
        /// and marks the phase as timed out through ThresHoldSyncTimeOut.
        /// </summary>
        private Timer MtcTempThresHoldSyncTimeOut;
        /// <summary>
        /// Bounds the wait for the FREEPASS response to 17000 ms and marks a timeout through
        /// QuickPassProcessTimeOut.
        /// </summary>
        private Timer MtcQuickPassTimeOut;
        /// <summary>
        /// Retries ClientController.Connect every 3000 ms after a disconnection and disables itself
        /// once the controller reports it is connected.
        /// </summary>
        private Timer MtcReconnectionTimer;
        /// <summary>
        /// Released-wait flag for RTC sync: cleared before each RtcWr write and set by the
        /// RtcChange handler or by the RTC timeout, and the calling thread sleeps in 100 ms steps
        /// while it is false.
        /// </summary>
        private bool RtcSyncExecuted;
        private bool TempThresHoldSyncExecuted;
        private bool QuickPassProcessExecuted;
        /// <summary>
        /// Set only by the threshold timeout handler, before TempThresHoldSyncExecuted, so that
        /// after the wait ends the caller can tell a timeout from a confirmed response.
        /// </summary>
        private bool ThresHoldSyncTimeOut;
        private bool QuickPassProcessTimeOut;
        /// <summary>
        /// Guard that lets SynchronizeRtc run once per even-hour window; checkDeviceDate clears it
        /// during odd hours so the next even hour can sync again.
        /// </summary>
        private bool rtcSynchronized;

        /// <summary>
        /// Raised after an RTC read-back with the device address and whether the device clock is
        /// within one minute of CurRtcDate; the class subscribes itself to end the RTC wait.
        /// </summary>
        public event Action<int, bool> RtcChange;

        /// <summary>
        /// Raised after a threshold read-back with the device serial number and whether both limits
        /// match what was written; false also covers a parse failure.
        /// </summary>
        public event Action<int, bool> TempThresHoldChange;

        protected static MtcClient instance;

        /// <summary>
        /// Supplies the connected terminal clients that SendQuickPassResponse and
        /// SendThresholdChangeResponse search by ID to return a result to the requester.
        /// </summary>
        protected TerminalServerController terminalServer;
        /// <summary>
        /// Last client returned by ClientController.Connect. Several event handlers take a
        /// parameter with the same name that hides this field, so only methods without that
        /// parameter, such as EntryGet_ResponseReceived, read the field.
        /// </summary>
        protected Client client;
        /// <summary>
        /// Set by the connect and disconnect handlers; in client mode the poll loop sends commands
        /// only while it is true, and otherwise it reports disconnection or reconnects.
        /// </summary>
        protected bool clientConnected;
        /// <summary>
        /// Devices that answered an EntryGet during the first loop (filled by DevicesPurge). Once
        /// firstLoop is false these are the only devices polled, synced or targeted.
        /// </summary>
        protected List<Device> localDevices;
        /// <summary>
        /// While true the poll handler skips its whole cycle and PerformDeviceRequest sends
        /// nothing, so that a flow in progress has sole use of the serial bus.
        /// </summary>
        protected bool deviceBusIsBusy;
        /// <summary>
        /// True while discovering which registered devices respond. During that phase RegDevices is
        /// polled and used as the device list for sync flows, because localDevices may still be
        /// empty.
        /// </summary>
        protected bool firstLoop;

        #region Commands Definition Zone.

        /// <summary>
        /// Each command object writes one request to the serial port and reports the reply through
        /// ResponseReceived; Initialize wires these events to the handlers that set the wait flags.
        /// </summary>
        private ENTRYGET EntryGet;
        private RTCWR RtcWr;
        private RTCRD RtcRd;
        private FREEPASS FreePass;
        private TEMPLIMITS1WR TempLimitS1WR;
        private TEMPLIMITS1RD TempLimitS1RD;

        #endregion

        /// <summary>
        /// Performs the per-device staff card upload and reports success or timeout through the
        /// StaffChange and StaffSyncTimeOut handlers.
        /// </summary>
        private StaffController staffController;
        /// <summary>
        /// Set for the duration of a staff sync. While true the poll loop neither sends requests
        /// nor restarts its timer, PerformDeviceRequest refuses to write, DeviceBusy ignores calls,
        /// and a second staff sync request is dropped.
        /// </summary>
        private bool haltRequest;

        #region Public properties.

        /// <summary>
        /// Gets the service state.
        /// </summary>
        public ServiceState State { get; protected set; }

        /// <summary>
        /// Gets the configuration file.
        /// </summary>
        public Configuration Configuration { get; protected set; }

        /// <summary>
        /// Gets the last person registered.
        /// </summary>
        public Person LastRegister { get; protected set; }

        /// <summary>
        /// Gets the client controller object.
        /// </summary>
        public ClientController ClientController { get; protected set; }

        /// <summary>
        /// Gets the registration device list
        /// </summary>
        public List<Device> RegDevices { get; protected set; }

        /// <summary>
        /// Gets the serial port object.
        /// </summary>
        public SerialPort ComPort { get; protected set; }

        /// <summary>
        /// Gets the interval request in milliseconds
        /// </summary>
        public int RequestInterval { get; protected set; }

        #endregion

        public MtcClientBase()
        {
            // Sets up timers, command objects and event wiring so that every response handler is
            // attached before any command can be written.
            Initialize();
        }

        /// <summary>
        /// Date and time written to devices during RTC sync, and the reference for the one-minute
        /// read-back check. A hub RtcSync message replaces it; in local mode each EntryGet response
        /// replaces it with the date parsed from the device, or with the current time when that
        /// parse fails.
        /// </summary>
        private DateTime CurRtcDate = DateTime.Now;

        /// <summary>
        /// Creates the three timeout timers and the reconnection timer with fixed intervals, then
        /// subscribes this class to its own events and to each command's events. Without these
        /// subscriptions the wait flags would only ever be set by the timeouts.
        /// </summary>
        private void Initialize()
        {
            // These timers are only armed by the flows that wait on them; creating them leaves
            // them stopped.
            MtcRtcSyncTimeOut = new Timer();
            MtcRtcSyncTimeOut.Interval = 3000;
            MtcRtcSyncTimeOut.Elapsed += MtcRtcSyncTimeOut_Elapsed;

            MtcTempThresHoldSyncTimeOut = new Timer();
            MtcTempThresHoldSyncTimeOut.Interval = 4000;
            MtcTempThresHoldSyncTimeOut.Elapsed += MtcTempThresHoldSyncTimeOut_Elapsed;

            MtcQuickPassTimeOut = new Timer();
            MtcQuickPassTimeOut.Interval = 17000;
            MtcQuickPassTimeOut.Elapsed += MtcQuickPassTimeOut_Elapsed;

            MtcReconnectionTimer = new Timer();
            MtcReconnectionTimer.Interval = 3000;
            MtcReconnectionTimer.Elapsed += MtcReconnectionTimer_Elapsed;

            staffController = new StaffController();
            staffController.StaffChange += StaffChange;
            staffController.StaffSyncTimeOut += StaffSyncTimeOut;

            // The class handles its own RtcChange event so that a completed read-back releases the
            // SynchronizeRtc and RtcSync wait loops.
            RtcChange += MtcClientBase_RtcChange;
            TempThresHoldChange += MtcClientBase_TempThresHoldChange;

            // EntryGet also reports a closed serial port and a silent device, which are mapped to
            // local status updates.
            EntryGet = new ENTRYGET();
            EntryGet.ResponseReceived += EntryGet_ResponseReceived;
            EntryGet.SerialPortClosed += Command_SerialPortClosed;
            EntryGet.DeviceWithoutTransmitting += EntryGet_DeviceWithoutTransmitting;

            RtcWr = new RTCWR();
            // Write and read-back share one handler, which tells them apart by response name and
            // chains the read after a successful write.
            RtcWr.ResponseReceived += Command_Rtc_ResponseReceived;

            RtcRd = new RTCRD();
            RtcRd.ResponseReceived += Command_Rtc_ResponseReceived;

            FreePass = new FREEPASS();
            FreePass.ResponseReceived += QuickPass_ResponseReceived;

            TempLimitS1WR = new TEMPLIMITS1WR();
            TempLimitS1WR.ResponseReceived += TempLimitS1WR_ResponseReceived;

            TempLimitS1RD = new TEMPLIMITS1RD();
            TempLimitS1RD.ResponseReceived += TempLimitS1RD_ResponseReceived;
        }

        protected virtual void StopMtcClient()
        {
        }

        protected virtual void StartMtcClient()
        {
        }

        /// <summary>
        /// Stops polling and every timer except the quick pass timeout; it needs
        /// MtcMasterRequestTimer to be assigned already.
        /// </summary>
        protected void CloseTimers()
        {
            staffController.CloseTimers();
            MtcMasterRequestTimer.Enabled = false;
            MtcRtcSyncTimeOut.Enabled = false;
            MtcTempThresHoldSyncTimeOut.Enabled = false;
            MtcReconnectionTimer.Enabled = false;
        }

        /// <summary>
        /// One poll cycle. The timer is disabled first so that the Elapsed event cannot fire again
        /// while this cycle sleeps between devices. For example, with three devices and a
        /// RequestInterval of 500, the cycle sleeps at least 1500 ms before the timer is restarted
        /// at the end. The cycle does nothing unless the service is Started and the bus is free.
        /// </summary>
        protected void MtcMasterRequestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            MtcMasterRequestTimer.Enabled = false;
            if (State.Equals(ServiceState.Started))
            {
                if (!deviceBusIsBusy)
                {
                    // Discovery pass over every registered device; each device that answers is
                    // copied into localDevices by DevicesPurge from the EntryGet response handler.
                    if (firstLoop)
                    {
                        try
                        {
                            // Iterates a copy so that a DeviceList message replacing RegDevices
                            // during the sleeps does not change the sequence being walked.
                            foreach (Device device in RegDevices.ToList())
                            {
                                // Spaces consecutive commands on the shared serial bus by
                                // RequestInterval milliseconds.
                                Thread.Sleep(RequestInterval);
                                // In client mode requests are sent only while the hub connection
                                // is up, since responses are forwarded there.
                                if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
                                {
                                    if (clientConnected)
                                    {
                                        LocalClientConnected();
                                        // haltRequest can become true during the sleep above when
                                        // a staff sync starts, so it is checked again before each
                                        // send.
                                        if (!haltRequest)
                                        {
                                            var cmdName = Utils.GetEnumDescription(CommandName.EntryGet);
                                            var cmdSentMsg = string.Format("Command : {0}, Address: {1}", cmdName, device.SerialNumber);
                                            ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);
                                            PerformDeviceRequest(device.SerialNumber);
                                        }
                                    }
                                    else
                                    {
                                        // In the discovery pass a lost connection is retried right
                                        // here after one second, instead of waiting for the
                                        // reconnection timer.
                                        LocalClientDisconnected();
                                        Thread.Sleep(1000);
                                        client = ClientController?.Connect();
                                    }
                                }
                                else
                                {
                                    var cmdName = Utils.GetEnumDescription(CommandName.EntryGet);
                                    var cmdSentMsg = string.Format("Command : {0}, Address: {1}", cmdName, device.SerialNumber);
                                    ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);
                                    PerformDeviceRequest(device.SerialNumber);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteIfExists("Error: MtcClientBase. MtcMasterRequestTimer_Elapsed (firstLoop): ", ex);
                        }

                        // Discovery ends only after at least one device has answered. The clock
                        // sync here runs over localDevices, so it reaches just the devices found.
                        // If nothing answered, the next cycle repeats discovery over RegDevices.
                        if (localDevices.Count > 0)
                        {
                            SynchronizeRtc();
                            firstLoop = false;
                        }
                    }
                    else
                    {
                        try
                        {
                            // Regular pass over the devices found during discovery only;
                            // unresponsive registered devices are not polled again until a device
                            // list refresh sets firstLoop.
                            foreach (Device device in localDevices.ToList())
                            {
                                Thread.Sleep(RequestInterval);
                                if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
                                {
                                    if (clientConnected)
                                    {
                                        LocalClientConnected();
                                        if (!haltRequest)
                                        {
                                            var cmdName = Utils.GetEnumDescription(CommandName.EntryGet);
                                            var cmdSentMsg = string.Format("Command : {0}, Address: {1}", cmdName, device.SerialNumber);
                                            ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);
                                            PerformDeviceRequest(device.SerialNumber);
                                        }
                                    }
                                    else
                                    {
                                        // Unlike discovery, a lost connection here only updates
                                        // status; reconnection is left to MtcReconnectionTimer.
                                        LocalClientDisconnected();
                                    }
                                }
                                else
                                {
                                    var cmdName = Utils.GetEnumDescription(CommandName.EntryGet);
                                    var cmdSentMsg = string.Format("Command : {0}, Address: {1}", cmdName, device.SerialNumber);
                                    ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);
                                    PerformDeviceRequest(device.SerialNumber);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteIfExists("Error: MtcClientBase. MtcMasterRequestTimer_Elapsed: ", ex);
                        }
                    }
                }
            }

            // While a staff sync holds haltRequest the timer stays stopped; the staff sync
            // restarts it when it finishes.
            if (!haltRequest)
            {
                MtcMasterRequestTimer.Start();
            }
        }

        /// <summary>
        /// Sends one EntryGet to the given serial address unless the bus is busy or halted; the
        /// reply arrives later through EntryGet_ResponseReceived. A failed write marks the local
        /// device as disconnected.
        /// </summary>
        private void PerformDeviceRequest(int devSerialNumber)
        {
            if (!deviceBusIsBusy && !haltRequest)
            {
                if (!EntryGet.Write(ComPort, devSerialNumber))
                {
                    LocalDeviceDisconnected();
                }
            }
        }

        /// <summary>
        /// Runs when the hub connection is established. It first drains buffered responses on a
        /// thread that is joined immediately, so the replay finishes before clientConnected turns
        /// true and new poll responses are forwarded. If no devices are registered yet, it asks the
        /// hub for the device list.
        /// </summary>
        protected void ClientController_Connected(Client client)
        {
            ConsoleWrite(string.Format("Device client connected."), ConsoleColor.Yellow);
            LocalClientConnected();

            // Uses the class-level buffer; processBufferTH empties it or stops at the first failed
            // send.
            if (dataController.Count() > 0)
            {
                Thread processBufferTh = new Thread(processBufferTH);
                processBufferTh.Start();
                processBufferTh.Join();
            }
            clientConnected = true;

            try
            {
                // The DeviceList reply arrives later through ClientController_DataReceived, which
                // fills RegDevices; firstLoop is set so discovery runs on those devices.
                if (RegDevices.Count.Equals(0))
                {
                    // This is the handler's client parameter, not the field.
                    if (client != null)
                    {
                        var clientRequest = new ClientRequest
                        {
                            RequestType = RequestType.DeviceList
                        };
                        var clientRequestSer = Utils.ObjectToJSON(clientRequest);
                        byte[] data = Utils.StringToBytes(clientRequestSer);
                        ClientController?.SendData(data);
                    }
                    firstLoop = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. ClientController_Conected: ", ex);
                ConsoleWrite("Error: Client controller connected. Client request serialize process.", ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Marks the hub link as down so polling stops sending in client mode, then starts the 3000
        /// ms reconnection timer.
        /// </summary>
        protected void ClientController_Disconnected(Client client)
        {
            ConsoleWrite("Device client disconnected.", ConsoleColor.Yellow);
            LocalClientDisconnected();
            clientConnected = false;
            MtcReconnectionTimer.Start();
        }

        /// <summary>
        /// Logs the result and, by setting RtcSyncExecuted and disabling the timeout, releases
        /// whichever loop is waiting on the current device's RTC write.
        /// </summary>
        private void MtcClientBase_RtcChange(int address, bool succeed)
        {
            if (succeed)
            {
                ConsoleWrite(string.Format("Rtc change process from device ({0}) succeed.", address), ConsoleColor.Green);
            }
            else
            {
                ConsoleWrite(string.Format("Rtc change process from device ({0}) fail.", address), ConsoleColor.Red);
            }
            RtcSyncExecuted = true;
            MtcRtcSyncTimeOut.Enabled = false;
        }

        private void MtcClientBase_TempThresHoldChange(int address, bool succeed)
        {
            if (succeed)
            {
                ConsoleWrite(string.Format("Temperature Threshold change process from device ({0}) succeed.", address), ConsoleColor.Green);
            }
            else
            {
                ConsoleWrite(string.Format("Temperature Threshold change process from device ({0}) fail.", address), ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Logs the outcome that staffController reports for one device's staff update.
        /// </summary>
        private void StaffChange(int address, bool succeed)
        {
            if (succeed)
            {
                ConsoleWrite(string.Format("Staff change process from device ({0}) succeed.", address), ConsoleColor.Green);
            }
            else
            {
                ConsoleWrite(string.Format("Staff change process from device ({0}) fail.", address), ConsoleColor.Red);
            }
        }

        private void StaffSyncTimeOut()
        {
            ConsoleWrite("Staff change process time out.", ConsoleColor.Red);
        }

        /// <summary>
        /// Fires only if no read-back arrived. Setting RtcSyncExecuted lets the waiting loop
        /// continue with the next device; disabling the timer stops it from firing again.
        /// </summary>
        private void MtcRtcSyncTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!RtcSyncExecuted)
            {
                ConsoleWrite("Rtc change process time out.", ConsoleColor.Red);
                MtcRtcSyncTimeOut.Enabled = false;
                RtcSyncExecuted = true;
            }
        }

        /// <summary>
        /// The timeout flag is set before the executed flag so that the thread leaving the wait
        /// loop already sees that this phase timed out.
        /// </summary>
        private void MtcTempThresHoldSyncTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!TempThresHoldSyncExecuted)
            {
                ThresHoldSyncTimeOut = true;
                MtcTempThresHoldSyncTimeOut.Enabled = false;
                TempThresHoldSyncExecuted = true;
            }
        }

        /// <summary>
        /// Same ordering as the threshold timeout: QuickPassProcessTimeOut is set before
        /// QuickPassProcessExecuted releases the waiting loop, so the caller reports a timeout.
        /// </summary>
        private void MtcQuickPassTimeOut_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!QuickPassProcessExecuted)
            {
                QuickPassProcessTimeOut = true;
                MtcQuickPassTimeOut.Enabled = false;
                QuickPassProcessExecuted = true;
            }
        }

        /// <summary>
        /// Each tick tries to reconnect and keeps the returned client; once the controller reports
        /// a connection, the timer turns itself off.
        /// </summary>
        private void MtcReconnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {

            if (!ClientController.IsConnected)
            {
                client = ClientController?.Connect();
            }
            else
            {
                MtcReconnectionTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Handles one JSON message from the hub. It first reads only RequestType through
        /// HubSerialized, then deserializes the same text again into the payload type for that
        /// request. Each branch wraps its work in DeviceBusy(true/false) so that polling skips
        /// cycles while the branch uses the serial port. Any exception is logged, and a pending
        /// staff halt is released so polling resumes.
        /// </summary>
        protected void ClientController_DataReceived(Client client, byte[] data)
        {
            try
            {
                string dataUnserialized = Utils.BytesToString(data);
                HubSerialized hub = Utils.JSONToObject<HubSerialized>(dataUnserialized);

                if (hub.RequestType.Equals(RequestType.StaffSync))
                {
                    // A staff sync already in progress holds haltRequest, so a second request is
                    // ignored instead of queued.
                    if (haltRequest) return;

                    var response = Utils.JSONToObject<TermResponse<long>>(dataUnserialized);
                    if (response != null)
                    {
                        // Sets both flags directly because DeviceBusy is a no-op once haltRequest
                        // is set; the poll loop then stops sending and stops restarting its timer.
                        haltRequest = true;
                        deviceBusIsBusy = true;
                        ConsoleWrite("Device client data received. " + response.ToString(), ConsoleColor.Cyan);
                        List<Device> devices = new List<Device>();
                        // Before discovery has finished, localDevices may be empty, so the full
                        // registered list is used instead. The same choice recurs in every
                        // device-targeting flow.
                        if (firstLoop)
                        {
                            devices.AddRange(RegDevices);
                        }
                        else
                        {
                            devices.AddRange(localDevices);
                        }

                        foreach (Device device in devices)
                        {
                            var staffSyncArg = new StaffSyncArg
                            {
                                ComPort = ComPort,
                                Cards = response.ResultList,
                                Device = device
                            };
                            // Runs per device in sequence with the card numbers sent by the hub;
                            // the staffController reports each result through StaffChange or
                            // StaffSyncTimeOut.
                            staffController.Execute(staffSyncArg);
                        }
                        // Clears the halt and restarts the master timer, because the poll handler
                        // did not restart it while haltRequest was set.
                        haltRequest = false;
                        deviceBusIsBusy = false;
                        MtcMasterRequestTimer.Start();
                    }
                    else
                    {
                        ConsoleWrite("Error: Device client data received deserialize process.", ConsoleColor.Red);
                    }
                }
                if (hub.RequestType.Equals(RequestType.RtcSync))
                {
                    DeviceBusy(true);
                    // The hub's date becomes CurRtcDate, which is both the value written and the
                    // reference for the one-minute read-back check.
                    var response = Utils.JSONToObject<TermResponse<DateTime>>(dataUnserialized);
                    if (response != null)
                    {
                        ConsoleWrite("Device client data received. " + response.ToString(), ConsoleColor.Cyan);
                        CurRtcDate = response.ResultAsync;
                        List<Device> devices = new List<Device>();
                        if (firstLoop)
                        {
                            devices.AddRange(RegDevices);
                        }
                        else
                        {
                            devices.AddRange(localDevices);
                        }

                        foreach (Device device in devices)
                        {
                            var devAddress = device.SerialNumber;
                            // Time is formatted as 24-hour HH:mm:ss and date as dd/MM/yyyy for the
                            // RTC write command.
                            var rtcTime = CurRtcDate.ToString("HH:mm:ss");
                            var rtcDate = CurRtcDate.ToString("dd/MM/yyyy");

                            // The timeout is armed before the write, and the thread then blocks
                            // until the RtcChange handler or the timeout sets RtcSyncExecuted.
                            // Each device therefore takes at most about one timeout window per
                            // phase.
                            MtcRtcSyncTimeOut.Enabled = true;
                            MtcRtcSyncTimeOut.Start();
                            RtcSyncExecuted = false;
                            RtcWr.Write(ComPort, devAddress, rtcTime, rtcDate);
                            while (!RtcSyncExecuted)
                            {
                                Thread.Sleep(100);
                            }
                        }
                    }
                    DeviceBusy(false);
                }
                if (hub.RequestType.Equals(RequestType.DeviceList))
                {
                    DeviceBusy(true);
                    // Replaces both device lists with the hub's list and returns to discovery, so
                    // the next poll cycles find which of these devices respond.
                    var response = Utils.JSONToObject<ClientResponse<Device>>(dataUnserialized);
                    if (response != null)
                    {
                        ConsoleWrite(string.Format("Device client data received. {0}.", response.ToString()), ConsoleColor.Cyan);
                        RegDevices.Clear();
                        localDevices.Clear();
                        RegDevices.AddRange(response.ResultList);
                        firstLoop = true;
                    }
                    else
                    {
                        ConsoleWrite("Error: Device client data received deserialize process.", ConsoleColor.Red);
                    }
                    DeviceBusy(false);
                }
                // A device sync from the hub only triggers a new DeviceList request; the list
                // itself arrives as a separate DeviceList message handled above.
                if (hub.RequestType.Equals(RequestType.DeviceSync))
                {
                    DeviceBusy(true);
                    // Checks the handler's client parameter, not the field.
                    if (client != null)
                    {
                        var clientRequest = new ClientRequest
                        {
                            RequestType = RequestType.DeviceList
                        };
                        var clientRequestSer = Utils.ObjectToJSON(clientRequest);
                        byte[] requestData = Utils.StringToBytes(clientRequestSer);
                        ClientController?.SendData(requestData);
                    }
                    DeviceBusy(false);
                }

                // Writes the new temperature limits to one device, waits, reads them back after
                // 200 ms, waits again, and compares the values as decimals. The outcome goes to
                // the hub in client mode, or to the local store and the requesting terminal
                // otherwise.
                if (hub.RequestType.Equals(RequestType.TempThresHoldSync))
                {
                    DeviceBusy(true);
                    // The payload is kept in info so that the reply carries the same ClientId and
                    // device that came in.
                    ThresholdInfo info = new ThresholdInfo();
                    var response = Utils.JSONToObject<TermResponse<ThresholdInfo>>(dataUnserialized);
                    if (response != null)
                    {
                        var receivedTemp = response.ResultAsync;
                        info = receivedTemp;
                        List<Device> devices = new List<Device>();
                        var toChange = receivedTemp.Device;
                        if (firstLoop)
                        {
                            devices.AddRange(RegDevices);
                        }
                        else
                        {
                            devices.AddRange(localDevices);
                        }

                        // The target must be in the current device list; for an unknown serial
                        // number no write is made and no reply is sent.
                        Device device = devices.FirstOrDefault(d => d.SerialNumber.Equals(toChange.SerialNumber));
                        if (device != null)
                        {
                            // The requested limits are kept as strings so they can be compared
                            // against the device's read-back later.
                            string ownDevTempMin = toChange.TempMin;
                            string ownDevTempMax = toChange.TempMax;

                            TempThresHoldSyncExecuted = false;
                            ThresHoldSyncTimeOut = false;

                            // Each phase restarts the 4000 ms window and clears both flags before
                            // writing, so a previous phase's state cannot end this wait early.
                            MtcTempThresHoldSyncTimeOut.Interval = 4000;
                            MtcTempThresHoldSyncTimeOut.Start();
                            TempLimitS1WR.Write(ComPort, toChange.SerialNumber, toChange.TempMin, toChange.TempMax);
                            while (!TempThresHoldSyncExecuted)
                            {
                                Thread.Sleep(100);
                            }
                            if (!ThresHoldSyncTimeOut)
                            {
                                // Short pause between the write acknowledgement and the read-back
                                // request on the bus.
                                Thread.Sleep(200);
                                TempThresHoldSyncExecuted = false;
                                ThresHoldSyncTimeOut = false;

                                MtcTempThresHoldSyncTimeOut.Interval = 4000;
                                MtcTempThresHoldSyncTimeOut.Start();
                                TempLimitS1RD.Write(ComPort, toChange.SerialNumber);
                                while (!TempThresHoldSyncExecuted)
                                {
                                    Thread.Sleep(100);
                                }
                                if (!ThresHoldSyncTimeOut)
                                {
                                    var match = false;
                                    try
                                    {
                                        // Under es-AR the decimal separator is a comma, so dots
                                        // are swapped for commas before parsing; "36.5" becomes
                                        // "36,5" and parses to 36.5. The culture change stays on
                                        // this thread for later conversions.
                                        Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                                        decimal readDevTempMin = Convert.ToDecimal(TempLimitS1RD.TempMin.Replace(".", ","));
                                        decimal readDevTempMax = Convert.ToDecimal(TempLimitS1RD.TempMax.Replace(".", ","));

                                        decimal locDevTempMin = Convert.ToDecimal(ownDevTempMin.Replace(".", ","));
                                        decimal locDevTempMax = Convert.ToDecimal(ownDevTempMax.Replace(".", ","));

                                        // Decimal comparison ignores trailing zeros, so a written
                                        // "37" and a read-back "37.0" count as a match.
                                        match = (locDevTempMin.Equals(readDevTempMin)) && (locDevTempMax.Equals(readDevTempMax));
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteIfExists("Error: MtcClientBase. Command_TempTrhresHold_ResponseReceived", ex);
                                    }
                                    TempThresHoldChange?.Invoke(toChange.SerialNumber, match);

                                    // In client mode only a confirmed match is reported back to
                                    // the hub; a mismatch sends nothing.
                                    if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
                                    {
                                        if (match)
                                        {
                                            // Checks the handler's client parameter.
                                            if (client != null)
                                            {
                                                var resp = new TermResponse<ThresholdInfo>
                                                {
                                                    RequestType = RequestType.TempThresHoldSync,
                                                    ResultAsync = info
                                                };
                                                var cmdName = Utils.GetEnumDescription(RequestType.TempThresHoldSync);
                                                var cmdSentMsg = string.Format("Command : {0}, Address: {1}", cmdName, toChange.SerialNumber);
                                                ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);

                                                byte[] respData = Utils.StringToBytes(Utils.ObjectToJSON(resp));
                                                ClientController?.SendData(respData);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        var dataChanged = false;
                                        if (match)
                                        {
                                            var devAddress = toChange.SerialNumber;
                                            var tempMin = TempLimitS1RD.TempMin;
                                            var tempMax = TempLimitS1RD.TempMax;
                                            var dataController = new DataController();
                                            // Stores the limits as read back from the device, in
                                            // their original dotted form.
                                            dataChanged = dataController.UpdateDevice(devAddress, tempMin, tempMax);
                                            if (dataChanged)
                                            {
                                                ConsoleWrite(string.Format("Device temperature limits update. Serial Number: {0}, TempMin: {1}, TempMax: {2} ", devAddress, tempMin, tempMax), ConsoleColor.Cyan);
                                            }
                                        }
                                        // The requester receives true only when the limits matched
                                        // and the local store reported a change.
                                        SendThresholdChangeResponse(info, dataChanged);
                                    }
                                }
                                else
                                {
                                    // Read-back phase timed out; the hub gets the original payload
                                    // flagged with TimeOut, or the local terminal gets false.
                                    ConsoleWrite("Temperature Threshold change process time out.", ConsoleColor.Red);
                                    if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
                                    {
                                        if (client != null)
                                        {
                                            info.TimeOut = true;
                                            var resp = new TermResponse<ThresholdInfo>
                                            {
                                                RequestType = RequestType.TempThresHoldSync,
                                                ResultAsync = info
                                            };
                                            var cmdName = Utils.GetEnumDescription(RequestType.TempThresHoldSync);
                                            var cmdSentMsg = string.Format("Command : {0}, Address: {1}", cmdName, info.Device.SerialNumber);
                                            ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);

                                            byte[] respData = Utils.StringToBytes(Utils.ObjectToJSON(resp));
                                            ClientController?.SendData(respData);
                                        }
                                    }
                                    else
                                    {
                                        SendThresholdChangeResponse(info, false);
                                    }
                                }
                            }
                            else
                            {
                                // Write phase timed out, so no read-back was attempted; the reply
                                // is the same as for a read-back timeout.
                                ConsoleWrite("Temperature Threshold change process time out.", ConsoleColor.Red);
                                if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
                                {
                                    if (client != null)
                                    {
                                        info.TimeOut = true;
                                        var resp = new TermResponse<ThresholdInfo>
                                        {
                                            RequestType = RequestType.TempThresHoldSync,
                                            ResultAsync = info
                                        };
                                        var cmdName = Utils.GetEnumDescription(RequestType.TempThresHoldSync);
                                        var cmdSentMsg = string.Format("Command : {0}, Address: {1}", cmdName, info.Device.SerialNumber);
                                        ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);

                                        byte[] respData = Utils.StringToBytes(Utils.ObjectToJSON(resp));
                                        ClientController?.SendData(respData);
                                    }
                                }
                                else
                                {
                                    SendThresholdChangeResponse(info, false);
                                }
                            }
                        }
                    }
                    DeviceBusy(false);
                }
                // Runs a FREEPASS on one device and waits up to 17000 ms for its response. In
                // client mode the result is relayed to the hub; otherwise, when the device reports
                // OperOK, a no-card register is stored and the outcome goes back to the requesting
                // terminal.
                if (hub.RequestType.Equals(RequestType.QuickPass))
                {
                    DeviceBusy(true);
                    QuickPassInfo info = new QuickPassInfo();
                    var response = Utils.JSONToObject<TermResponse<QuickPassInfo>>(dataUnserialized);
                    if (response != null)
                    {
                        List<Device> devices = new List<Device>();
                        var receivedInfo = response.ResultAsync;
                        // info and receivedInfo refer to the same payload object, so the TimeOut
                        // flag set on a timeout travels with the reply.
                        info = receivedInfo;
                        if (firstLoop)
                        {
                            devices.AddRange(RegDevices);
                        }
                        else
                        {
                            devices.AddRange(localDevices);
                        }

                        int address = receivedInfo.Device.SerialNumber;
                        Device device = devices.FirstOrDefault(d => d.SerialNumber.Equals(address));
                        if (device != null)
                        {
                            QuickPassProcessExecuted = false;
                            QuickPassProcessTimeOut = false;
                            MtcQuickPassTimeOut.Interval = 17000;
                            MtcQuickPassTimeOut.Start();

                            // Info is assigned before the write; after the wait, FreePass.Info,
                            // DevState and Body are read as the result of this exchange.
                            FreePass.Info = receivedInfo;
                            FreePass.Write(ComPort, address);
                            while (!QuickPassProcessExecuted)
                            {
                                Thread.Sleep(100);
                            }
                            if (!QuickPassProcessTimeOut)
                            {
                                try
                                {
                                    if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
                                    {
                                        if (client != null)
                                        {
                                            var resp = new TermResponse<QuickPassInfo>
                                            {
                                                RequestType = RequestType.QuickPass,
                                                ResultAsync = FreePass.Info
                                            };
                                            var cmdName = Utils.GetEnumDescription(CommandName.FreePass);
                                            var cmdSentMsg = string.Format("Command : {0}, Address: {1}, Body: {2}", cmdName, address, FreePass.Body);

                                            ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);

                                            byte[] respData = Utils.StringToBytes(Utils.ObjectToJSON(resp));
                                            ClientController?.SendData(respData);
                                        }
                                    }
                                    else
                                    {
                                        // A state other than OperOK is logged and answered with
                                        // false, and no register is stored.
                                        DeviceState devState = FreePass.DevState;

                                        if (!devState.Equals(DeviceState.OperOK))
                                        {
                                            ConsoleWrite(string.Format("Device operation error reported. State: {0} Desc: {1}.",
                                                (int)devState, Utils.GetEnumDescription(devState)), ConsoleColor.Red);
                                        }

                                        if (devState == DeviceState.OperOK)
                                        {
                                            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
                                            receivedInfo = FreePass.Info;
                                            // Registers created without a card use tag id "0" and
                                            // RegType NoCard, which separates them from card-based
                                            // entries.
                                            var cardTagId = "0";
                                            var cardName = receivedInfo.Name;
                                            var visDocument = receivedInfo.Document;
                                            var visReason = receivedInfo.VisitReason;
                                            var receivedTemp = receivedInfo.Temperature.Replace(".", ",");
                                            var envTemperature = receivedInfo.EnvTemperature.Replace(".", ",");
                                            // Classifies the visitor's temperature against the
                                            // TempMax carried in the request's device, not the
                                            // locally stored device.
                                            var condType = GetCondType(receivedTemp, receivedInfo.Device.TempMax);

                                            // An empty name is stored as "-", and Date is parsed
                                            // under the es-AR culture set above.
                                            Person person = new Person()
                                            {
                                                Id = cardTagId,
                                                Name = string.IsNullOrEmpty(receivedInfo.Name) ? "-" : receivedInfo.Name,
                                                Date = Convert.ToDateTime(receivedInfo.Date),
                                                RegType = (int)RegisterType.NoCard,
                                                Temperature = receivedTemp,
                                                EnvTemperature = envTemperature,
                                                CondType = (int)condType,
                                                Document = visDocument,
                                                VisitReason = visReason
                                            };
                                            var dataController = new DataController();
                                            var regAdded = dataController.AddRegister(person);
                                            if (regAdded)
                                            {
                                                ConsoleWrite(string.Format("New Register Added. TagId: {0}, Name: {1}, Document: {2}, Visit Reason: {3}, Type: {4}, Temp: {5}, EnvTemp: {6}, Condition: {7}",
                                                    cardTagId,
                                                    cardName,
                                                    visDocument,
                                                    visReason,
                                                    "Ingreso sin Tarjeta o Visita",
                                                    receivedTemp,
                                                    envTemperature,
                                                    Utils.GetEnumDescription(condType)), ConsoleColor.Cyan);
                                            }
                                            SendQuickPassResponse(receivedInfo, regAdded);
                                        }
                                        else
                                        {
                                            SendQuickPassResponse(receivedInfo, false);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteIfExists("Error: MtcClient. Command_QuickPass_ResponseReceived. ", ex);
                                    ConsoleWrite("Error: Process local response." + ex.Message, ConsoleColor.Red);
                                }
                            }
                            else
                            {
                                // Timeout path: the payload is flagged and sent back, to the hub
                                // in client mode or to the terminal as false otherwise.
                                info.TimeOut = true;
                                ConsoleWrite("Quick Pass process time out.", ConsoleColor.Red);
                                if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
                                {
                                    if (client != null)
                                    {
                                        var resp = new TermResponse<QuickPassInfo>
                                        {
                                            RequestType = RequestType.QuickPass,
                                            ResultAsync = info
                                        };
                                        var cmdName = Utils.GetEnumDescription(CommandName.FreePass);
                                        var cmdSentMsg = string.Format("Command : {0}, Address: {1}", cmdName, address);
                                        ConsoleWrite("Command sent to client device. " + cmdSentMsg, ConsoleColor.Yellow);

                                        byte[] respData = Utils.StringToBytes(Utils.ObjectToJSON(resp));
                                        ClientController?.SendData(respData);
                                    }
                                }
                                else
                                {
                                    SendQuickPassResponse(info, false);
                                }
                            }
                        }
                    }
                    DeviceBusy(false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClient. ClientController_DataReceived. ", ex);
                ConsoleWrite("Error: Device client data received deserialize process.", ConsoleColor.Red);
                // If a staff sync failed midway, the halt is released and polling restarted;
                // haltRequest is cleared before DeviceBusy(false) so that the busy flag is
                // actually reset.
                if (haltRequest)
                {
                    haltRequest = false;
                    MtcMasterRequestTimer.Start();
                }
                DeviceBusy(false);
            }
        }

        /// <summary>
        /// Shared handler for RTC write and read-back. A successful write stops the timeout, sends
        /// the read-back request and re-arms the timer in the else branch. A successful read-back
        /// raises RtcChange, whose handler releases the wait. A non-OK response does nothing, so
        /// the wait ends by timeout.
        /// </summary>
        private void Command_Rtc_ResponseReceived(Response response)
        {
            if (response.State.Equals(RespState.OK))
            {
                MtcRtcSyncTimeOut.Enabled = false;
                // The window is reset to 3000 ms for the read-back phase.
                MtcRtcSyncTimeOut.Interval = 3000;

                if (response.Name.Equals(Utils.GetEnumDescription(CommandName.RtcWr)))
                {
                    RtcRd.Write(ComPort, response.Address);
                }

                if (response.Name.Equals(Utils.GetEnumDescription(CommandName.RtcRd)))
                {
                    // Read-back body fields: index 1 is the time and index 2 the date, joined as
                    // "date time" for parsing.
                    var fields = response.Body.Split(',');
                    var deviceDate = Convert.ToDateTime($"{fields[2]} {fields[1]}");
                    // Accepts a device clock within plus or minus one minute of CurRtcDate. For
                    // example, a reference of 10:00:00 matches a device reading 10:00:45 but not
                    // 10:01:30.
                    var match = (CurRtcDate.AddMinutes(-1) <= deviceDate) && (deviceDate <= CurRtcDate.AddMinutes(1));
                    RtcChange?.Invoke(response.Address, match);
                }
                else
                {
                    MtcRtcSyncTimeOut.Enabled = true;
                    MtcRtcSyncTimeOut.Start();
                }
            }
        }

        /// <summary>
        /// Only an OK read-back releases the wait; TempLimitS1RD.TempMin/TempMax are then read by
        /// the waiting flow. Any other state lets the wait run until it is reported as a timeout.
        /// </summary>
        private void TempLimitS1RD_ResponseReceived(Response response)
        {
            if (response.State.Equals(RespState.OK))
            {
                TempThresHoldSyncExecuted = true;
                MtcTempThresHoldSyncTimeOut.Enabled = false;
            }
        }

        /// <summary>
        /// Only an OK acknowledgement of the write releases the wait; anything else ends as a
        /// write-phase timeout.
        /// </summary>
        private void TempLimitS1WR_ResponseReceived(Response response)
        {
            if (response.State.Equals(RespState.OK))
            {
                TempThresHoldSyncExecuted = true;
                MtcTempThresHoldSyncTimeOut.Enabled = false;
            }
        }

        /// <summary>
        /// Handles each EntryGet reply. During discovery the answering device is added to
        /// localDevices. In client mode the reply is forwarded to the hub, or buffered when it
        /// cannot be sent; otherwise it is turned into a local register.
        /// </summary>
        protected void EntryGet_ResponseReceived(Response response)
        {
            if (response.Name == Utils.GetEnumDescription(CommandName.EntryGet))
            {
                ConsoleWrite("Command Response Received.", ConsoleColor.Green);
                ConsoleWrite("Response -> " + response.ToString(), ConsoleColor.Green);

                if (firstLoop)
                {
                    DevicesPurge(response);
                }
                try
                {
                    LocalDeviceTransmitting();
                    if (Configuration.ServiceMode.Equals((int)ConnectionMode.Client))
                    {
                        var dataSent = false;
                        
                        // This is the field, so a reply is buffered when no client has been
                        // obtained or when SendData reports failure; processBufferTH replays the
                        // buffer on the next connection.
                        if (client != null)
                        {
                            byte[] data = Utils.StringToBytes(Utils.ObjectToJSON(response));
                            
                            if (ClientController != null)
                            {
                                dataSent = ClientController.SendData(data);
                            }

                            if (!dataSent)
                            {
                                var itemEnq = new BufferItem(response);
                                dataController.Enqueue(itemEnq);
                            }
                        }
                        else
                        {
                            var itemEnq = new BufferItem(response);
                            dataController.Enqueue(itemEnq);
                        }
                        if (response.Name.Equals(Utils.GetEnumDescription(CommandName.EntryGet)))
                        {
                            // The device state is body field 6 when present and the enum value 0
                            // otherwise; for example, a seven-field body ending in ",3" gives
                            // state 3, and a six-field body gives 0.
                            var arrResponse = response.Body.Split(',');
                            var devState = (DeviceState)(arrResponse.Length > 6
                                ? int.Parse(arrResponse[6]).Equals(0) ? 0 : int.Parse(arrResponse[6])
                                : 0);
                            if (!devState.Equals(DeviceState.OperOK))
                            {
                                ConsoleWrite(string.Format("Device operation error reported. State: {0} Desc: {1}.",
                                    (int)devState, Utils.GetEnumDescription(devState)), ConsoleColor.Red);
                            }
                        }
                    }
                    else
                    {
                        // Outside client mode the reply is parsed and stored locally, and the RTC
                        // schedule is checked.
                        ProcessLocalResponse(response);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteIfExists("Error: MtcClient. Command_ResponseReceived. ", ex);
                    ConsoleWrite("Error: Command Response Received. Serialize process." + ex.Message, ConsoleColor.Red);
                }
            }
        }

        /// <summary>
        /// A closed serial port reported by the EntryGet command is shown as a local device
        /// disconnection.
        /// </summary>
        private void Command_SerialPortClosed()
        {
            LocalDeviceDisconnected();
        }

        /// <summary>
        /// A device that stops transmitting, as reported by EntryGet, is shown through the local
        /// status monitor.
        /// </summary>
        private void EntryGet_DeviceWithoutTransmitting()
        {
            LocalDeviceWithoutTransmitting();
        }

        /// <summary>
        /// Replays buffered responses to the hub, one per second. Each item is rebuilt as a
        /// Response, serialized and sent, and is deleted by its BufferId only after SendData
        /// reports success. The first failed send stops the replay and leaves the remaining items
        /// for the next connection. When the loop runs to completion, the buffer is cleared and
        /// reset.
        /// </summary>
        private void processBufferTH()
        {
            try
            {
                int num = dataController.Count();
                do
                {
                    var send = false;
                    BufferItem item = dataController.Dequeue();
                    Response local = new Response()
                    {
                        RequestType = item.RequestType,
                        Name = item.Name,
                        Address = item.Address,
                        Body = item.Body,
                        CRC = item.CRC,
                        State = item.State,
                        StateCrc = item.StateCrc,
                        Frame = item.Frame
                    };

                    byte[] data = Utils.StringToBytes(Utils.ObjectToJSON(local));

                    if (ClientController != null)
                    {
                        send = ClientController.SendData(data);
                    }

                    if (send)
                    {
                        dataController.Delete(item.BufferId);
                        // The count is refreshed after each delete and drives the loop condition.
                        num = dataController.Count();
                        ConsoleWrite(string.Format("Buffered response sent. Total in buffer: {0}", num), ConsoleColor.Green);
                    }
                    else
                    {
                        // The rest stays in the buffer for the next connection.
                        return;
                    }

                    Thread.Sleep(1000);
                }
                while (num > 0);
                dataController.Clear();
                dataController.Reset();
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. processBufferTh", ex);
            }
        }

        /// <summary>
        /// An OK FREEPASS response releases the quick pass wait and stops its timeout; other states
        /// leave the wait to time out.
        /// </summary>
        private void QuickPass_ResponseReceived(Response response)
        {
            if (response.State.Equals(RespState.OK))
            {
                QuickPassProcessExecuted = true;
                MtcQuickPassTimeOut.Enabled = false;
            }
        }

        /// <summary>
        /// Finds the terminal client whose ID matches the request's ClientId and sends it a boolean
        /// result; when no client matches, nothing is sent. Iterating a copy keeps the loop
        /// independent of clients joining or leaving.
        /// </summary>
        private void SendQuickPassResponse(QuickPassInfo info, bool succeed)
        {
            try
            {
                foreach (var t in terminalServer.Clients.ToList())
                {
                    var id = t.ID.ToString();
                    if (info.ClientId.Equals(id))
                    {
                        var resp = new TermResponse<bool>
                        {
                            RequestType = RequestType.QuickPass,
                            ResultAsync = succeed
                        };
                        byte[] respData = Utils.StringToBytes(Utils.ObjectToJSON(resp));
                        t.SendData(respData);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. SendQuickPassResponse.", ex);
            }
        }

        /// <summary>
        /// Same lookup as SendQuickPassResponse, returning the threshold change result to the
        /// terminal that asked for it.
        /// </summary>
        private void SendThresholdChangeResponse(ThresholdInfo info, bool succeed)
        {
            try
            {
                foreach (var t in terminalServer.Clients.ToList())
                {
                    var id = t.ID.ToString();
                    if (info.ClientId.Equals(id))
                    {
                        var resp = new TermResponse<bool>
                        {
                            RequestType = RequestType.TempThresHoldSync,
                            ResultAsync = succeed
                        };
                        byte[] respData = Utils.StringToBytes(Utils.ObjectToJSON(resp));
                        t.SendData(respData);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. SendThresholdChangeResponse.", ex);
            }
        }

        /// <summary>
        /// This method is triggered when the server sends a request to the client.
        /// </summary>
        /// <param name="requestType">The RequestType type.</param>
        protected void TerminalServer_LocalRequestSent(RequestType requestType)
        {
            try
            {
                // Local staff sync: uploads the IDs of every locally stored user to each device in
                // turn, holding haltRequest and the busy flag for the whole run.
                if (requestType.Equals(RequestType.StaffSync))
                {
                    if (haltRequest) return;

                    haltRequest = true;
                    deviceBusIsBusy = true;

                    // This local instance hides the class-level dataController only within this
                    // block; the DeviceSync branch below uses the class-level one.
                    DataController dataController = new DataController();

                    var userList = dataController.GetUserList();
                    List<long> cards = new List<long>();

                    userList.ForEach(u =>
                    {
                        cards.Add(u.Id);
                    });

                    List<Device> devices = new List<Device>();
                    if (firstLoop)
                    {
                        devices.AddRange(RegDevices);
                    }
                    else
                    {
                        devices.AddRange(localDevices);
                    }

                    foreach (Device device in devices)
                    {
                        StaffSyncArg staffSyncArg = new StaffSyncArg
                        {
                            ComPort = ComPort,
                            Cards = cards,
                            Device = device
                        };
                        staffController.Execute(staffSyncArg);
                    }
                    haltRequest = false;
                    deviceBusIsBusy = false;
                    // Polling was halted for the run, so the master timer must be restarted here.
                    MtcMasterRequestTimer.Start();
                }

                // Reloads the registered devices from local storage and returns to discovery so
                // the poll loop finds which of them respond.
                if (requestType.Equals(RequestType.DeviceSync))
                {
                    DeviceBusy(true);
                    localDevices.Clear();
                    RegDevices.Clear();
                    var devices = dataController.GetDeviceList();
                    RegDevices.AddRange(devices);        
                    firstLoop = true;
                    DeviceBusy(false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. TerminalServer_LocalRequestSent. ", ex);
                // An exception during staff sync would otherwise leave polling halted for good, so
                // the halt is lifted and the timer restarted.
                if (haltRequest)
                {
                    haltRequest = false;
                    MtcMasterRequestTimer.Start();
                }
                DeviceBusy(false);
            }
        }

        /// <summary>
        /// Ignored while haltRequest is set, so that quick pass, threshold or RTC flows cannot
        /// clear the busy state that a staff sync is holding.
        /// </summary>
        private void DeviceBusy(bool isBusy)
        {
            if (!haltRequest)
            {
                if (isBusy)
                {
                    deviceBusIsBusy = true;
                }
                else
                {
                    deviceBusIsBusy = false;
                }
            }
        }

        /// <summary>
        /// This method is triggered when the server sends a request to the client, but with additional args.
        /// </summary>
        /// <param name="requestType">The RequestType type.</param>
        /// <param name="argument">The object argument.</param>
        protected void TerminalServer_ParametrizedLocalRequestSent(RequestType requestType, object argument)
        {
            // Local-terminal versions of quick pass and threshold change. They follow the same
            // write, wait and verify steps as the hub flows, but the result always goes back to
            // the requesting terminal through the send helpers. The argument is cast to the
            // payload type that matches the request.
            try
            {
                if (requestType.Equals(RequestType.QuickPass))
                {
                    DeviceBusy(true);
                    var info = (QuickPassInfo)argument;

                    List<Device> devices = new List<Device>();
                    if (firstLoop)
                    {
                        devices.AddRange(RegDevices);
                    }
                    else
                    {
                        devices.AddRange(localDevices);
                    }

                    int address = info.Device.SerialNumber;
                    Device device = devices.FirstOrDefault(d => d.SerialNumber.Equals(address));
                    // An address not in the current device list results in no write and no reply.
                    if (device != null)
                    {
                        QuickPassProcessExecuted = false;
                        QuickPassProcessTimeOut = false;
                        MtcQuickPassTimeOut.Interval = 17000;
                        MtcQuickPassTimeOut.Start();

                        FreePass.Info = info;
                        FreePass.Write(ComPort, address);

                        while (!QuickPassProcessExecuted)
                        {
                            Thread.Sleep(100);
                        }
                        if (!QuickPassProcessTimeOut)
                        {
                            DeviceState devState = FreePass.DevState;
                        
                            if (!devState.Equals(DeviceState.OperOK))
                            {
                                ConsoleWrite(string.Format("Device operation error reported. State: {0} Desc: {1}.", 
                                    (int)devState, Utils.GetEnumDescription(devState)), ConsoleColor.Red);
                            }
                        
                            if (devState == DeviceState.OperOK)
                            {
                                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
                                // The stored register uses FreePass.Info as updated by the
                                // exchange, not the original argument.
                                info = FreePass.Info;
                                var cardTagId = "0";
                                var cardName = info.Name;
                                var visDocument = info.Document;
                                var visReason = info.VisitReason;
                                var receivedTemp = info.Temperature.Replace(".", ",");
                                var envTemperature = info.EnvTemperature.Replace(".", ",");
                                var condType = GetCondType(receivedTemp, info.Device.TempMax);

                                Person person = new Person()
                                {
                                    Id = cardTagId,
                                    Name = string.IsNullOrEmpty(info.Name) ? "-" : info.Name,
                                    Date = Convert.ToDateTime(info.Date),
                                    RegType = (int)RegisterType.NoCard,
                                    Temperature = receivedTemp,
                                    EnvTemperature = envTemperature,
                                    CondType = (int)condType,
                                    Document = visDocument,
                                    VisitReason = visReason
                                };
                                var dataController = new DataController();
                                var regAdded = dataController.AddRegister(person);
                                if (regAdded)
                                {
                                    ConsoleWrite(string.Format("New Register Added. TagId: {0}, Name: {1}, Document: {2}, Visit Reason: {3}, Type: {4}, Temp: {5}, EnvTemp: {6}, Condition: {7}",
                                        cardTagId, 
                                        cardName,
                                        visDocument,
                                        visReason,
                                        "Ingreso sin Tarjeta o Visita", 
                                        receivedTemp,
                                        envTemperature,
                                        Utils.GetEnumDescription(condType)), ConsoleColor.Cyan);
                                }
                                SendQuickPassResponse(info, regAdded);
                            }
                            else
                            {
                                SendQuickPassResponse(info, false);
                            }
                        }
                        else
                        {
                            // The argument is flagged as timed out and answered with false.
                            info.TimeOut = true;
                            ConsoleWrite("Quick Pass process time out.", ConsoleColor.Red);
                            SendQuickPassResponse(info, false);
                        }
                    }
                    DeviceBusy(false);
                }
                if (requestType.Equals(RequestType.TempThresHoldSync))
                {
                    DeviceBusy(true);
                    List<Device> devices = new List<Device>();
                    var info = (ThresholdInfo)argument;
                    if (firstLoop)
                    {
                        devices.AddRange(RegDevices);
                    }
                    else
                    {
                        devices.AddRange(localDevices);
                    }

                    // The requested limits come from the device inside the argument; the device is
                    // matched only by serial number.
                    var toChange = info.Device;
                    Device device = devices.FirstOrDefault(d => d.SerialNumber.Equals(toChange.SerialNumber));
                    if (device != null)
                    {
                        string ownDevTempMin = toChange.TempMin;
                        string ownDevTempMax = toChange.TempMax;

                        TempThresHoldSyncExecuted = false;
                        ThresHoldSyncTimeOut = false;

                        MtcTempThresHoldSyncTimeOut.Interval = 4000;
                        MtcTempThresHoldSyncTimeOut.Start();
                        TempLimitS1WR.Write(ComPort, toChange.SerialNumber, toChange.TempMin, toChange.TempMax);
                        while (!TempThresHoldSyncExecuted)
                        {
                            Thread.Sleep(100);
                        }
                        if (!ThresHoldSyncTimeOut)
                        {
                            Thread.Sleep(200);
                            TempThresHoldSyncExecuted = false;
                            ThresHoldSyncTimeOut = false;

                            MtcTempThresHoldSyncTimeOut.Interval = 4000;
                            MtcTempThresHoldSyncTimeOut.Start();
                            TempLimitS1RD.Write(ComPort, toChange.SerialNumber);
                            while (!TempThresHoldSyncExecuted)
                            {
                                Thread.Sleep(100);
                            }
                            if (!ThresHoldSyncTimeOut)
                            {
                                var match = false;
                                try
                                {
                                    Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                                    decimal readDevTempMin = Convert.ToDecimal(TempLimitS1RD.TempMin.Replace(".", ","));
                                    decimal readDevTempMax = Convert.ToDecimal(TempLimitS1RD.TempMax.Replace(".", ","));

                                    decimal locDevTempMin = Convert.ToDecimal(ownDevTempMin.Replace(".", ","));
                                    decimal locDevTempMax = Convert.ToDecimal(ownDevTempMax.Replace(".", ","));

                                    match = (locDevTempMin.Equals(readDevTempMin)) && (locDevTempMax.Equals(readDevTempMax));
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteIfExists("Error: MtcClientBase. Command_TempTrhresHold_ResponseReceived", ex);
                                }
                                TempThresHoldChange?.Invoke(toChange.SerialNumber, match);

                                var dataChanged = false;
                                if (match)
                                {
                                    var devAddress = toChange.SerialNumber;
                                    var tempMin = TempLimitS1RD.TempMin;
                                    var tempMax = TempLimitS1RD.TempMax;
                                    var dataController = new DataController();
                                    dataChanged = dataController.UpdateDevice(devAddress, tempMin, tempMax);
                                    if (dataChanged)
                                    {
                                        ConsoleWrite(string.Format("Device temperature limits update. Serial Number: {0}, TempMin: {1}, TempMax: {2} ", devAddress, tempMin, tempMax), ConsoleColor.Cyan);
                                    }
                                }
                                // true only when the read-back matched and the store reported a
                                // change.
                                SendThresholdChangeResponse(info, dataChanged);
                            }
                            else
                            {
                                ConsoleWrite("Temperature Threshold change process time out.", ConsoleColor.Red);
                                SendThresholdChangeResponse(info, false);
                            }
                        }
                        else
                        {
                            ConsoleWrite("Temperature Threshold change process time out.", ConsoleColor.Red);
                            SendThresholdChangeResponse(info, false);
                        }
                    }
                    DeviceBusy(false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. TerminalServer_ParametrizedLocalRequestSent. ", ex);
                DeviceBusy(false);
            }
        }

        /// <summary>
        /// Turns an EntryGet reply into a local register. Body fields are: 1 time, 2 date, 3 tag
        /// id, 4 temperature, 5 ambient temperature, 6 optional state. Any parse failure in the
        /// inner block leaves the defaults: the current time, tag 0, Incoming, normal and an empty
        /// name. Since tag 0 is skipped, such a reply stores nothing. The RTC schedule is checked
        /// after every reply, whatever its outcome.
        /// </summary>
        private void ProcessLocalResponse(Response response)
        {
            try
            {
                if (response.Name.Equals(Utils.GetEnumDescription(CommandName.EntryGet)))
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
                    var arrResponse = response.Body.Split(',');
                    var dateStr = $"{arrResponse[2]} {arrResponse[1]}";
                    // A device missing from RegDevices passes a null limit to GetCondType, which
                    // then falls back to normal.
                    var curDevice = RegDevices.FirstOrDefault(d => d.SerialNumber.Equals(response.Address));

                    var dateTime = DateTime.Now;
                    long tagId = 0;
                    // Temperatures are stored with a comma separator to match the es-AR parsing
                    // used elsewhere.
                    var temp = arrResponse[4].Replace(".", ",");
                    var envTemp = arrResponse[5].Replace(".", ",");
                    var devState = (DeviceState)(arrResponse.Length > 6
                        ? int.Parse(arrResponse[6]).Equals(0) ? 0 : int.Parse(arrResponse[6])
                        : 0);

                    if (devState.Equals(DeviceState.OperOK))
                    {
                        RegisterType regType = RegisterType.Incoming;
                        TempCondition condType = TempCondition.normal;
                        string personName = "";
                        try
                        {
                            dateTime = Convert.ToDateTime(dateStr);
                            tagId = Convert.ToInt64(arrResponse[3]);
                            regType = GetRegType(tagId);
                            condType = GetCondType(temp, curDevice?.TempMax);
                            personName = GetPersonName(tagId);
                        }
                        catch
                        {
                        }
                        // The device's own reported time becomes the reference written back during
                        // the next RTC sync.
                        CurRtcDate = dateTime;

                        if (tagId > 0)
                        {
                            Person person = new Person()
                            {
                                Id = tagId.ToString(),
                                Name = personName,
                                Date = dateTime,
                                RegType = (int)regType,
                                Temperature = temp,
                                EnvTemperature = envTemp,
                                CondType = (int)condType,
                                Document = "",
                                VisitReason = ""
                            };

                            var dataController = new DataController();
                            var regAdded = dataController.AddRegister(person);
                            if (regAdded)
                            {
                                ConsoleWrite(string.Format("New Register Added. TagId: {0}, Name: {1}, Type: {2}, Temp: {3}, EnvTemp: {4}, Condition: {5}",
                                    tagId, personName, Utils.GetEnumDescription(regType), temp, envTemp, Utils.GetEnumDescription(condType)), ConsoleColor.Cyan);
                            }
                        }
                    }
                    else
                    {
                        ConsoleWrite(string.Format("Device operation error reported. State: {0} Desc: {1}.",
                            (int)devState, Utils.GetEnumDescription(devState)), ConsoleColor.Red);
                    }
                }
                checkDeviceDate();
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClient. ProcessLocalResponse. ", ex);
                ConsoleWrite("Error: Process local response." + ex.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Schedules RTC sync by the hour of day. In an even hour, the first reply triggers one
        /// sync and later replies are blocked by rtcSynchronized; any odd hour clears the guard.
        /// For example, replies during 14:xx sync once, 15:xx re-arms, and 16:xx syncs again.
        /// </summary>
        private void checkDeviceDate()
        {
            try
            {
                if (Convert.ToInt32(DateTime.Now.ToString("HH")) % 2 == 0)
                {
                    SynchronizeRtc();
                }
                else
                {
                    rtcSynchronized = false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. checkDeviceDate", ex);
            }
        }

        /// <summary>
        /// Writes CurRtcDate to each device in localDevices, one at a time, blocking on each until
        /// the read-back check or a timeout releases it. The guard is set before starting, so a
        /// failure partway through is not retried until checkDeviceDate clears it.
        /// </summary>
        protected void SynchronizeRtc()
        {
            try
            {
                if (!rtcSynchronized)
                {
                    rtcSynchronized = true;
                    DeviceBusy(true);
                    foreach (Device device in localDevices.ToList())
                    {
                        var devAddress = device.SerialNumber;
                        var rtcTime = CurRtcDate.ToString("HH:mm:ss");
                        var rtcDate = CurRtcDate.ToString("dd/MM/yyyy");

                        MtcRtcSyncTimeOut.Enabled = true;
                        MtcRtcSyncTimeOut.Start();
                        RtcSyncExecuted = false;
                        RtcWr.Write(ComPort, devAddress, rtcTime, rtcDate);
                        while (!RtcSyncExecuted)
                        {
                            Thread.Sleep(100);
                        }
                    }
                    DeviceBusy(false);
                }
            }
            catch (InvalidOperationException ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. SynchronizeRtc", ex);
                DeviceBusy(false);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. SynchronizeRtc", ex);
                DeviceBusy(false);
            }
        }

        protected void ClientController_DataSent(Client client, byte[] data)
        {
            ConsoleWrite("Device client data has been sent.", ConsoleColor.Yellow);
        }

        private void DevicesPurge(Response response)
        {
            var regDevice = RegDevices.FirstOrDefault(d => d.SerialNumber.Equals(response.Address));
            if (regDevice != null)
            {
                // Only the serial number and description are copied; the other device fields keep
                // their defaults.
                localDevices.Add(new Device { SerialNumber = regDevice.SerialNumber, Description = regDevice.Description });
            }
        }

        /// <summary>
        /// Looks the tag up in the class-level user list; returns an empty string when the user is
        /// absent or the lookup throws.
        /// </summary>
        private string GetPersonName(long tagId)
        {
            string pName = "";
            try
            {
                var person = dataController.GetUserList().FirstOrDefault(p => p.Id.Equals(tagId));
                if (person != null)
                {
                    pName = person.Name;
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. GetPersonName", ex);
            }
            return pName;
        }

        /// <summary>
        /// Grades a temperature against the device maximum. At or above 37.1 but below the maximum
        /// is elevated, at or above the maximum is critical, and anything else, including an
        /// unparsable or null input, is normal. For example, with a maximum of 38.0: 36.8 is
        /// normal, 37.5 is elevated and 38.2 is critical. With a maximum of 37.0, a reading of 37.0
        /// is critical.
        /// </summary>
        private TempCondition GetCondType(string temperature, string devTempMax)
        {
            TempCondition condType = TempCondition.normal;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
                decimal temp = Convert.ToDecimal(temperature.Replace(".", ","));
                decimal tempMax = Convert.ToDecimal(devTempMax.Replace(".", ","));

                decimal minElevated = 37.1M;
                if (temp >= minElevated && temp < tempMax)
                {
                    condType = TempCondition.elevated;
                }
                if (temp >= tempMax)
                {
                    condType = TempCondition.critical;
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: MtcClientBase. GetCondType", ex);
            }
            return condType;
        }

        /// <summary>
        /// Alternates entry and exit per tag within the current day. It takes the tag's registers
        /// from midnight until now and returns Outgoing if the latest one was Incoming, and
        /// Incoming otherwise. No registers today, or a lookup error, gives Incoming. For example,
        /// three scans of the same card in one day give in, out, in.
        /// </summary>
        private RegisterType GetRegType(long tagId)
        {
            RegisterType regType = RegisterType.Incoming;
            string strTagId = tagId.ToString();
            try
            {
                var dateTimeNow = DateTime.Now;
                var dateTimeFrom = new DateTime(dateTimeNow.Year, dateTimeNow.Month, dateTimeNow.Day);
                var dataController = new DataController();
                var resultList = dataController.GetRegisterList(dateTimeFrom, dateTimeNow);
                if (resultList.Count > 0)
                {
                    // Register IDs are strings, so the tag is compared in its decimal string form.
                    resultList = resultList.Where(w => w.Id.Equals(strTagId)).ToList();
                    if (resultList.Count > 0)
                    {
                        var lastDate = resultList.Max(p => p.Date);
                        regType = resultList.FirstOrDefault(p => p.Date.Equals(lastDate)).RegType.Equals((int)RegisterType.Incoming)
                            ? RegisterType.Outgoing
                            : RegisterType.Incoming;
                    }
                }
            }
            catch (Exception rtEx)
            {
                Log.WriteIfExists("Error: MtcClientBase. GetRegType", rtEx);
            }
            return regType;
        }

        /// <summary>
        /// Writes a timestamped line in the requested color and then restores the previous console
        /// color.
        /// </summary>
        protected void ConsoleWrite(string message, ConsoleColor color = ConsoleColor.Yellow)
        {
            var col = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine($" Mtc Client Service {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} -> " + message);
            Console.ForegroundColor = col;
        }
    }
}
