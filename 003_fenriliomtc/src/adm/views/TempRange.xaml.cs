/*
 * Lets an operator pick a device from a grid, edit its minimum and maximum temperature thresholds
 * as whole degrees plus one decimal digit, and send the change through the terminal controller.
 * Devices come from the data controller, and their thresholds are cut to one decimal with a comma
 * before display. Saving validates the inputs, marks the window busy, sends a threshold sync
 * request and starts a half-second timer that drives the progress bar. A success result stops the
 * timer and reloads the grid; otherwise the timer ends the wait after about ten seconds. Timer
 * ticks and result events are marshaled onto the UI thread through the dispatcher.
 */
using fenrilio.mtc.admin;
using fenrilio.mtc.adm.views.custom;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.terminal;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using fenrilio.mtc.core.controllers.tcp.server.model;
using System.Text.RegularExpressions;

namespace fenrilio.mtc.adm.views
{
    /// <summary>
    /// Interaction logic for TempRange.xaml
    /// </summary>
    public partial class TempRange : Window
    {
        /// <summary>
        /// Accepts only 27 to 32 as the whole-degree part of the minimum; with the one-digit
        /// decimal pattern, the minimum can be 27.0 to 32.9.
        /// </summary>
        private const string MIN_TEMP_REGEX_PATTERN = @"^(2[7-9]|3[0-2])$";
        /// <summary>
        /// Accepts only 37 to 39 as the maximum's whole degrees; Validate also requires at least
        /// 37.5.
        /// </summary>
        private const string MAX_TEMP_REGEX_PATTERN = @"^(3[7-9])$";
        /// <summary>
        /// Exactly one digit, so thresholds carry a single decimal place.
        /// </summary>
        private const string TEMP_DEC_REGEX_PATTERN = @"^([0-9])$";
        /// <summary>
        /// Ticks every 500 ms while a save is pending; it both animates the progress bar and
        /// enforces the timeout.
        /// </summary>
        private System.Timers.Timer MtcProgressTimeOutTimer;
        /// <summary>
        /// Milliseconds counted since the current save started, accumulated by the timer handler.
        /// </summary>
        private double toValue;
        private List<core.controllers.data.model.Device> devices;
        private TerminalController clientController;
        private DataController dataController;
        /// <summary>
        /// True from a save until a success result or the timeout; while set, Validate rejects
        /// saves and btnEdit_Click does nothing.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Lets the timeout handler tell whether a success result arrived before it gives up.
        /// </summary>
        private bool changeSucceed;

        /// <summary>
        /// Matches the result handler's signature so that handler can re-invoke itself through the
        /// dispatcher.
        /// </summary>
        delegate void ParametrizedMethodInvokerThresHoldChangeResult(bool succeed);

        public TempRange(TerminalController clientController)
        {            
            InitializeComponent();
            this.clientController = clientController;
            // Unsubscribed in Window_Closed so the controller stops calling into a closed window.
            this.clientController.ThresHoldChangeResultArrived += ClientController_ThresHoldChangeResultArrived;
            Initialize();
        }
        private void Initialize()
        {
            dataController = new DataController();
            devices = new List<core.controllers.data.model.Device>();
            txtSerialNum.IsEnabled = false;
            MtcProgressTimeOutTimer = new System.Timers.Timer();
            // Must match the 500 added per tick in the elapsed handler, which assumes half-second
            // steps.
            MtcProgressTimeOutTimer.Interval = 500;
            MtcProgressTimeOutTimer.Elapsed += MtcProgressTimeOutTimer_Elapsed;
            resetProgress();
        }

        

        private void resetProgress()
        {
            toValue = 0;
            pgProgress.Value = 0;
            pgProgress.Refresh();
        }

        //Drag del form
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored here.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
            e.Handled = true;
        }

        //Menu salir
        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            MtcProgressTimeOutTimer.Enabled = false;
            this.clientController.ThresHoldChangeResultArrived -= ClientController_ThresHoldChangeResultArrived;
        }

        //Guardar temp
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Validate also returns false while a save is pending, so a second click does nothing
            // until the first finishes or times out.
            if (!Validate())
            {
                return;
            }
            isBusy = true;
            changeSucceed = false;
            // The serial box is disabled and only filled by btnEdit_Click; the temperature boxes
            // are empty until then too, so Validate rejects the save before this conversion can
            // see an empty box.
            int serial = Convert.ToInt32(txtSerialNum.Text);

            // Joins the parts with a period, e.g. "28" and "5" become "28.5", although the grid
            // shows comma-separated values.
            string tempMin = string.Format("{0}.{1}", txtTempMin.Text, txtTempMinDec.Text);
            string tempMax = string.Format("{0}.{1}", txtTempMax.Text, txtTempMaxDec.Text);

            // Changes the device object held in the list, which is also the grid's source, before
            // the request is sent.
            var updatedDevice = devices.FirstOrDefault(d => d.SerialNumber.Equals(int.Parse(txtSerialNum.Text)));
            updatedDevice.TempMin = tempMin;
            updatedDevice.TempMax = tempMax;

            ThresholdInfo info = new ThresholdInfo();
            info.Device = updatedDevice;

            TermRequestParametrized<ThresholdInfo> req = new TermRequestParametrized<ThresholdInfo>();
            req.RequestType = RequestType.TempThresHoldSync;
            req.Argument = info;
            // The outcome arrives later through ThresHoldChangeResultArrived; the timer started
            // below bounds how long the window waits.
            clientController?.SendRequest<ThresholdInfo>(req);

            // Clears leftover progress so the bar starts from zero for this request.
            resetProgress();
            MtcProgressTimeOutTimer.Enabled = true;
            MtcProgressTimeOutTimer.Start();

        }

        //Editar temp
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy)
            {
                return;
            }
            try
            {
                // With no row selected the click does nothing.
                if (DataGrid.SelectedIndex != -1)
                {
                    txtSerialNum.Text = System.Convert.ToString(((fenrilio.mtc.core.controllers.data.model.Device)DataGrid.Items[DataGrid.SelectedIndex]).SerialNumber);
                    string tempMin = ((fenrilio.mtc.core.controllers.data.model.Device)DataGrid.Items[DataGrid.SelectedIndex]).TempMin;
                    string tempMax = ((fenrilio.mtc.core.controllers.data.model.Device)DataGrid.Items[DataGrid.SelectedIndex]).TempMax;

                    // Normalizes either separator so a single split works, e.g. "37.5" and "37,5"
                    // both give "37" and "5".
                    tempMin = tempMin.Replace(".", ",");
                    tempMax = tempMax.Replace(".", ",");

                    string[] opt = tempMin.Split(',');
                    txtTempMin.Text = opt[0];
                    // Keeps only the first decimal digit; a value with no decimal part throws here
                    // and is caught and logged below.
                    txtTempMinDec.Text = opt[1].Substring(0, 1);

                    opt = tempMax.Split(',');
                    txtTempMax.Text = opt[0];
                    txtTempMaxDec.Text = opt[1].Substring(0, 1);

                    // Enables the temperature boxes only once they hold the selected device's
                    // values.
                    enableInput(true);
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: TempRange Form. btnEdit_Click. ", ex);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            enableInput(false);
            loadDevices();
        }

        private void ClientController_ThresHoldChangeResultArrived(bool succeed)
        {
            // Result events may arrive on another thread; Invoke re-runs this handler
            // synchronously on the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ParametrizedMethodInvokerThresHoldChangeResult(ClientController_ThresHoldChangeResultArrived), new object[] { succeed });
                return;
            }
            //show a message
            if (succeed)
            {
                MtcProgressTimeOutTimer.Enabled = false;
                changeSucceed = true;
                resetProgress();
                MtcMessageBox.Show("El dispositivo se configuró correctamente", custom.MsgType.Info);
                // Reloading clears and disables the inputs, leaving no device open for editing.
                loadDevices();
                isBusy = false;
            }
        }

        private void loadDevices()
        {
            txtSerialNum.Text = "";
            txtTempMin.Text = "";
            txtTempMinDec.Text = "";
            txtTempMax.Text = "";
            txtTempMaxDec.Text = "";
            enableInput(false);
            
            devices.Clear();
            //Cargo la nueva configuración
            devices = dataController.GetDeviceList();

            foreach (core.controllers.data.model.Device d in devices)
            {
                try
                {
                    // Truncates to one decimal with a comma, e.g. "37.56" becomes "37,5" and
                    // "28,0" stays "28,0".
                    string[] opt = d.TempMin.Replace(".", ",").Split(',');
                    d.TempMin = $"{opt[0]},{opt[1].Substring(0, 1)}";
                    opt = d.TempMax.Replace(".", ",").Split(',');
                    d.TempMax = $"{opt[0]},{opt[1].Substring(0, 1)}";
                }
                catch
                {
                    //valores por defecto si no se pudo interpretar la configuración del dispositivo
                    d.TempMax = "37,5";
                    // Reached when either threshold lacks a decimal part or is null; both values
                    // are then set to the defaults, even one that parsed.
                    d.TempMin = "28,0";
                }
            }

            // Points the grid at the freshly loaded list, so values written in btnSave_Click are
            // replaced by stored data.
            DataGrid.ItemsSource = devices;
            CollectionViewSource.GetDefaultView(DataGrid.ItemsSource).Refresh();
        }

        private bool Validate()
        {
            // The es-AR culture uses a comma as decimal separator, which the Convert.ToDecimal
            // calls below rely on; it stays set on the UI thread afterwards.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");
            if (isBusy)
            {
                return false;
            }
            // Each failing check shows its own error, so one click can show several messages
            // before returning false.
            bool result = true;
            string decRegex = TEMP_DEC_REGEX_PATTERN;


            //------------TEMPERATURES VALIDATION-------------------------
            string pattern = MIN_TEMP_REGEX_PATTERN;            
            var valid = Regex.IsMatch(txtTempMin.Text, pattern);
            valid = valid && Regex.IsMatch(txtTempMinDec.Text, decRegex);
            if (!valid)
            {
                MtcMessageBox.Show("El límite mínimo de temperatura no es válido (admisible 27 ºC a 32 ºC)",
                    MsgType.Error);
                result = false;
            }
            pattern = MAX_TEMP_REGEX_PATTERN;            
            valid = Regex.IsMatch(txtTempMax.Text, pattern);
            valid = valid && Regex.IsMatch(txtTempMaxDec.Text, decRegex);
            if(valid)
            {
                // E.g. "37" and "4" give 37.4, which matches the patterns but fails the 37.5 lower
                // bound.
                decimal tmax = Convert.ToDecimal($"{txtTempMax.Text},{txtTempMaxDec.Text}");
                valid = tmax >= 37.5m;
            }
            if (!valid)
            {
                MtcMessageBox.Show("El límite máximo de temperatura no es válido (admisible 37,5 ºC a 39 ºC)", MsgType.Error);
                result = false;
            }
            // Runs only when both earlier checks passed, so both strings below are well-formed
            // decimals.
            if(valid && result)
            {
                //puede ser su valor en rango, verificar que sea superior a la temp min.
                string tmin = $"{txtTempMin.Text},{txtTempMinDec.Text}";
                string tmax = $"{txtTempMax.Text},{txtTempMaxDec.Text}";
                decimal min = Convert.ToDecimal(tmin);
                valid = Convert.ToDecimal(tmax) > min;
                if(!valid)
                {
                    MtcMessageBox.Show("El límite máximo de temperatura debe ser superior al límite mínimo", MsgType.Error);
                    result = false;
                }
            }
            
            
            return result;
        }

        private void MtcProgressTimeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so the tick is
                // replayed on the UI thread before touching controls or state.
                this.Dispatcher.Invoke(new Action<object, ElapsedEventArgs>(MtcProgressTimeOutTimer_Elapsed), new object[] { sender, e });
                return;
            }
            toValue += 500; //medio segundo
            // Maps elapsed time onto 0 to 100 over 10 seconds, e.g. 500 ms gives 5; 10000 gives
            // exactly 100, so the timeout fires on the next tick at 10500 ms.
            double newPgValue = toValue * 100 / 10000; //10 segundos
            if(newPgValue > 100)
            {
                isBusy = false;
                MtcProgressTimeOutTimer.Enabled = false;
                resetProgress();              
                // No error is shown if a success result was already recorded.
                if (!changeSucceed)
                {
                    MtcMessageBox.Show("Ocurrió un error en el proceso, inténtelo nuevamente", MsgType.Error);
                }
                return;
            }

            pgProgress.Value = newPgValue;
            pgProgress.Refresh();            
        }
        /// <summary>
        /// Toggles only the temperature boxes; the serial box stays disabled from Initialize.
        /// </summary>
        private void enableInput(bool enabled)
        {
            txtTempMin.IsEnabled = enabled;
            txtTempMinDec.IsEnabled = enabled;
            txtTempMax.IsEnabled = enabled;
            txtTempMaxDec.IsEnabled = enabled;
        }
    }
}
