/*
 * Edits the device serial port, hub host and port, and terminal TCP port stored in
 * configuration.xml through a WPF dialog. The constructor reads the configuration, adapts the
 * layout to standalone mode and remembers the current values; Window_Loaded then fills the port
 * list and text boxes. btnOk_Click validates the form, writes the new values and records whether
 * any of them differ from the remembered ones. Closing through the exit menu raises
 * ReconnectionRequired only when that flag is set. In standalone mode the terminal port comes from
 * txtTermPortLocal, in other modes from txtTermPort.
 */
using fenrilio.mtc.admin;
using fenrilio.mtc.adm.views.custom;
using fenrilio.mtc.core;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.service.enums;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace fenrilio.mtc.adm.views
{
    /// <summary>
    /// Lógica de interacción para ConfigDevice.xaml
    /// </summary>
    public partial class ConfigDevice : Window
    {
        #region Events

        /// <summary>
        /// Raised only by the exit menu handler, and only when hasChanged is true.
        /// </summary>
        public event Action ReconnectionRequired;

        #endregion

        #region Private attributes

        /// <summary>
        /// Baseline values taken once in Initialize and compared with the saved values in
        /// btnOk_Click. They are never updated after a save, so every later save is compared with
        /// the values the dialog opened with.
        /// </summary>
        private string curDevicePort;
        private string curHost;
        private int curHostPort;
        private int curTermPort;
        /// <summary>
        /// Recomputed on each successful save, so saving changes and then saving the original
        /// values again sets it back to false.
        /// </summary>
        private bool hasChanged;

        #endregion

        #region Ctor and Initialize

        public ConfigDevice()
        {
            InitializeComponent();
            hasChanged = false;
            Initialize();
        }

        private void Initialize()
        {
            Configuration c = Configuration.Read();
            // Standalone mode hides the hub and terminal panels and shows the local terminal port
            // box instead. It also shrinks the card and the window to fit the shorter form.
            if (c.ServiceMode == (int)ConnectionMode.Standalone)
            {
                SetControlVisibility(spHub, Visibility.Hidden);
                SetControlVisibility(spTerminal, Visibility.Hidden);
                SetControlVisibility(gTermPortLocal, Visibility.Visible);
                main_card.Height = 160;
                Height = 264;
            }
            //
            curDevicePort = c.DeviceConfig.DevicePort;
            curHost = c.ServerConfig.Host;
            curHostPort = c.ServerConfig.TcpPort;
            curTermPort = c.TerminalConfig.TcpPort;
        }
       
        #endregion

        #region Window events

        // mouse events
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the left button anywhere in the window drags it. The event is marked
            // handled either way.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
            e.Handled = true;
        }
        // menu item
        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            // forzar nuevamente la lectura del archivo de configuración
            Configuration c = Configuration.Read();
            // Closing without saving, or after a failed save, leaves hasChanged false, so no
            // reconnection is requested.
            if (hasChanged)
            {
                // si cambió  alguno de los campos notificar que se requiere procesar la reconexión
                ReconnectionRequired?.Invoke();
            }
            Close();
        }
       
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (validate())// validar
                {
                    string fullFilename = Path.Combine(fenrilio.mtc.core.Utils.ConfigurationPath, "configuration.xml");
                    Configuration c = Configuration.Read();
                    // obtener datos
                    string newDevicePort = cboPorts.Text;
                    string newHost = txtServerIp.Text;
                    // validate has already matched this text against digits and the 1024–49151
                    // range. A digit string too large for int throws inside validate and reaches
                    // the catch below.
                    int newHostPort = Convert.ToInt32(txtServerPort.Text);
                    // 
                    c.DeviceConfig.DevicePort = newDevicePort;
                    c.ServerConfig.Host = newHost;
                    c.ServerConfig.TcpPort = newHostPort;
                    //  
                    int newTermPort = 0;
                    // Reads the box that Initialize left visible for the current mode, so the
                    // value saved is the one the user could see.
                    if (c.ServiceMode == (int)ConnectionMode.Standalone)
                    {
                        newTermPort = Convert.ToInt32(txtTermPortLocal.Text);
                    }
                    else
                    {
                        newTermPort = Convert.ToInt32(txtTermPort.Text);
                    }
                    c.TerminalConfig.TcpPort = newTermPort;
                    // A null or empty result from Generate is treated as failure, and hasChanged
                    // then keeps its previous value.
                    string res = Configuration.Generate(fullFilename, c);
                    // 
                    if (!string.IsNullOrEmpty(res))
                    {
                        hasChanged = curDevicePort != newDevicePort || curHost != newHost || curHostPort != newHostPort || curTermPort != newTermPort;
                        MtcMessageBox.Show("La configuración del dispositivo se realizó con éxito", MsgType.Info);
                    }
                    else
                    {
                        MtcMessageBox.Show("Ocurrió un error en el proceso.", MsgType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception here, including an int overflow thrown by validate's conversions,
                // is logged and reported with a generic error.
                Log.WriteIfExists("Error: ConfigDevice.", ex);
                MtcMessageBox.Show("Ocurrió un error en el proceso", MsgType.Error);
            }
        }

        #endregion

        #region Business logic
        // validate form fields
        private bool validate()
        {
            // Each failing check shows its own message and clears res, so one click can produce
            // several messages. An empty device port fails only if the user cancels the question.
            bool res = true;
            // puerto no debe ser vacío
            if (string.IsNullOrEmpty(cboPorts.Text))
            {
                if(MtcMessageBox.Show("Debe seleccionar un puerto para el dispositivo, desea continuar de todos modos?", MsgType.Question) == MsgRes.Cancel)
                {
                    res = false;
                }               
            }
            // Direccion ip debe cumplir patrón "^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$" y no vacío
            string pattern = @"^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";
            if (!Regex.IsMatch(txtServerIp.Text, pattern))
            {
                MtcMessageBox.Show("La dirección IP del concentrador no es válida", MsgType.Error);
                res = false;
            }
            // Puerto debe cumplir patrón "^\d+$", no vació, y estar dentro de los registrados (1024 a 49151)
            pattern = @"^\d+$";
            // The || short-circuits, so Convert.ToInt32 only runs on digit strings. "80" fails the
            // range check and "5000" passes.
            if (!Regex.IsMatch(txtServerPort.Text, pattern) || (Convert.ToInt32(txtServerPort.Text) < 1024 || Convert.ToInt32(txtServerPort.Text) > 49151))
            {
                MtcMessageBox.Show("El puerto ingresado no es válido (1024 a 49151)", MsgType.Error);
                res = false;
            }
            // Puerto debe cumplir patrón "^\d+$", no vació, y estar dentro de los registrados (1024 a 49151)
            Configuration c = Configuration.Read();
            // In standalone mode the terminal port is compared with the server port already stored
            // in the configuration, not the text box. With 5000 stored and 5000 typed, the "no
            // está disponible" message appears.
            if (c.ServiceMode == (int)ConnectionMode.Standalone)
            {
                int serverPort = c.ServerConfig.TcpPort;
                // TryParse yields 0 for bad text, but the regex branch below rejects such text
                // before terminalPort is compared.
                int.TryParse(txtTermPortLocal.Text, out int terminalPort);
                if (!Regex.IsMatch(txtTermPortLocal.Text, pattern) || (Convert.ToInt32(txtTermPortLocal.Text) < 1024 || Convert.ToInt32(txtTermPortLocal.Text) > 49151))
                {
                    MtcMessageBox.Show("El puerto ingresado no es válido (1024 a 49151)", MsgType.Error);
                    res = false;
                }
                else if (serverPort == terminalPort)
                {
                    MtcMessageBox.Show(string.Format("El puerto ingresado ({0}) no está disponible", terminalPort), MsgType.Error);
                    res = false;
                }
            } else
            {
                // Other modes compare the terminal port with the server port text box. The digit
                // pattern is checked again first so the conversion cannot throw on an invalid
                // server port.
                if (!Regex.IsMatch(txtTermPort.Text, pattern) || (Convert.ToInt32(txtTermPort.Text) < 1024 || Convert.ToInt32(txtTermPort.Text) > 49151))
                {
                    MtcMessageBox.Show("El puerto ingresado no es válido (1024 a 49151)", MsgType.Error);
                    res = false;
                }
                else if (Regex.IsMatch(txtServerPort.Text, pattern) && Convert.ToInt32(txtTermPort.Text) == Convert.ToInt32(txtServerPort.Text))
                {
                    MtcMessageBox.Show("Los puertos ingresados no pueden ser iguales", MsgType.Error);
                    res = false;
                }
            }
            
            return res;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The list is replaced and the first port preselected only when at least one serial
            // port exists; otherwise the combo keeps its existing items.
            string[] ports = SerialPort.GetPortNames();
            if (ports.Length > 0)
            {
                cboPorts.Items.Clear();
                foreach (var item in ports)
                {
                    cboPorts.Items.Add(item);
                }
                cboPorts.SelectedIndex = 0;
            }
            // 
            try
            {
                // lectura configuración
                Configuration.SetConfiguration();
                Configuration config = Configuration.Read();
                // The saved port is selected only if it is still present; otherwise the first
                // detected port stays selected.
                if (ports.Contains(config.DeviceConfig.DevicePort))
                {
                    cboPorts.Text = config.DeviceConfig.DevicePort;
                }
                txtServerIp.Text = config.ServerConfig.Host;
                txtServerPort.Text = Convert.ToString(config.ServerConfig.TcpPort);
                txtTermPort.Text = Convert.ToString(config.TerminalConfig.TcpPort);
                // Both terminal boxes get the same value, so whichever one the mode shows is
                // filled.
                txtTermPortLocal.Text = Convert.ToString(config.TerminalConfig.TcpPort);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: (Window_Loaded) load configuration values.", ex);
            }
        }

        #endregion

        #region Visibility with Dispatcher

        public void SetControlVisibility(UIElement control, Visibility arg)
        {
            // Calls from another thread are marshalled onto the control's dispatcher. Invoke
            // blocks until the visibility has been set.
            if (!control.Dispatcher.CheckAccess())
            {
                control.Dispatcher.Invoke(new Action<UIElement, Visibility>(SetControlVisibility),
                    new object[] { control, arg });
            }
            else
            {
                control.Visibility = arg;
            }
        }

        #endregion
    }
}
