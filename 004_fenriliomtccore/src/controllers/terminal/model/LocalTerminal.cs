/*
 * Runs the terminal against the local data controller. Registers and devices are read directly
 * from dataController instead of arriving as service replies, and the timer polls GetLastRegister
 * itself.
 */
namespace fenrilio.mtc.core.controllers.terminal.model {
    using data.model;
    using interfaces;
    using System;
    using System.Globalization;
    using System.Threading;
    using tcp.server.model;
    using tcp.enums;

    public class LocalTerminal : TerminalBase, ITerminalView {
		/// <summary>
		/// Consulta el último registro al controlador de datos.
		/// </summary>
		protected override void MtcRegisterRequestTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e) {
			if (this.registersLoaded && !this.TerminalBusy) {
				// A last register from an earlier day clears the view, and the next register
				// fetched after that is shown as the first of the day.
				if ((this.lastRegister != null) && (this.lastRegister.Date < DateTime.Today)) {
					//	reiniciar lastRegister antes de la llegada de un nuevo registro para evitar perder una reanudación de jornada en el cambio de dia (24hr).
					this.lastRegister = null;
					this.Clear();
				} else {
					Person newRegister = this.dataController.GetLastRegister();
					if (newRegister != null) {
						// Each register fetched replaces lastRegister and is shown through Add,
						// the first after a load or reset too (the view skips one it holds).
						if (this.lastRegister != null) {
							this.lastRegister = newRegister;
							this.Add(newRegister);
						} else {
							this.lastRegister = newRegister;
							this.Add(newRegister);
						}
					}
				}
			}
		}

		/// <summary>
		/// Actualiza la lista de registros cargadas y la lista de dispositivos.
		/// </summary>
		public override void LoadTodayRegisters() {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
            this.Clear();
            // registersLoaded stays false while loading so the poll timer skips its ticks;
            // lastRegister is not set here.
            this.registersLoaded = false;

            var sessions = this.dataController.GetTodayRegisterList();
            this.LoadList(sessions);

            this.registersLoaded = true;

            this.RegDevices = this.dataController.GetDeviceList();
            this.devicesLoaded = true;
		}
		/// <summary>
		/// Solicita la sincronización de dispositivos y recarga la lista de dispositivos.
		/// </summary>
		public override void SyncDevice() {
			// solicitar sincronización de dispositivos
			var request = new TermRequest { RequestType = RequestType.DeviceSync };
            // The device list is read back right after sending, without waiting for any reply to
            // DeviceSync.
            this.ClientController?.SendRequest(request);
            this.RegDevices = this.dataController.GetDeviceList();
            this.devicesLoaded = true;
		}

	}
}
