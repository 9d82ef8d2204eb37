/*
 * Sends a quick-pass registration for a visitor without a card (name, document, visit reason) for
 * a device chosen from a combo box, then waits about 17 seconds for the answer. The constructor
 * subscribes to the controller's QuickPassResultArrived event, and Window_Closed unsubscribes and
 * stops the timer. After a request is sent, a 500 ms timer advances a progress bar while results
 * set changeSucceed. When the bar passes 100% the outcome is reported through QuickPassChange and
 * the form resets. Exiting through the menu stores the chosen device's serial number in
 * configuration.xml, and loading preselects it next time.
 */
using fenrilio.mtc.admin;
using fenrilio.mtc.core;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.terminal;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using fenrilio.mtc.adm.views.custom;
using fenrilio.mtc.core.controllers.tcp.enums;

namespace fenrilio.mtc.adm.views
{
    /// <summary>
    /// Lógica de interacción para Guest.xaml
    /// </summary>
    public partial class Guest : Window
    {
        #region Events

        /// <summary>
        /// Raised once per request, when the progress bar runs out, carrying whether a successful
        /// result arrived in the meantime. A success does not end the wait early.
        /// </summary>
        public event Action<bool> QuickPassChange;

        #endregion

        #region Delegates
        /// <summary>
        /// Signature used to marshal ClientController_QuickPassResultArrived onto the UI thread.
        /// </summary>
        private delegate void ParametrizedMethodInvokerQuickPassResult(bool succeed);

        #endregion

        #region Private Attributes

        private List<Device> deviceList;
        private TerminalController clientController;
        private System.Timers.Timer MtcProgressTimeOutTimer;
        /// <summary>
        /// Elapsed milliseconds since the request, advanced by 500 on each tick.
        /// </summary>
        private double toValue;
        private Configuration configuration;
        /// <summary>
        /// Serial number of the preferred device, seeded from the configuration and updated on
        /// exit.
        /// </summary>
        private int lastDeviceSelected;
        /// <summary>
        /// Latched true by any successful result and cleared only by resetProgress.
        /// </summary>
        private bool changeSucceed;

        #endregion

        #region Ctor & Initialize

        public Guest(List<Device> deviceList, TerminalController clientController)
        {
            this.deviceList = deviceList;
            this.clientController = clientController;
            // Removed again in Window_Closed; otherwise the controller would keep invoking this
            // handler after the window closes.
            this.clientController.QuickPassResultArrived += ClientController_QuickPassResultArrived;
            InitializeComponent();
            Initialize();
        }

        private void Initialize()
        {
            MtcProgressTimeOutTimer = new System.Timers.Timer();
            // Must match the 500 added per tick in the Elapsed handler; changing only one of them
            // changes the real timeout.
            MtcProgressTimeOutTimer.Interval = 500;
            MtcProgressTimeOutTimer.Elapsed += MtcProgressTimeOutTimer_Elapsed;
            configuration = Configuration.Read();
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

        #endregion

        #region Window events

        // mouse events
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
            e.Handled = true;
        }
        // menu item
        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            setLastDeviceselected();
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops further ticks from marshalling onto a closed window.
            MtcProgressTimeOutTimer.Enabled = false;
            clientController.QuickPassResultArrived -= ClientController_QuickPassResultArrived;
        }

        private void setLastDeviceselected()
        {
            try
            {
                string fullFilename = Path.Combine(fenrilio.mtc.core.Utils.ConfigurationPath, "configuration.xml");
                string selected = cboDevices.Text;
                if (!string.IsNullOrEmpty(selected))
                {
                    // Finds the device by rebuilding the same "Description (SerialNumber)" label
                    // that loadDeviceList shows. If nothing matches, the previous serial number is
                    // kept and written again.
                    foreach (Device item in deviceList)
                    {
                        if (string.Format("{0} ({1})", item.Description, item.SerialNumber) == selected)
                        {
                            lastDeviceSelected = item.SerialNumber;
                            break;
                        }
                    }
                }
                configuration.DeviceConfig.LastQuickPassSelected = lastDeviceSelected;
                // The result of Generate is not checked; only exceptions are logged.
                Configuration.Generate(fullFilename, configuration);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: QuickPass. setLastDeviceselected.", ex);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            loadDeviceList();
        }

        private void loadDeviceList()
        {
            // An empty list leaves the combo empty, and OK then reports that a device must be
            // selected.
            if (deviceList.Count > 0)
            {
                foreach (Device item in deviceList)
                {
                    string device = string.Format("{0} ({1})", item.Description, item.SerialNumber);
                    cboDevices.Items.Add(device);
                    // If several devices share the remembered serial number, the last one added
                    // ends up selected.
                    if (item.SerialNumber == lastDeviceSelected)
                    {
                        cboDevices.SelectedIndex = cboDevices.Items.Count - 1;
                    }
                }
                // Falls back to the first device when the remembered serial number is not in the
                // list.
                if (deviceList.FirstOrDefault(d => d.SerialNumber == lastDeviceSelected) == null)
                {
                    cboDevices.SelectedIndex = 0;
                }
            }
        }

        private bool Validate()
        {
            // Only the document is checked, and it must be digits only. Name and visit reason may
            // be empty.
            if (string.IsNullOrEmpty(txtDoc.Text))
            {
                MtcMessageBox.Show("Debe ingresar un documento.", MsgType.Error);
                return false;
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(txtDoc.Text, @"^\d+$"))
            {
                MtcMessageBox.Show("Debe ingresar un documento válido.", MsgType.Error);
                return false;
            }
            return true;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (Validate())
            {
                string selected = cboDevices.Text;
                if (!string.IsNullOrEmpty(selected))
                {
                    // Looks the device up by its displayed label; if two devices share a label,
                    // the first one wins.
                    Device device = deviceList.FirstOrDefault(d => string.Format("{0} ({1})", d.Description, d.SerialNumber).Equals(selected));
                    if (device != null)
                    {
                        QuickPassInfo info = new QuickPassInfo()
                        {
                            Device = device,
                            Name = txtName.Text,
                            Document = txtDoc.Text,
                            VisitReason = txtMot.Text,
                            RegType = RegisterType.NoCard,
                        };
                        TermRequestParametrized<QuickPassInfo> request = new TermRequestParametrized<QuickPassInfo>
                        {
                            RequestType = RequestType.QuickPass,
                            Argument = info
                        };
                        clientController?.SendRequest(request);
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
                // OK stays disabled until the bar finishes, so a second request cannot be sent
                // while one is pending.
                resetProgress();
                btnOk.IsEnabled = false;
                MtcProgressTimeOutTimer.Start();
            }
        }
        private void MtcProgressTimeOutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<object, System.Timers.ElapsedEventArgs>(MtcProgressTimeOutTimer_Elapsed),
                    new object[] { sender, e });
            }
            else
            {
                // 17 segundos
                toValue += 500;
                // Example: after 34 ticks toValue is 17000 and progress is exactly 100, which is
                // not over 100. The 35th tick gives 17500, about 102.9, so the wait ends after
                // about 17.5 seconds.
                double progress = (toValue * 100) / 17000;
                if (progress > 100)
                {
                    MtcProgressTimeOutTimer.Enabled = false;
                    // The error message appears only without a success, but QuickPassChange is
                    // raised either way.
                    if (!changeSucceed) MtcMessageBox.Show("Ocurrió un error en el proceso, inténtelo nuevamente.", MsgType.Error);
                    QuickPassChange?.Invoke(changeSucceed);
                    resetProgress();
                }
                else
                {
                    pgProgress.Value = progress;
                    pgProgress.Refresh();
                }
            }
        }

        private void ClientController_QuickPassResultArrived(bool succeed)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ParametrizedMethodInvokerQuickPassResult(ClientController_QuickPassResultArrived),
                    new object[] { succeed });
            }
            else
            {
                // False results are ignored, so a failure cannot cancel an earlier success, and a
                // failed request is only reported when the timeout ends.
                if (succeed)
                {
                    changeSucceed = true;
                }
            }
        }

        #endregion
    }
}
