/*
 * This window lists, adds, edits and deletes devices through a DataController. loadDevices runs on
 * load and after each successful save or delete. It clears the input boxes, re-enables the serial
 * box and rebinds the grid to a fresh list from the controller. Save validates the inputs, then
 * chooses update or add by whether the serial number is already in the static Devices list. A
 * successful change or a Sync click sets hasChanged, and leaving through the exit menu raises
 * SynchronizationRequired only when that flag is set.
 */
using fenrilio.mtc.adm.views.custom;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;

namespace fenrilio.mtc.adm.views
{
    /// <summary>
    /// Interaction logic for AddDevice.xaml
    /// </summary>
    public partial class AddDevice : Window
    {
        private DataController dataController;
        /// <summary>
        /// Set by any successful save or delete and by the sync button; read only on exit to decide
        /// whether subscribers must resynchronize.
        /// </summary>
        private bool hasChanged;
        public event Action SynchronizationRequired;
        /// <summary>
        /// Static, so every instance of this window shares it; loadDevices replaces it with the
        /// controller's list and btnSave searches it to choose between update and add.
        /// </summary>
        public static IList<Device> Devices { get; set; }
        public AddDevice()
        {
            InitializeComponent();
            dataController = new DataController();
            Devices = new List<Device>();
            hasChanged = false;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
            // Marking the event handled stops the mouse-down from routing further up the element
            // tree.
            e.Handled = true;
        }

        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            if (hasChanged)
            {
                // Null-conditional, so with no subscriber nothing is raised, but the sync message
                // is still shown.
                SynchronizationRequired?.Invoke();
                MtcMessageBox.Show("La lista de dispositivos será sincronizada.", MsgType.Info);
            }
            this.Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (Validate())
            {
                // Validate has already required an all-digit text that fits an int, so Parse
                // cannot throw here. If serial 12 is already in the grid's list the device is
                // updated, otherwise it is added.
                bool modify = Devices.FirstOrDefault(p => p.SerialNumber.Equals(Int32.Parse(txtSerialNum.Text))) != null;
                int serialNumber = Convert.ToInt32(txtSerialNum.Text);
                string description = txtDesc.Text;
                // The fixed threshold is only sent when adding; an update sends just the serial
                // number and description.
                Threshold threshold = new Threshold { TempMin = "28.00", TempMax = "37.50" };

                bool success = false;
                string msg = "";

                if (modify)
                {
                    success = dataController.UpdateDevice(serialNumber, description);
                    msg = "El dispositivo se modificó con éxito";
                }
                else
                {
                    success = dataController.AddDevice(serialNumber, description, threshold);
                    msg = "El dispositivo se agregó con éxito";
                }
                if (success)
                {
                    hasChanged = true;
                    MtcMessageBox.Show(msg, MsgType.Info);
                    // Reloading also empties the boxes and unlocks the serial field, so after an
                    // edit the form is ready for a new device.
                    loadDevices();
                }
                else
                {
                    MtcMessageBox.Show("Ocurrió un error en el proceso", MsgType.Error);
                }
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (DataGrid.SelectedIndex != -1)
            {
                txtSerialNum.Text = Convert.ToString(((Device)DataGrid.Items[DataGrid.SelectedIndex]).SerialNumber);
                txtDesc.Text = ((Device)DataGrid.Items[DataGrid.SelectedIndex]).Description;
                // Locking the serial box keeps an edit aimed at the selected device; loadDevices
                // unlocks it again.
                txtSerialNum.IsEnabled = false;
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (DataGrid.SelectedIndex != -1)
            {
                int serialNumber = ((Device)DataGrid.Items[DataGrid.SelectedIndex]).SerialNumber;
                string description = ((Device)DataGrid.Items[DataGrid.SelectedIndex]).Description;

                if (MtcMessageBox.Show($"El dispositivo {description} ({serialNumber}) se eliminará del sistema, desea continuar?", MsgType.Question) == MsgRes.Ok)
                {
                    if (dataController.DeleteDevice(serialNumber))
                    {
                        hasChanged = true;
                        MtcMessageBox.Show("El dispositivo se eliminó con éxito", MsgType.Info);
                        loadDevices();
                    }
                    else
                    {
                        MtcMessageBox.Show("Ocurrió un error en el proceso", MsgType.Error);
                    }
                }
            }
        }


        private void btnSync_Click(object sender, RoutedEventArgs e)
        {
            if (!hasChanged)
            {
                // Only records that a sync is needed; SynchronizationRequired is raised later, on
                // exit.
                hasChanged = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            loadDevices();
        }

        private void loadDevices()
        {
            txtDesc.Text = "";
            txtSerialNum.Text = "";
            txtSerialNum.IsEnabled = true;
            Devices.Clear();
            Devices = dataController.GetDeviceList();
            DataGrid.ItemsSource = Devices;
            // Forces the grid's default collection view to re-read the newly bound list.
            CollectionViewSource.GetDefaultView(DataGrid.ItemsSource).Refresh();
        }

        private bool Validate()
        {
            // The text must be digits only and must also fit an int. "0042" passes. "-5" and "12a"
            // fail the regex. "99999999999" passes the regex but fails TryParse.
            bool success = Regex.IsMatch(txtSerialNum.Text, @"^\d+$") && int.TryParse(txtSerialNum.Text, out _);

            if (!success)
                MtcMessageBox.Show("Debe ingresar un número de serie válido (0-9999)", MsgType.Error);
            else
            {
                // Only an empty description fails; text made of spaces is accepted.
                success = !string.IsNullOrEmpty(txtDesc.Text);
                if (!success)
                    MtcMessageBox.Show("Debe ingresar una descripción", MsgType.Error);
            }

            return success;
        }
    }
}
