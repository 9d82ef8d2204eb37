/*
 * Shared core of both terminals. Initialize reads the configuration, starts the poll and
 * local-status timers, and wires and starts the client controller, while the subclasses decide how
 * registers and devices are fetched. The flags registersLoaded, devicesLoaded, quickPassRequest
 * and TerminalBusy gate what the timer and arrival handlers do, and lastRegister holds the last
 * register shown (null after a day change). Results reach the view only through the events, and
 * timer handlers run on thread-pool threads, alongside calls from the view.
 */
using fenrilio.mtc.core.service.enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace fenrilio.mtc.core.controllers.terminal.model {
    using controllers.data.model;
	using controllers.data.model.enums;
    using service.client.model;
    using data;
    using configuration;
    using tcp.server.model;
    using tcp.enums;

    /// <summary>
    /// Controlador de la Terminal.
    /// </summary>
    public class TerminalBase : StandUpMonitor {
        /// <summary>
        /// Eventos que notifican a la vista.
        /// </summary>
        public event Action ClientConnected;
        public event Action ClientDisconnected;
        /// <summary>
        /// Raised from the local-status timer, so subscribers are called on a thread-pool thread.
        /// </summary>
        public event Action<LocServSt, LocDevPortSt> LocalStatusChange;
        public event Action<Person> AddLastRegister;
        public event Action ClearRegister;
        public event Action<List<Person>> LoadRegisterList;

        /// <summary>
        /// Controlador de datos.
        /// </summary>
        protected DataController dataController;

        /// <summary>
        /// Datos de configuración
        /// </summary>
        protected Configuration configuration;
        /// <summary>
        /// In ServerHub mode the register and device arrival handlers are not wired.
        /// </summary>
        protected ConnectionMode serviceMode;

        /// <summary>
        /// Controlador de cliente.
        /// </summary>
        public TerminalController ClientController { get; private set; }

        /// <summary>
        /// Ultimo registro capturado.
        /// </summary>
        protected Person lastRegister { get; set; }

        /// <summary>
        /// Registro lista de dispositivos disponibles.
        /// </summary>
		public List<Device> RegDevices { get; protected set; }

		/// <summary>
		/// Timer de solicitud de registros.
		/// </summary>
		protected System.Timers.Timer MtcRegisterRequestTimer;

		/// <summary>
		/// Timer de timeout de solicitud de listado de registros.
		/// </summary>
		protected System.Timers.Timer MtcRegisterListRequestTimeOut;

        /// <summary>
        /// Timer de reconexión al cliente.
        /// </summary>
        protected System.Timers.Timer MtcReconnectionTimer;
		/// <summary>
        /// Temporizador para sondear el estado del servicio local.
        /// </summary>
        protected System.Timers.Timer MtcLocalServiceStatusTimer;

        /// <summary>
        /// flag que determina si el terminal está ocupado.
        /// </summary>
        public bool TerminalBusy { get; set; }
        /// <summary>
        /// flag que determina que el las listas de registros, trabajadores y tipos de acceso estén cargadas.
        /// </summary>
        protected bool registersLoaded;
        /// <summary>
        /// flag que determina que la lista de dispositivos del kiosko esté cargada.
        /// </summary>
        protected bool devicesLoaded;
        /// <summary>
        /// Set by QuickPassChange so the next register list is passed to the view as it is, without
        /// sorting or updating lastRegister.
        /// </summary>
        protected bool quickPassRequest;

        /// <summary>
        /// Inicializa una nueva instancia de la clase.
        /// </summary>
        public TerminalBase() {
        }

		/// <summary>
		/// Inicializa la terminal.
		/// </summary>
		public void Initialize() {
            this.registersLoaded = false;
            this.devicesLoaded = false;
            this.TerminalBusy = false;
            this.quickPassRequest = false;

            this.dataController = new DataController();
            this.RegDevices = new List<Device>();

            // Configuration must be read before the timers, since the poll interval comes from it.
            Configuration.SetConfiguration();            
            this.configuration = Configuration.Read();
            Configuration = this.configuration;
            this.serviceMode = (ConnectionMode)this.configuration.ServiceMode;

			// iniciar MtcRegisterRequestTimer
			this.MtcRegisterRequestTimer = new System.Timers.Timer();
            // RequestInterval is in seconds; for example 5 gives 5000 ms. This timer starts at
            // once, but its handlers do nothing until registersLoaded is true.
            this.MtcRegisterRequestTimer.Interval = this.configuration.TerminalConfig.RequestInterval * 1000;
            this.MtcRegisterRequestTimer.Elapsed += this.MtcRegisterRequestTimer_Elapsed;
            this.MtcRegisterRequestTimer.Start();

            // Created stopped; only QuickPassChange starts it.
            this.MtcRegisterListRequestTimeOut = new System.Timers.Timer();
            this.MtcRegisterListRequestTimeOut.Interval = 5000;
            this.MtcRegisterListRequestTimeOut.Elapsed += this.MtcRegisterListRequestTimeOut_Elapsed;


            //Iniciar Reconnection timer
            this.MtcReconnectionTimer = new System.Timers.Timer();
            // Started only if the first Start leaves the controller unconnected, or on a
            // disconnect while Started.
            this.MtcReconnectionTimer.Interval = 3000;
            this.MtcReconnectionTimer.Elapsed += this.MtcReconnectionTimer_Elapsed;

            // Iniciar MtcLocalServiceStatusTimer
			this.MtcLocalServiceStatusTimer = new System.Timers.Timer();
			// Runs every 2 s from start-up, whatever the connection state.
			this.MtcLocalServiceStatusTimer.Interval = 2000;
			this.MtcLocalServiceStatusTimer.Elapsed += this.MtcLocalStatusTimer_Elapsed;
			this.MtcLocalServiceStatusTimer.Start();


            // Inicializa el controlador cliente.
            this.ClientController = new TerminalController();
			// Handlers are attached before Initialize and Start so events raised while starting
			// are handled.
			this.ClientController.ClientConnected += this.ClientController_ClientConnected;
			this.ClientController.ClientDisconnected += this.ClientController_ClientDisconnected;
			if (!this.serviceMode.Equals(ConnectionMode.ServerHub)) {
				this.ClientController.LastRegisterArrived += this.ClientController_LastRegisterArrived;
				this.ClientController.RegisterListArrived += this.ClientController_RegisterListArrived;
                this.ClientController.RegisterDevicesListArrived += this.ClientController_RegisterDevicesListArrived;
			}
			this.ClientController.Initialize();

			// arranca los controladores
			this.ClientController.Start();

			if (!this.ClientController.Connected)
				this.MtcReconnectionTimer.Start();
		}

        protected virtual void ClientController_RegisterDevicesListArrived(List<Device> devices) {
            // An empty list is ignored, and once devicesLoaded is set later lists are ignored too;
            // Clear and AddRange keep the same RegDevices instance.
            if ((devices.Count > 0) && !this.devicesLoaded) {
                this.RegDevices.Clear();
                this.RegDevices.AddRange(devices);
                this.devicesLoaded = true;
            }
        }

		/// <summary>
		/// Handles MTC client controller register list arrived.
		/// </summary>
		/// <param name="list">List.</param>
		protected virtual void ClientController_RegisterListArrived(List<Person> list) {
            // Quick-pass path: stops the timeout and hands the list over unsorted, leaving
            // lastRegister as it was.
            if (this.quickPassRequest) {
                this.quickPassRequest = false;
                this.MtcRegisterListRequestTimeOut.Enabled = false;
                this.LoadRegisterList?.Invoke(list);
                this.registersLoaded = true;
            } else {
                // The normal path is taken once per load; lists arriving after registersLoaded is
                // set are dropped.
                if (!this.registersLoaded) {
                    if (list.Count > 0) {
                        // Newest first, so element 0 becomes lastRegister; for example 08:00,
                        // 12:30 and 09:15 give 12:30. An empty list leaves lastRegister unchanged.
                        list = list.OrderByDescending(p => p.Date).ToList();
                        this.lastRegister = list.ElementAt(0);
                    }

                    this.LoadRegisterList?.Invoke(list);
                    this.registersLoaded = true;

                    // The device list is requested only after the registers load, chaining the two
                    // loads.
                    var request = new TermRequest {
                        RequestType = RequestType.DeviceList
                    };
                    this.ClientController.SendRequest(request);
                }
            } 
		}

		/// <summary>
		/// Handles MTC client controller last register arrived.
		/// </summary>
		/// <param name="person">Person.</param>
		protected virtual void ClientController_LastRegisterArrived(Person person) {
            if (this.ClientController != null) {
                // Each arrival replaces lastRegister and is added to the view; the first one after
                // an empty list or a day change is new to the view too.
                if (this.lastRegister != null) {
                    this.lastRegister = person;
                    this.AddLastRegister?.Invoke(person);
                } else {
                    this.lastRegister = person;
                    this.AddLastRegister?.Invoke(person);
                }
            }
		}

		/// <summary>
		/// Handles MTC Register List request time out elapsed.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event.</param>
		protected virtual void MtcRegisterListRequestTimeOut_Elapsed(Object sender, ElapsedEventArgs e) {
			// Fires once, 5 s after QuickPassChange, unless a quick-pass list came first, and lets
			// polling resume; quickPassRequest stays set, so a later list still takes the
			// quick-pass path.
			this.MtcRegisterListRequestTimeOut.Enabled = false;
			this.registersLoaded = true;
		}

		/// <summary>
		/// Solicitud periódica de registros.
		/// </summary>
		protected virtual void MtcRegisterRequestTimer_Elapsed(Object sender, ElapsedEventArgs e) {

		}

		/// <summary>
		/// Reconeccion con el servidor/service.
		/// </summary>
		protected virtual void MtcReconnectionTimer_Elapsed(Object sender, ElapsedEventArgs e) {
			// Retries Connect every 3 s; the first tick that finds a connection turns the timer
			// off.
			if (!this.ClientController.Connected) {
				this.ClientController.Connect();
			} else {
				this.MtcReconnectionTimer.Enabled = false;
			}
		}

		/// <summary>
		/// Timer de intervalo para consultar el estado del servicio Kiosko Local y del USB.
		/// </summary>
		private void MtcLocalStatusTimer_Elapsed(Object sender, ElapsedEventArgs e) {
            // Skipped entirely while standUpProcess is set, so no status is reported then.
            if (this.standUpProcess)
                return;

			if (Utils.CheckLocalServiceStatus().Equals(ServiceControllerStatus.Running)) {
				// Join blocks the timer thread until the query ends; with AutoReset left on, a
				// query longer than 2 s lets the next tick start alongside it.
				var thread = new Thread(this.GetLocalStatusTh);
				thread.Start();
				thread.Join();
			} else {
				// no está andando informar al display
				this.LocalStatusChange?.Invoke(LocServSt.stopped, LocDevPortSt.disconnected);
            }
        }

		private void GetLocalStatusTh() {
            var currentLocalStatus = this.dataController.GetLocalStatus();

            // CurLocalStatus is updated only on success, so a failed query leaves the last good
            // value in place while the view is told disconnected.
            if (currentLocalStatus != null) {
                this.CurLocalStatus = currentLocalStatus;   // establece el estado local para las comparaciones de seguridad durante el standup.
                                                            // informa a la vista los estados local
                this.LocalStatusChange?.Invoke(currentLocalStatus.LocServStatus, currentLocalStatus.LocDevPortStatus);
            } else {
                this.LocalStatusChange?.Invoke(LocServSt.disconnected, LocDevPortSt.disconnected);
            }
		}


		/// <summary>
		/// Overridden by each terminal; the base version does nothing.
		/// </summary>
		public virtual void LoadTodayRegisters() { }

        /// <summary>
		/// Maneja la conexión del cliente MTC.
		/// </summary>
		private void ClientController_ClientConnected() {
			this.ClientConnected?.Invoke();
		}

		/// <summary>
		/// Maneja la desconexión del cliente MTC.
		/// </summary>
		private void ClientController_ClientDisconnected() {
			// A disconnect in any other state neither notifies the view nor starts reconnection.
			if (this.ClientController.State.Equals(fenrilio.mtc.core.enums.ServiceState.Started)) {
				this.ClientDisconnected?.Invoke();
				this.MtcReconnectionTimer.Start();
			}
		}

		/// <summary>
		/// Limpia la lista de últimos registros.
		/// </summary>
		protected void Clear() {
			// Clear, Add and LoadList only raise their events, and with no subscriber they do
			// nothing.
			this.ClearRegister?.Invoke();
		}

		/// <summary>
		/// Agrega un nuevo registro.
		/// </summary>
		/// <param name="person">Person.</param>
		protected void Add(Person person) {
			this.AddLastRegister?.Invoke(person);
		}

		/// <summary>
		/// Carga una lista de registros.
		/// </summary>
		/// <param name="list">List.</param>
		protected void LoadList(List<Person> list) {
			this.LoadRegisterList?.Invoke(list);
		}

        public void QuickPassChange(bool succeed) {
            // The flags and the timeout are set before the load so that a reply to it is handled
            // as a quick pass.
            this.registersLoaded = false;
            this.quickPassRequest = true;
            this.MtcRegisterListRequestTimeOut.Start();
            this.LoadTodayRegisters();
        }

		/// <summary>
		/// Arranca el controlador MTC Client.
		/// </summary>
		public void StartClientController() {
			// The null checks make Start and Stop no-ops before Initialize.
			if (this.ClientController != null) {
                this.ClientController.Start();
            }
        }		    

		/// <summary>
		/// Detiene el controlador MTC Client.
		/// </summary>
		public void StopClientController() {
            if (this.ClientController != null) {
                this.ClientController.Stop();
            }
		}

		/// <summary>
		/// Sincroniza el Kiosko con el Service/Server.
		/// </summary>
		public virtual void SyncDevice() {

		}

        /// <summary>
        /// Actualiza el staff de los ultimos registros.
        /// </summary>
		public void UpdateStaff() {
			// solicitar lista de trabajadores al servicio kiosko /data controller 
			var request = new TermRequest { RequestType = RequestType.StaffSync };
			// Sends StaffSync only; no list is reloaded here, and before Initialize nothing is
			// sent.
			this.ClientController?.SendRequest(request);
		}
	}
}
