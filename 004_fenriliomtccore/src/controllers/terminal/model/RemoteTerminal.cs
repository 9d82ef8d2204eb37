/*
 * Runs the terminal against the service. Every timer tick, load and sync becomes a TermRequest,
 * and the answers arrive later through the TerminalBase handlers for the last register and the
 * register list.
 */
using System;

namespace fenrilio.mtc.core.controllers.terminal.model {
    using controllers.interfaces;
    using data.model;
	using tcp.server.model;
    using tcp.enums;

    public class RemoteTerminal : TerminalBase, ITerminalView {
		/// <summary>
		/// Solicita el último registro al servicio.
		/// </summary>
		protected override void MtcRegisterRequestTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e) {
			if (this.registersLoaded && !this.TerminalBusy) {
				// Same day-change rule as the local terminal: an old last register clears the view
				// and no request is sent on that tick.
				if ((this.lastRegister != null) && (this.lastRegister.Date < DateTime.Today)) {
					//	reiniciar lastRegister antes de la llegada de un nuevo registro para evitar perder una reanudación de jornada en el cambio de dia (24hr).
					this.lastRegister = null;
					this.Clear();
				} else {
					TermRequest request = new TermRequest {
						RequestType = RequestType.LastRegister
					};
					this.ClientController.SendRequest(request);
				}
			}
		}

		/// <summary>
		/// Solicita al servicio la lista de registros del día.
		/// </summary>
		public override void LoadTodayRegisters() {
			this.Clear();
			// registersLoaded stays false until ClientController_RegisterListArrived or the list
			// timeout sets it, so polling waits for the list.
			this.registersLoaded = false;

			var request = new TermRequest {
				RequestType = RequestType.RegisterTodayList
			};
			this.ClientController.SendRequest(request);
		}
		/// <summary>
		/// Solicita al servicio la sincronización de dispositivos.
		/// </summary>
		public override void SyncDevice() {
			// solicitar sincronización de dispositivos
			var request = new TermRequest { RequestType = RequestType.DeviceSync };
			this.ClientController?.SendRequest(request);
		}

	}
}
