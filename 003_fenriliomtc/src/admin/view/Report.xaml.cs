/*
 * This window shows registers for a date range in a ReportViewer. Data comes from one of two
 * sources. With a TerminalController, a request is sent and the list arrives later through
 * ReportRegisterListArrived. Without one, DataController is queried directly. Both paths end in
 * refreshReport, which filters by register type and loads one of two RDLC files. The constructor
 * loads today from midnight to now; closing the window detaches the event handler.
 */
using Microsoft.Reporting.WinForms;
using fenrilio.mtc.core.controllers.data;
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
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace fenrilio.mtc.admin.view
{
    /// <summary>
    /// Interaction logic for Report.xaml
    /// </summary>
    public partial class Report : Window
    {
        private TerminalController clientController;
        private DataController dataController;
        /// <summary>
        /// Report files are resolved next to the executing assembly, once, when the type is
        /// initialized.
        /// </summary>
        private static string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static string reportPath = path + "\\Reports\\Report.rdlc";
        private static string reportPathNoCard = path + "\\Reports\\NoCardReport.rdlc";
        public ReportType ReportType { get; private set; }
        public Report(TerminalController terminalController = null, ReportType reportType = ReportType.WithCard)
        {
            InitializeComponent();
            dataController = new DataController();
            clientController = terminalController;
            if (clientController != null)
            {
                // Removing before adding keeps the handler from being attached twice to the same
                // controller.
                clientController.ReportRegisterListArrived -= ClientController_RegisterListArrived;
                clientController.ReportRegisterListArrived += ClientController_RegisterListArrived;
            }
            ReportType = reportType;
            loadDefaultValues();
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
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The controller's event holds a reference to this window; detaching stops it from
            // refreshing a closed report.
            if (clientController != null)
                clientController.ReportRegisterListArrived -= ClientController_RegisterListArrived;
        }

        private void MenuItem_Click_Search(object sender, RoutedEventArgs e)
        {
            if (dpDesde.SelectedDate != null && dpHasta.SelectedDate != null)
            {
                DateTime dateFrom = dpDesde.SelectedDate.Value;
                DateTime dateTo = dpHasta.SelectedDate.Value;
                // Pushes the end to the last second of the chosen day, so ending on day 5 includes
                // registers up to 23:59:59. The start keeps the picker's time.
                dateTo = new DateTime(dateTo.Year, dateTo.Month, dateTo.Day, 23, 59, 59);
                loadReport(dateFrom, dateTo);
            }
        }

        private void loadDefaultValues()
        {
            DateTime now = DateTime.Now;
            DateTime today = new DateTime(now.Year, now.Month, now.Day);
            dpDesde.SelectedDate = today;
            dpHasta.SelectedDate = now;
            // Called from the constructor, so with a terminal the request goes out before the
            // window is shown.
            loadReport(today, now);
        }

        private void loadReport(DateTime dateFrom, DateTime dateTo)
        {
            if (clientController != null)
            {
                // Dates are sent as text to the minute, so an end of 23:59:59 goes out as 23:59.
                TermRequest request = new TermRequest
                {
                    RequestType = RequestType.ReportRegisterList,
                    Arguments = new object[] 
                    { 
                        dateFrom.ToString("dd/MM/yyyy HH:mm"), 
                        dateTo.ToString("dd/MM/yyyy HH:mm")
                    }
                };
                // Nothing is shown yet; the report refreshes when ReportRegisterListArrived
                // delivers the answer.
                clientController.SendRequest(request);
            }
            else
            {
                List<Person> people = dataController.GetRegisterList(dateFrom, dateTo);

                refreshReport(people);
            }
        }

        private void refreshReport(List<Person> people)
        {
            // The search panel is disabled while rendering and re-enabled after the try/catch, so
            // a failed render does not leave it locked.
            searchPanel.IsEnabled = false;
            try
            {
                string report = "";
                if (ReportType == ReportType.WithoutCard)
                {
                    // WithoutCard keeps only NoCard registers with the no-card layout; every other
                    // type goes to the standard report.
                    people = people.Where(p => p.RegType == (int)RegisterType.NoCard).ToList();
                    report = reportPathNoCard;
                }
                else
                {
                    people = people.Where(p => !(p.RegType == (int)RegisterType.NoCard)).ToList();
                    report = reportPath;
                }

                // The data source name must match the dataset name defined in the RDLC files.
                ReportDataSource dataSource = new ReportDataSource { Name = "DSPerson", Value = people };
                MtcReports.LocalReport.DataSources.Clear();
                MtcReports.LocalReport.DataSources.Add(dataSource);
                MtcReports.LocalReport.EnableExternalImages = true;
                MtcReports.LocalReport.ReportPath = report;
                MtcReports.SetDisplayMode(DisplayMode.Normal);
                MtcReports.Refresh();
                MtcReports.RefreshReport();
            }
            catch (Exception e)
            {
                Log.WriteIfExists("Error: Report Form. refreshReport ", e);
            }

            searchPanel.IsEnabled = true;

        }

        private delegate void ParametrizedMethodInvokerRegList(List<Person> list);

        /// <summary>
        /// The event can arrive off the UI thread. Dispatcher.Invoke re-enters this same method on
        /// the UI thread and waits, and the return keeps the refresh from running twice.
        /// </summary>
        private void ClientController_RegisterListArrived(List<Person> list)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new ParametrizedMethodInvokerRegList(ClientController_RegisterListArrived), list);
                return;
            }
            refreshReport(list);
        }
    }
}
