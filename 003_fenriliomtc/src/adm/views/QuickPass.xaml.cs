/*
 * A WPF dialog where the user picks a device and enters a numeric document. It then sends a
 * QuickPass request through the terminal controller and runs a 16-second progress bar while it
 * waits for the answer. The controller's QuickPassResultArrived event only sets a success flag.
 * The 500 ms timer advances the bar, and once the bar passes 100 percent it reports that flag
 * through QuickPassChange and resets the form. The last chosen device's serial number is loaded
 * from configuration on open and saved back when the dialog is closed from its menu.
 */
using fenrilio.mtc.admin;
using fenrilio.mtc.adm.views.custom;
using fenrilio.mtc.core;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.controllers.terminal;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace fenrilio.mtc.adm.views
{
    /// <summary>
    /// Lógica de interacción para QuickPass.xaml
    /// </summary>
    public partial class QuickPass : Window
    {
        /// <summary>
        /// Raised once per request, only when the wait ends, with true only if a successful result
        /// arrived during that wait.
        /// </summary>
        public event Action<bool> QuickPassChange;

        private List<Device> deviceList;
        private TerminalController clientController;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler has to
        /// marshal to the Dispatcher before touching controls.
        /// </summary>
        System.Timers.Timer MtcProgressTimeOutTimer;
        /// <summary>
        /// Milliseconds elapsed since the current request was sent, growing by 500 per tick.
        /// </summary>
        double toValue;

        private core.configuration.Configuration configuration;
        /// <summary>
        /// Serial number of the device to preselect in the combo box.
        /// </summary>
        private int lastDeviceSelected;

        /// <summary>
        /// Set by the result event and read only when the wait times out.
        /// </summary>
        private bool changeSucceed;

        public QuickPass(List<Device> deviceList, TerminalController clientController)
        {
            this.deviceList = deviceList;
            this.clientController = clientController;
            // The handler is removed in Window_Closed, so the controller stops calling into this
            // window after it closes.
            this.clientController.QuickPassResultArrived += ClientController_QuickPassResultArrived;

            InitializeComponent();

            // Initialize calls resetProgress, which uses pgProgress and btnOk, so it must run
            // after InitializeComponent has created them.
            Initialize();
        }

        private void Initialize()
        {
            //progress
            MtcProgressTimeOutTimer = new System.Timers.Timer();
            // This interval must match the 500 added to toValue per tick, otherwise the bar and
            // the timeout drift apart.
            MtcProgressTimeOutTimer.Interval = 500;
            MtcProgressTimeOutTimer.Elapsed += MtcProgressTimeOutTimer_Elapsed;

            //configuration
            configuration = core.configuration.Configuration.Read();
            lastDeviceSelected = configuration.DeviceConfig.LastQuickPassSelected;

            resetProgress();
        }

        private void resetProgress()
        {
            changeSucceed = false;

            pgProgress.Value = 0;
            toValue = 0;

            btnOk.IsEnabled = true;

            pgProgress.Refresh();
            btnOk.Refresh();
        }

        #region eventos QuickPass
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, so other buttons only mark the
            // event handled.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }

            e.Handled = true;
        }

        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            // Only this exit path saves the selection; Window_Closed does not.
            setLastDeviceselected();

            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops further ticks so Elapsed doesn't update controls of a closed window.
            MtcProgressTimeOutTimer.Enabled = false;
            clientController.QuickPassResultArrived -= ClientController_QuickPassResultArrived;
        }

        /// <summary>
        /// Guardamos último dispositivo seleccionado.
        /// </summary>
        private void setLastDeviceselected()
        {
            try
            {
                string path = System.IO.Path.Combine(fenrilio.mtc.core.Utils.ConfigurationPath, "configuration.xml");

                //capturar ultimo seleccionado
                string selected = cboDevices.Text;
                // If the text is empty or matches no device, the previously loaded serial number
                // is saved unchanged.
                if (!string.IsNullOrEmpty(selected))
                {
                    foreach (var d in deviceList)
                    {
                        // Matching depends on the same "Description (Serial)" text built in
                        // loadDeviceList; if two devices give the same text, the first one wins.
                        if (string.Format("{0} ({1})", d.Description, d.SerialNumber) == selected)
                        {
                            lastDeviceSelected = d.SerialNumber;
                            break;
                        }
                    }
                }

                //configuration
                configuration.DeviceConfig.LastQuickPassSelected = lastDeviceSelected;

                // Any failure here is logged and swallowed, so the window still closes.
                core.configuration.Configuration.Generate(path, configuration);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: QuickPass. setLastDeviceselected.", ex);
            }

        }

        #endregion

        #region eventos controles

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
           loadDeviceList();
        }

        /// <summary>
        /// Carga de lista de dispositivos.
        /// </summary>
        private void loadDeviceList()
        {
            // An empty list leaves the combo box empty, and btnOk_Click then reports that no
            // device is selected.
            if (deviceList.Count > 0)
            {
                foreach (var d in deviceList)
                {
                    string description = string.Format("{0} ({1})", d.Description, d.SerialNumber);
                    cboDevices.Items.Add(description);

                    // If several devices share the saved serial number, the last one added stays
                    // selected.
                    if (d.SerialNumber == lastDeviceSelected)
                    {
                        cboDevices.SelectedIndex = cboDevices.Items.Count - 1;
                    }
                }

                //si no se seleccionó uno, seleccionamos el primero.
                if (deviceList.FirstOrDefault(d => d.SerialNumber == lastDeviceSelected) == null)
                {
                    // Used when no device has the saved serial number, for example on first use or
                    // after that device is removed.
                    cboDevices.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Validación de entradas.
        /// </summary>
        /// <returns></returns>
        private bool Validate()
        {
            if (string.IsNullOrEmpty(txtDoc.Text))
            {
                MtcMessageBox.Show("Debe ingresar un documento.", MsgType.Error);
                return false;
            }

            // Requires one or more digits and nothing else; "12345678" passes, while "12.345.678"
            // or " 123" fail. In .NET, \d also accepts non-ASCII decimal digits.
            var reg = new Regex(@"^\d+$"); //Cadena numérica
            if (!reg.IsMatch(txtDoc.Text))
            {
                MtcMessageBox.Show("Debe ingresar un documento válido.", MsgType.Error);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Click en Ok.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (Validate())
            {
                //Seleccionar device seleccionado y enviar comando de colocar QuickPass.
                string selected = cboDevices.Text;
                if (!string.IsNullOrEmpty(selected))
                {
                    // The device is found again by its display text, since the combo box holds
                    // only strings.
                    Device device = deviceList.FirstOrDefault(d => string.Format("{0} ({1})", d.Description, d.SerialNumber).Equals(selected));
                    if (device != null)
                    {
                        QuickPassInfo qpInfo = new QuickPassInfo()
                        {
                            Device = device,
                            Document = txtDoc.Text,
                            RegType = RegisterType.NoCard,
                        };

                        TermRequestParametrized<QuickPassInfo> requestParam = new TermRequestParametrized<QuickPassInfo>()
                        {
                            RequestType = fenrilio.mtc.core.controllers.tcp.enums.RequestType.QuickPass,
                            Argument = qpInfo,
                        };

                        // The send does not wait for a reply; the answer comes back through
                        // QuickPassResultArrived and is picked up when the timer expires.
                        clientController?.SendRequest(requestParam);
                    }
                    else
                    {
                        MtcMessageBox.Show("Debe seleccionar un dispositivo válido.", MsgType.Error);
                        return;
                    }
                }
                else
                {
                    MtcMessageBox.Show("Debe seleccionar un dispositivo.", MsgType.Error);
                    return;
                }

                //Preparar progreso
                resetProgress();

                btnOk.IsEnabled = false;
                MtcProgressTimeOutTimer.Enabled = true;
                MtcProgressTimeOutTimer.Start();
            }
        }

        /// <summary>
        /// Timeout para el progress.
        /// </summary>
        private void MtcProgressTimeOutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // Invoke runs the handler again on the UI thread and blocks the timer thread until
                // it finishes.
                this.Dispatcher.Invoke(new Action<object, System.Timers.ElapsedEventArgs>(MtcProgressTimeOutTimer_Elapsed), new object[] { sender, e });
            }
            else
            {
                toValue += 500; // 500 milisegundos
                // After 32 ticks toValue is 16000 and actual is exactly 100, which is not above
                // 100, so the bar is simply full. Tick 33 gives 16500 and 103.125, which ends the
                // wait, so each request takes about 16.5 seconds.
                double actual = (toValue * 100) / (TimeSpan.FromSeconds(16).TotalMilliseconds); //16 segundos.

                if (actual > 100)
                {
                    // The timer is stopped first so no more ticks run during the message or the
                    // reset.
                    MtcProgressTimeOutTimer.Enabled = false;

                    //Si no se produjo el evento.
                    if (!changeSucceed)
                    {
                        MtcMessageBox.Show("Ocurrió un error en el proceso, inténtelo nuevamente.", MsgType.Error);
                    }

                    // A success is never reported early; even a fast success waits for the full
                    // timeout.
                    QuickPassChange?.Invoke(changeSucceed);
                    resetProgress();
                }
                else
                {
                    pgProgress.Value = actual;
                    pgProgress.Refresh();
                }
            }
        }

        /// <summary>
        /// Evento del controlador de cliente por el cual se responde por el cambio de quickpass.
        /// </summary>
        private void ClientController_QuickPassResultArrived(bool succeed)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // Invoke blocks the controller's thread until the flag has been set on the UI
                // thread.
                this.Dispatcher.Invoke(new ParametrizedMethodInvokerQuickPassResult(ClientController_QuickPassResultArrived), new object[] { succeed });
            }
            else
            {
                // A false result does not clear an earlier true; a failure only appears as the
                // generic error message at timeout.
                if (succeed)
                {
                    changeSucceed = true;
                }
            }
        }

        //Delegado de métodos.
        private delegate void ParametrizedMethodInvokerQuickPassResult(bool succeed);

        #endregion
    }
}
