/*
 * This window manages people, identified by a card number and a name, through a DataController.
 * Single edits follow the same path: Validate, then update when the number is already in People,
 * otherwise add, then loadUsers rebinds the grid. A CSV import first deletes every Person row,
 * then reads the chosen file line by line into a list and adds each entry. Any successful change
 * sets hasChanged. Closing through the exit menu raises UserStaffChanged only in that case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using fenrilio.mtc.core.log;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.data;
using System.Text.RegularExpressions;
using fenrilio.mtc.adm.views.custom;

namespace fenrilio.mtc.adm.views
{
    /// <summary>
    /// Interaction logic for AddUser.xaml
    /// </summary>
    public partial class AddUser : Window
    {
        private DataController dataController;
        private bool hasChanged;
        public event Action UserStaffChanged;
        /// <summary>
        /// Static and shared by every instance; loadUsers replaces it with the controller's list,
        /// and btnSave searches it to choose between update and add.
        /// </summary>
        public static IList<PersonInfo> People { get; set; }
        public AddUser()
        {
            InitializeComponent();
            dataController = new DataController();
            People = new List<PersonInfo>();
            hasChanged = false;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
            e.Handled = true;
        }

        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            if (hasChanged)
            {
                // Unlike a save, no message is shown here; subscribers are just told that the
                // people list changed.
                UserStaffChanged?.Invoke();
            }
            this.Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (Validate())
            {
                // Validate guarantees an all-digit text that fits a long, so Parse cannot throw. A
                // card number already listed means the name is updated, otherwise a new user is
                // added.
                bool modify = People.FirstOrDefault(p => p.Id.Equals(Int64.Parse(txtRfid.Text))) != null;
                long rfid = Convert.ToInt64(txtRfid.Text);
                string name = txtName.Text;

                bool success = false;
                string msg = "";

                if (modify)
                {
                    success = dataController.UpdateUser(rfid, name);
                    msg = "El usuario se modificó con éxito";
                }
                else
                {
                    success = dataController.AddUser(rfid, name);
                    msg = "El usuario se agregó con éxito";
                }
                if (success)
                {
                    hasChanged = true;
                    MtcMessageBox.Show(msg, MsgType.Info);
                    loadUsers();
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
                txtRfid.Text = Convert.ToString(((PersonInfo)DataGrid.Items[DataGrid.SelectedIndex]).Id);
                txtName.Text = ((PersonInfo)DataGrid.Items[DataGrid.SelectedIndex]).Name;
                // Keeps the card number fixed while editing; loadUsers re-enables the box.
                txtRfid.IsEnabled = false;
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (DataGrid.SelectedIndex != -1)
            {
                long rfid = ((PersonInfo)DataGrid.Items[DataGrid.SelectedIndex]).Id;
                string name = ((PersonInfo)DataGrid.Items[DataGrid.SelectedIndex]).Name;

                if (MtcMessageBox.Show($"El usuario {name} ({rfid}) se eliminará del sistema, desea continuar?", MsgType.Question) == MsgRes.Ok)
                {
                    if (dataController.DeleteUser(rfid))
                    {
                        hasChanged = true;
                        MtcMessageBox.Show("El usuario se eliminó con éxito", MsgType.Info);
                        loadUsers();
                    }
                    else
                    {
                        MtcMessageBox.Show("Ocurrió un error en el proceso", MsgType.Error);
                    }
                }
            }
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The user must confirm the full wipe before a file is even chosen.
                if (MtcMessageBox.Show("El proceso eliminará todos los usuarios del sistema, desea continuar?", MsgType.Question) == MsgRes.Ok)
                {
                    OpenFileDialog dialog = new OpenFileDialog();
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    dialog.Filter = "Archivo CSV | *.csv";
                    // Uses the Windows Forms dialog, so the result is compared with
                    // System.Windows.Forms.DialogResult rather than a WPF bool.
                    DialogResult res = dialog.ShowDialog();

                    DataController data = new DataController();
                    // If the dialog was cancelled, the OR short-circuits, success is true and
                    // nothing is deleted. If a file was chosen, all Person rows are deleted before
                    // the file is read, and success is the delete's result. As a result, a file
                    // with no usable lines leaves no users at all.
                    bool success = res != System.Windows.Forms.DialogResult.OK || data.ExecuteQuery("delete from Person");
                    if (success)
                    {
                        List<PersonInfo> list = new List<PersonInfo>();

                        // On cancel this block is skipped and no message is shown.
                        if (res == System.Windows.Forms.DialogResult.OK)
                        {
                            // Set as soon as a file is chosen, because the table has already been
                            // emptied whatever the import yields.
                            hasChanged = true;
                            success = true;
                            using (StreamReader streamReader = new StreamReader(dialog.FileName))
                            {
                                string strRead = "";
                                // ReadLine returns null at end of file; that final null pass is
                                // skipped by the empty check and then ends the loop.
                                do
                                {
                                    strRead = streamReader.ReadLine();
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(strRead))
                                        {
                                            var lineItems = strRead.Split(';');
                                            // Only lines with exactly two fields are used. For
                                            // example, "1234; Ana " gives Id 1234 and Name "Ana".
                                            // "1234;Ana;x" or a line with no separator is skipped
                                            // without marking failure.
                                            if (lineItems.Length.Equals(2))
                                            {
                                                // A non-numeric first field, such as a header
                                                // "tarjeta;nombre", throws here. The catch below
                                                // flags the import as failed, logs it and continues
                                                // with the next line.
                                                long iRfid = Int64.Parse(lineItems[0].Trim());
                                                string sName = lineItems[1].TrimEnd();
                                                sName = sName.TrimStart();
                                                PersonInfo person = new PersonInfo { Id = iRfid, Name = sName };
                                                list.Add(person);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        success = false;
                                        Log.WriteIfExists("Error: Importar Usuario. Detalle: ", ex);
                                    }
                                } while (strRead != null);
                            }

                            foreach (var person in list)
                            {
                                // AddUser is evaluated before the AND, so every person is still
                                // attempted after an earlier failure; success stays false once any
                                // parse or add has failed.
                                success = data.AddUser(person.Id, person.Name) && success;
                            }

                            if (success)
                            {
                                MtcMessageBox.Show("El proceso finalizó con éxito", MsgType.Info);
                            }
                            else
                            {
                                MtcMessageBox.Show("Hubo errores en el proceso.", MsgType.Warning);
                            }

                            // The grid is reloaded whether or not errors occurred, so it shows
                            // what actually reached the database.
                            loadUsers();
                        }
                    }
                    else
                    {
                        // Reached only when the delete statement itself failed; no user was added.
                        MtcMessageBox.Show("Ocurró un error en el proceso", MsgType.None);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures outside the per-line catch, such as opening the file or the
                // delete query throwing.
                Log.WriteIfExists("Error: Importar Usuario. Detalle: ", ex);
                MtcMessageBox.Show("Ocurró un error en el proceso", MsgType.None);
            }
        }

        private bool ValidateCSV()
        {
            return false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            loadUsers();
        }
        private void loadUsers()
        {
            txtName.Text = "";
            txtRfid.Text = "";
            txtRfid.IsEnabled = true;
            // The old list is cleared before the reference is replaced with the controller's new
            // list.
            People.Clear();
            People = dataController.GetUserList();
            DataGrid.ItemsSource = People;
            CollectionViewSource.GetDefaultView(DataGrid.ItemsSource).Refresh();
        }

        private bool Validate()
        {
            // Same rule as the device form but with long range. "12345678901" is accepted, while
            // "12a" or a value beyond long's range is rejected.
            bool success = Regex.IsMatch(txtRfid.Text, @"^\d+$") && long.TryParse(txtRfid.Text, out _);

            if (!success)
                MtcMessageBox.Show("Debe ingresar un número de tarjeta válido", MsgType.Error);
            else
            {
                // Only an empty name fails; a name made of spaces is accepted.
                success = !string.IsNullOrEmpty(txtName.Text);
                if (!success)
                    MtcMessageBox.Show("Debe ingresar un nombre", MsgType.Error);
            }

            return success;
        }

        private void DataGrid_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {

        }
    }
}
