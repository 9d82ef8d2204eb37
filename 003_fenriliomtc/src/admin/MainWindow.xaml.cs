/*
 * Drives the main admin window from a connection mode read from local configuration. Client mode
 * builds a remote terminal and any other mode a local one; the window then subscribes to the
 * terminal's events to keep the status icons and a register grid current. Terminal events may
 * arrive on other threads, so every handler or helper that touches UI re-invokes itself on the
 * dispatcher first. Menu handlers open modal dialogs, several of them raising the terminal's
 * TerminalBusy flag while open. Dialog events start background threads for device sync or staff
 * updates. The static People list holds the grid rows, newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using fenrilio.mtc.admin.Model;
using fenrilio.mtc.adm.views;
using fenrilio.mtc.admin.view;
using fenrilio.mtc.core;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.data.model.enums;
using fenrilio.mtc.core.controllers.interfaces;
using fenrilio.mtc.core.controllers.terminal.model;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.service.enums;

namespace fenrilio.mtc.admin
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region ATTRIBUTES
        /// <summary>
        /// Static, so all instances of the window share it. Handlers replace it with a freshly
        /// sorted list rather than sorting in place, then rebind the grid to the new list.
        /// </summary>
        public static IList<PersonItem> People { get; set; }
        private ITerminalView terminal;
        /// <summary>
        /// Set once in Initialize from configuration. Menu handlers and status events read it to
        /// choose between local and remote behaviour.
        /// </summary>
        private ConnectionMode serviceMode;

        #endregion
        #region CONSTRUCTORS
        public MainWindow()
        {
            InitializeComponent();
            Initialize();
        }
        #endregion

        #region PRIVATE METHODS

        private void Initialize()
        {
            // The terminal is shown as disconnected until it raises ClientConnected.
            setTerminalStatus(false);
            People = new List<PersonItem>();

            //LOCAL CONFIG
            Configuration.SetConfiguration();
            Configuration configuration = Configuration.Read();
            // The stored number is cast straight to the enum. A value matching neither Client nor
            // ServerHub leaves all menus enabled and takes the local-terminal branch below.
            serviceMode = (ConnectionMode)configuration.ServiceMode;

            if (serviceMode.Equals(ConnectionMode.Client))
            {
                //DISABLE CONFIG DEVICE IF CONNECTION_MODE == REMOTE
                mnu_config_device.IsEnabled = false;
                //DISABLE CONFIG THRESHOLD IF CONNECTION_MODE == REMOTE
                mnu_config_threshold.IsEnabled = false;
                //DISABLE CONFIG USER IF CONNECTION_MODE == REMOTE
                mnu_config_user.IsEnabled = false;
            }
            // In ServerHub mode the port indicators are hidden here, and
            // Terminal_LocalStatusChange never updates them, so they stay hidden.
            if (serviceMode.Equals(ConnectionMode.ServerHub))
            {
                //HIDE CONTROLS IDLD DEVICE IF CONNECTION_MODE == LOCAL
                SetControlVisibility(LocDevPortStateIconDisconnected, Visibility.Hidden);
                SetControlVisibility(LocDevPortStateIconNotTransmitting, Visibility.Hidden);
                SetControlVisibility(LocDevPortStateIconTransmitting, Visibility.Hidden);
                SetControlVisibility(LocDevPortStateText, Visibility.Hidden);
            }

            //INICIALIZE TERMINAL
            if (serviceMode.Equals(ConnectionMode.Client))
            {
                // Client mode starts with the local service shown as disconnected and other modes
                // as connected; later LocalStatusChange events overwrite this.
                terminal = new RemoteTerminal();
                setLocalServiceStatus(LocServSt.disconnected);
            }
            else
            {
                terminal = new LocalTerminal();
                setLocalServiceStatus(LocServSt.connected);
            }

            //SET TERMINAL EVENTS
            terminal.ClientConnected += Terminal_ClientConnected;
            // Every handler is attached before terminal.Initialize runs below, so events raised
            // while the terminal starts already reach the window.
            terminal.ClientDisconnected += Terminal_ClientDisconnected;
            terminal.ClearRegister += Terminal_ClearRegister;
            terminal.AddLastRegister += Terminal_AddLastRegister;
            terminal.LoadRegisterList += Terminal_LoadRegisterList;
            terminal.LocalStatusChange += Terminal_LocalStatusChange;

            //START TERMINAL
            terminal.Initialize();
        }

        /// <summary>
        /// Swaps the connected and disconnected terminal icons and sets the text from the enum
        /// description. Each helper marshals to the UI thread itself, so this can be called from
        /// any thread.
        /// </summary>
        private void setTerminalStatus(bool connected)
        {
            if (connected)
            {
                SetControlVisibility(TerminalStateIconDisconnected, Visibility.Hidden);
                SetControlVisibility(TerminalStateIconConnected, Visibility.Visible);
                SetTextBlock(TerminalStateText, TerminalSt.connected.GetEnumDescription());

                ExtensionMethods.Refresh(TerminalStateIconConnected);
                ExtensionMethods.Refresh(TerminalStateText);
            }
            else
            {
                SetControlVisibility(TerminalStateIconConnected, Visibility.Hidden);
                SetControlVisibility(TerminalStateIconDisconnected, Visibility.Visible);
                SetTextBlock(TerminalStateText, TerminalSt.disconnected.GetEnumDescription());

                ExtensionMethods.Refresh(TerminalStateIconDisconnected);
                ExtensionMethods.Refresh(TerminalStateText);
            }
        }

        /// <summary>
        /// Shows one of two icons plus a description. Stopped and disconnected share the
        /// disconnected icon and differ only in their text. Any other state leaves the controls as
        /// they were.
        /// </summary>
        private void setLocalServiceStatus(LocServSt state)
        {
            switch (state)
            {
                case LocServSt.stopped:
                    SetControlVisibility(LocalServiceStateIconConnected, Visibility.Hidden);
                    SetControlVisibility(LocalServiceStateIconDisconnected, Visibility.Visible);
                    SetTextBlock(LocalServiceStateText, LocServSt.stopped.GetEnumDescription());

                    ExtensionMethods.Refresh(LocalServiceStateIconDisconnected);
                    ExtensionMethods.Refresh(LocalServiceStateText);
                    break;
                case LocServSt.connected:
                    SetControlVisibility(LocalServiceStateIconDisconnected, Visibility.Hidden);
                    SetControlVisibility(LocalServiceStateIconConnected, Visibility.Visible);
                    SetTextBlock(LocalServiceStateText, LocServSt.connected.GetEnumDescription());

                    ExtensionMethods.Refresh(LocalServiceStateIconConnected);
                    ExtensionMethods.Refresh(LocalServiceStateText);
                    break;
                case LocServSt.disconnected:
                    SetControlVisibility(LocalServiceStateIconConnected, Visibility.Hidden);
                    SetControlVisibility(LocalServiceStateIconDisconnected, Visibility.Visible);
                    SetTextBlock(LocalServiceStateText, LocServSt.disconnected.GetEnumDescription());

                    ExtensionMethods.Refresh(LocalServiceStateIconDisconnected);
                    ExtensionMethods.Refresh(LocalServiceStateText);
                    break;
            }
        }

        /// <summary>
        /// Shows exactly one of the three port icons; each case hides the other two first. A state
        /// outside the three cases falls to default and changes nothing.
        /// </summary>
        private void setLocDevPortStatus(LocDevPortSt state)
        {
            switch (state)
            {
                case LocDevPortSt.disconnected:
                    SetControlVisibility(LocDevPortStateIconNotTransmitting, Visibility.Hidden);
                    SetControlVisibility(LocDevPortStateIconTransmitting, Visibility.Hidden);
                    SetControlVisibility(LocDevPortStateIconDisconnected, Visibility.Visible);
                    SetTextBlock(LocDevPortStateText, LocDevPortSt.disconnected.GetEnumDescription());

                    ExtensionMethods.Refresh(LocDevPortStateIconDisconnected);
                    ExtensionMethods.Refresh(LocDevPortStateText);
                    break;
                case LocDevPortSt.transmitting:
                    SetControlVisibility(LocDevPortStateIconDisconnected, Visibility.Hidden);
                    SetControlVisibility(LocDevPortStateIconNotTransmitting, Visibility.Hidden);
                    SetControlVisibility(LocDevPortStateIconTransmitting, Visibility.Visible);
                    SetTextBlock(LocDevPortStateText, LocDevPortSt.transmitting.GetEnumDescription());

                    ExtensionMethods.Refresh(LocDevPortStateIconTransmitting);
                    ExtensionMethods.Refresh(LocDevPortStateText);
                    break;
                case LocDevPortSt.withoutTransmitting:
                    SetControlVisibility(LocDevPortStateIconDisconnected, Visibility.Hidden);
                    SetControlVisibility(LocDevPortStateIconTransmitting, Visibility.Hidden);
                    SetControlVisibility(LocDevPortStateIconNotTransmitting, Visibility.Visible);
                    SetTextBlock(LocDevPortStateText, LocDevPortSt.withoutTransmitting.GetEnumDescription());

                    ExtensionMethods.Refresh(LocDevPortStateIconNotTransmitting);
                    ExtensionMethods.Refresh(LocDevPortStateText);
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region EVENTS

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down, hence the check. The event is
            // marked handled either way so it goes no further.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                this.DragMove();

            e.Handled = true;
        }

        private void MenuItem_Click_Statistics(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes, so TerminalBusy stays true for the whole
            // time it is open. ServerHub opens statistics with no controller; other modes pass the
            // terminal's client controller.
            terminal.TerminalBusy = true;
            if (serviceMode.Equals(ConnectionMode.ServerHub))
            {
                Statistic statistic = new Statistic();
                statistic.ShowDialog();
            }
            else
            {
                Statistic statistic = new Statistic(terminal.ClientController);
                statistic.ShowDialog();
            }
            terminal.TerminalBusy = false;
        }

        private void MenuItem_Click_Reports(object sender, RoutedEventArgs e)
        {
            terminal.TerminalBusy = true;
            if (serviceMode.Equals(ConnectionMode.ServerHub))
            {
                // In ServerHub mode the report gets only a type, WithCard. The other branch passes
                // the controller and leaves the type to the Report constructor's default.
                Report report = new Report(reportType: ReportType.WithCard);
                report.ShowDialog();
            }
            else
            {
                Report report = new Report(terminal.ClientController);
                report.ShowDialog();
            }
            terminal.TerminalBusy = false;
        }

        private void MenuItem_Click_Reports_No_Card(object sender, RoutedEventArgs e)
        {
            // Same flow as the card report, but both branches ask for WithoutCard.
            terminal.TerminalBusy = true;
            if (serviceMode.Equals(ConnectionMode.ServerHub))
            {
                Report report = new Report(reportType: ReportType.WithoutCard);
                report.ShowDialog();
            }
            else
            {
                Report report = new Report(terminal.ClientController, reportType: ReportType.WithoutCard);
                report.ShowDialog();
            }
            terminal.TerminalBusy = false;
        }

        private void MenuItem_Click_Exit(object sender, RoutedEventArgs e)
        {
            // The client controller is stopped before the main window closes.
            terminal.StopClientController();
            Application.Current.MainWindow.Close();
        }

        private void MenuItem_Click_ConfigPort(object sender, RoutedEventArgs e)
        {
            ConfigDevice dialog = new ConfigDevice();
            // The dialog raises ReconnectionRequired, which restarts the service and the client
            // controller.
            dialog.ReconnectionRequired += ReconnectionRequired;
            dialog.ShowDialog();
        }

        private void MenuItem_Click_ConfigThresHold(object sender, RoutedEventArgs e)
        {
            TempRange dialog = new TempRange(terminal.ClientController);
            dialog.ShowDialog();
        }

        private void MenuItem_Click_ConfigUser(object sender, RoutedEventArgs e)
        {
            AddUser dialog = new AddUser();
            // A staff change runs UpdateStaffTh on a new thread, so the dialog does not wait for
            // the update.
            dialog.UserStaffChanged += UserStaffChanged;
            dialog.ShowDialog();
        }

        private void MenuItem_Click_ConfigDevice(object sender, RoutedEventArgs e)
        {
            AddDevice dialog = new AddDevice();
            // A change that needs synchronization runs SyncDeviceTh on a new thread.
            dialog.SynchronizationRequired += SynchronizationRequired;
            dialog.ShowDialog();
        }

        private void MenuItem_Click_SyncDevices(object sender, RoutedEventArgs e)
        {
            // The menu calls SyncDeviceTh directly, so the sync runs on the UI thread and the
            // window waits until SyncDevice returns.
            SyncDeviceTh();
        }

        private void MenuItem_Click_Guest(object sender, RoutedEventArgs e)
        {
            // Guest and QuickPass both get the terminal's registered devices and its controller.
            // Both report through QuickPassChange, which passes the result on to the terminal.
            Guest guest = new Guest(terminal.RegDevices, terminal.ClientController);
            guest.QuickPassChange += QuickPassChange;
            guest.ShowDialog();
        }

        private void MenuItem_Click_Quick_Pass(object sender, RoutedEventArgs e)
        {
            QuickPass quickPass = new QuickPass(terminal.RegDevices, terminal.ClientController);
            quickPass.QuickPassChange += QuickPassChange;
            quickPass.ShowDialog();
        }

        private void MenuItem_Click_Help(object sender, RoutedEventArgs e)
        {
            Help help = new Help();
            help.ShowDialog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Today's registers are requested once the window has loaded; they come back through
            // the LoadRegisterList event.
            terminal.LoadTodayRegisters();
        }

        private void QuickPassChange(bool succeed)
        {
            terminal.QuickPassChange(succeed);
        }

        private void Terminal_LoadRegisterList(List<Person> list)
        {
            // Called from a worker thread, it re-invokes itself synchronously on the UI thread
            // with the same list and returns. The code below therefore always runs on the
            // dispatcher thread. The other handlers and helpers use the same pattern.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<List<Person>>(Terminal_LoadRegisterList), list);
                return;
            }
            // Rows are rebuilt from scratch and then sorted newest first; for example, entries
            // dated 10:00, 12:00 and 11:00 end up as 12:00, 11:00, 10:00.
            People.Clear();
            foreach (Person person in list)
            {
                People.Add(new PersonItem(person));
            }
            // OrderByDescending with ToList produces a new List, so People now refers to a
            // different object than the one just cleared, and the grid is rebound to it.
            People = People.OrderByDescending(p => p.Date).ToList();
            SetDataGrid(DataGrid, People);
        }

        private void Terminal_LocalStatusChange(LocServSt locServSt, LocDevPortSt locDevPortSt)
        {
            setLocalServiceStatus(locServSt);
            // Port state is ignored in ServerHub mode, in line with the indicators hidden in
            // Initialize.
            if (serviceMode != ConnectionMode.ServerHub)
            {
                setLocDevPortStatus(locDevPortSt);
            }
        }

        private void Terminal_AddLastRegister(Person person)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<Person>(Terminal_AddLastRegister), person);
                return;
            }
            // A register counts as a duplicate when a row has the person's TagId as Id and the
            // same Date. Duplicates are dropped without touching the grid.
            PersonItem existing = People.FirstOrDefault(p => p.Id.Equals(person.TagId) && p.Date.Equals(person.Date));

            if (existing == null)
            {
                People.Add(new PersonItem(person));
                // Appending and then sorting again keeps the newest register at the top even when
                // registers arrive out of order.
                People = People.OrderByDescending(p => p.Date).ToList();
                SetDataGrid(DataGrid, People);
            }
        }

        private void Terminal_ClearRegister()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(Terminal_ClearRegister));
                return;
            }
            // The current list is emptied in place and rebound, so the grid shows no rows.
            People.Clear();
            SetDataGrid(DataGrid, People);
        }

        private void Terminal_ClientDisconnected()
        {
            setTerminalStatus(false);
        }

        private void Terminal_ClientConnected()
        {
            setTerminalStatus(true);
        }

        private void UserStaffChanged()
        {
            // The staff update runs on a new thread, and UpdateStaffTh sets TerminalBusy around
            // it.
            Thread updateThread = new Thread(UpdateStaffTh);
            updateThread.Start();
        }

        private void ReconnectionRequired()
        {
            // The steps run in a fixed order: stop and start the service, restart the client
            // controller, reload today's registers, then reconnect. An exception at any step skips
            // the rest and is logged. TerminalBusy is still cleared, because that line sits after
            // the catch.
            terminal.TerminalBusy = true;
            try
            {
                setTerminalStatus(false);
                fenrilio.mtc.core.Utils.StopMtcService();
                fenrilio.mtc.core.Utils.StartMtcService();
                terminal.StopClientController();
                terminal.StartClientController();
                terminal.LoadTodayRegisters();
                terminal.ClientController.Connect();
            }
            catch (Exception e)
            {
                fenrilio.mtc.core.log.Log.WriteIfExists("Error: MainWindow. ReconnectionRequired", e);
            }
            terminal.TerminalBusy = false;
        }

        private void SynchronizationRequired()
        {
            Thread synchronizationThread = new Thread(SyncDeviceTh);
            synchronizationThread.Start();
        }

        private void SyncDeviceTh()
        {
            // TerminalBusy brackets the sync. When this runs through SynchronizationRequired, the
            // flag is set and cleared on the worker thread.
            terminal.TerminalBusy = true;
            terminal.SyncDevice();
            terminal.TerminalBusy = false;
        }

        private void UpdateStaffTh()
        {
            terminal.TerminalBusy = true;
            terminal.UpdateStaff();
            terminal.TerminalBusy = false;
        }

        /// <summary>
        /// Public, and it checks the control's own dispatcher, while the two helpers below check
        /// the window's dispatcher.
        /// </summary>
        public void SetControlVisibility(UIElement control, Visibility arg)
        {
            if (!control.Dispatcher.CheckAccess())
            {
                control.Dispatcher.Invoke(new Action<UIElement, Visibility>(SetControlVisibility), control, arg);
                return;
            }

            control.Visibility = arg;
        }

        private void SetTextBlock(TextBlock textBlock, Object arg)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<TextBlock, Object>(SetTextBlock), textBlock, arg);
                return;
            }
            // The value is shown through ToString, so any object can be passed.
            textBlock.Text = arg.ToString();
        }

        private void SetDataGrid(DataGrid datagrid, IList<PersonItem> arg)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action<DataGrid, IList<PersonItem>>(SetDataGrid), datagrid, arg);
                return;
            }

            // The default view is looked up through the DataGrid field rather than the parameter.
            // Every caller here passes DataGrid, so both refer to the same source.
            datagrid.ItemsSource = arg;
            CollectionViewSource.GetDefaultView(DataGrid.ItemsSource).Refresh();

            ExtensionMethods.Refresh(datagrid);
        }

        private void AppMinimize_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only minimizes the window; the terminal keeps running.
            WindowState = WindowState.Minimized;
        }

        #endregion

       
    }
}
