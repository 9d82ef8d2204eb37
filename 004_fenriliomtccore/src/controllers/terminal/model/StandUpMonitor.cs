/*
 * Watches a shared local status and power-cycles a USB device when its port is reported as
 * disconnected but the port still maps to a device id. A timer calls the handler, which pauses the
 * timer and reads CurLocalStatus and Configuration; these are set from outside or by subclasses
 * through protected setters. If a restart is due, the handler calls ExecuteStandUp. That method
 * stops the service process, disables and re-enables the device, and starts the service again.
 * Every message goes through ConsoleWrite, which writes to the console and to a debug log.
 */
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.data.model.enums;
using fenrilio.mtc.core.controllers.usb;
using fenrilio.mtc.core.log;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace fenrilio.mtc.core.controllers.terminal.model {
    public class StandUpMonitor {
        //
        // ATRIBUTOS
        //
        [DllImport("shell32", EntryPoint = "IsUserAnAdmin")]
        private static extern bool IsUserAnAdmin();
        //
        // TEMPORIZADOR
        //           
        Timer MtcRestartTimer;

        /// <summary>
        /// Null until something assigns it, and while it is null the handler skips all checks.
        /// </summary>
        public LocalStatus CurLocalStatus { get; protected set; }
        /// <summary>
        /// Read only once the port is seen as disconnected, so a null value at that point throws
        /// inside the handler's try and is only logged.
        /// </summary>
        public Configuration Configuration { get; protected set; }
        /// <summary>
        /// Set to true only for the duration of ExecuteStandUp, and reset afterwards even when that
        /// method catches an error.
        /// </summary>
        protected bool standUpProcess;
        //
        // CONSTRUCTOR
        //
        public StandUpMonitor() {
            //
            // ATRIBUTOS
            //
            CurLocalStatus = null;
            standUpProcess = false;
            //
            // INICIALIZACION
            //
            Initialize();
        }
        //
        // INITIALIZE
        //
        private void Initialize() {
            //
            // INICIALIZACION DE CONTROL DE REINICIO DE EQUIPOS
            //
            MtcRestartTimer = new Timer();
            // The first check runs 15 seconds after construction. Later ticks come about 20
            // seconds apart plus any work time, because the handler sleeps 5 seconds before
            // restarting the timer.
            MtcRestartTimer.Interval = 15000;
            MtcRestartTimer.Elapsed += MtcRestartTimer_Elapsed;
            MtcRestartTimer.Start();
        }
        //
        // REINICIO DE EQUIPOS - PROCESOS
        //
        void MtcRestartTimer_Elapsed(object sender, ElapsedEventArgs e) {
            // The timer is stopped while the handler runs, so a long restart is not interrupted by
            // the next tick.
            MtcRestartTimer.Enabled = false;
            //
            // VALIDACION DE ESTADO DEL PUERTO
            //
            try {
                if(CurLocalStatus != null && CurLocalStatus.LocDevPortStatus == LocDevPortSt.disconnected) {
                    string port = Configuration.DeviceConfig.DevicePort;
                    PortController portController = new PortController();
                    //
                    // SE VALIDA ID DEL PUERTO
                    //
                    if(portController.GetDeviceId(port) != "") {
                        ExecuteStandUp(port);                    
                    }
                }
            } catch(Exception ex) {
                // Exceptions are caught here so that the timer below is still restarted.
                ConsoleWrite("Ocurrió un error en el proceso: " + ex.Message);
            }
            //
            // ESPERA DE REINTENTO
            //
            Thread.Sleep(5000);
            // Start re-enables the timer, so the next check comes one full interval after this
            // point.
            MtcRestartTimer.Start();
        }
        //
        // EJECUCION DE REINICIO
        //
        void ExecuteStandUp(string portName) {
            standUpProcess = true;
            try {
                // Without administrator rights the whole sequence is skipped and only a message is
                // written.
                if(IsUserAnAdmin()) {
                    ConsoleWrite("Usuario administrador.");
                    ConsoleWrite("Puerto USB: " + portName);
                    ConsoleWrite("Deteniendo servicio...");
                    //
                    // PARADA DE SERVICIO
                    //
                    Process[] procesos = Process.GetProcesses();
                    //
                    // PROCESOS
                    //
                    procesos = procesos.Where(p => p.ProcessName.Contains("fenrilio.mtc.service")).ToArray();
                    //
                    // SI EXISTE DETENER SERVICIO
                    //
                    if(procesos.Count() == 1) {
                        // A process is killed only when exactly one name matches. With several
                        // matches nothing is killed, and the count check after the wait then ends
                        // the method.
                        procesos[0].Kill();
                    }
                    //
                    // ESPERA 
                    //
                    Thread.Sleep(5000);
                    //
                    // PROCESOS
                    //
                    procesos = Process.GetProcesses();
                    procesos = procesos.Where(p => p.ProcessName.Contains("fenrilio.mtc.service")).ToArray();
                    // After the 5 second wait, the port is touched only if no matching process
                    // remains. Otherwise the method returns without any message.
                    if(procesos.Count() == 0) {
                        ConsoleWrite("Servicio detenido.");
                        PortController portController = new PortController();
                        string id = portController.GetDeviceId(portName);
                        //
                        // DESHABILITANDO PUERTO USB 
                        //
                        ConsoleWrite("Deshabilitando puerto USB: " + portName);
                        // The device is disabled and then enabled, with a 2 second pause after
                        // each step so the change can settle.
                        portController.Disable(id);
                        Thread.Sleep(2000);
                        //
                        // HABILITANDO DE PUERTO USB 
                        //
                        ConsoleWrite("Habilitando puerto USB: " + portName);
                        portController.Enable(id);
                        Thread.Sleep(2000);
                        //
                        // INICIANDO SERVICIO
                        //
                        ConsoleWrite("Iniciando servicio...");
                        Utils.StartMtcService();
                        //
                        // VALIDANDO INICIO
                        //
                        procesos = Process.GetProcesses();
                        procesos = procesos.Where(p => p.ProcessName.Contains("fenrilio.mtc.service")).ToArray();
                        // The check runs right after the start request, and only exactly one
                        // matching process counts as success.
                        if(procesos.Length == 1) {
                            ConsoleWrite("Servicio iniciado.");
                        } else {
                            ConsoleWrite("Ocurrió un error en el proceso.");
                        }
                    }
                } else {
                    ConsoleWrite("Usuario no administrador, se cancela el proceso.");
                }
            } catch {
                ConsoleWrite("Ocurrió un error en el proceso.");
            }
            standUpProcess = false;
        }
        //
        // MÉTODO DE IMPRESIÓN EN CONSOLA
        //
        protected void ConsoleWrite(string message, ConsoleColor color = ConsoleColor.Yellow) {
            // The previous color is saved and restored, so a message never changes the console
            // color for other writers.
            ConsoleColor consoleColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            // For example, 5 March at 14:07:09 prints as 05/03/yyyy 14:07:09, and the same line is
            // then appended to debug.log.
            Console.WriteLine($" StandUpMonitor {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} -> " + message);
            Console.ForegroundColor = consoleColor;
            //
            // LOG
            //
            Log.WriteIfExists($" StandUpMonitor {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} -> " + message, "debug.log");
        }
    }
}
