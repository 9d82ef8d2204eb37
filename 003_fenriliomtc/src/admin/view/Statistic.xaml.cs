using fenrilio.mtc.adm;
using fenrilio.mtc.core;
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.controllers.tcp.server.model;
using fenrilio.mtc.core.controllers.terminal;
using fenrilio.mtc.core.enums;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Input;

namespace fenrilio.mtc.admin.view
{
    /// <summary>
    /// Interaction logic for Statistic.xaml: registers per temperature condition today, this week, this month (4 weeks) and this year.
    /// </summary>
    public partial class Statistic : Window
    {
        private static readonly RequestType[] requestTypes = { RequestType.AnyDayStat, RequestType.AnyWeekStat, RequestType.AnyWeekStatMonth, RequestType.AnyWeekStatYear };
        private static readonly string[] titles = { "Día", "Semana", "Mes", "Año" };
        private static readonly TempCondition[] conditions = { TempCondition.normal, TempCondition.elevated, TempCondition.critical };
        private static readonly Color[] colors = { Color.Green, Color.Orange, Color.Red };
        private TerminalController clientController;
        private DataController dataController = new DataController();

        public Statistic(TerminalController terminalController = null)
        {
            InitializeComponent();
            clientController = terminalController;
            initializeChart();
            if (clientController != null)
            {
                clientController.AnyDayStatArrived += ClientController_AnyDayStatArrived;
                clientController.AnyWeekStatArrived += ClientController_AnyWeekStatArrived;
                foreach (RequestType requestType in requestTypes)
                {
                    clientController.SendRequest(new TermRequest { RequestType = requestType });
                }
            }
            else
            {
                showStatistic(RequestType.AnyDayStat, new List<RegTotal> { dataController.GetAnyDayStatistic(DateTime.Today) });
                showStatistic(RequestType.AnyWeekStat, dataController.GetAnyWeekStatistic(core.Utils.GetIso8601WeekOfYear(DateTime.Today)));
                int firstWeek = core.Utils.FirstWeekOfMonth(DateTime.Today.Year, DateTime.Today.Month, CultureInfo.CurrentCulture);
                showStatistic(RequestType.AnyWeekStatMonth, Enumerable.Range(firstWeek, 4).Select(w => sum(dataController.GetAnyWeekStatistic(w))).ToList());
                showStatistic(RequestType.AnyWeekStatYear, Enumerable.Range(1, 12).Select(m => sum(Enumerable.Range(1, DateTime.DaysInMonth(DateTime.Today.Year, m))
                    .Select(d => new DateTime(DateTime.Today.Year, m, d)).Where(d => d <= DateTime.Today).Select(dataController.GetAnyDayStatistic))).ToList());
            }
        }

        private static RegTotal sum(IEnumerable<RegTotal> totals)
        {
            return new RegTotal { Normal = totals.Sum(t => t.Normal), Elevated = totals.Sum(t => t.Elevated), Critical = totals.Sum(t => t.Critical) };
        }

        private static string[] labels(RequestType requestType)
        {
            DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;
            switch (requestType)
            {
                case RequestType.AnyDayStat:
                    return new[] { "Hoy" };
                case RequestType.AnyWeekStat:
                    return Enumerable.Range(1, 7).Select(d => format.GetAbbreviatedDayName((DayOfWeek)(d % 7))).ToArray();
                case RequestType.AnyWeekStatMonth:
                    return Enumerable.Range(1, 4).Select(w => "Semana " + w).ToArray();
                default:
                    return Enumerable.Range(1, 12).Select(format.GetAbbreviatedMonthName).ToArray();
            }
        }

        private void initializeChart()
        {
            MtcChart.Legends.Add(new Legend());
            for (int r = 0; r < requestTypes.Length; r++)
            {
                RequestType requestType = requestTypes[r];
                MtcChart.ChartAreas.Add(new ChartArea(requestType.ToString()));
                MtcChart.Titles.Add(new Title(titles[r])
                {
                    DockedToChartArea = requestType.ToString(),
                    IsDockedInsideChartArea = false
                });
                for (int c = 0; c < conditions.Length; c++)
                {
                    MtcChart.Series.Add(new Series(requestType.ToString() + c)
                    {
                        ChartArea = requestType.ToString(),
                        LegendText = conditions[c].GetEnumDescription(),
                        IsVisibleInLegend = requestType == RequestType.AnyDayStat,
                        Color = colors[c]
                    });
                }
            }
        }

        private void showStatistic(RequestType requestType, List<RegTotal> totals)
        {
            string[] x = labels(requestType);
            for (int c = 0; c < conditions.Length; c++)
            {
                List<ConItem> items = totals.Take(x.Length).Select((t, i) => new ConItem
                {
                    ValueX = x[i],
                    ValueY = conditions[c] == TempCondition.normal ? t.Normal : conditions[c] == TempCondition.elevated ? t.Elevated : t.Critical,
                    Color = colors[c]
                }).ToList();
                DataPointCollection points = MtcChart.Series[requestType.ToString() + c].Points;
                points.Clear();
                foreach (ConItem item in items)
                {
                    points[points.AddXY(item.ValueX, item.ValueY)].Color = item.Color;
                }
            }
        }

        private void ClientController_AnyDayStatArrived(RegTotal total)
        {
            Dispatcher.Invoke(new Action(() => showStatistic(RequestType.AnyDayStat, new List<RegTotal> { total })));
        }

        private void ClientController_AnyWeekStatArrived(RequestType requestType, List<RegTotal> totals)
        {
            Dispatcher.Invoke(new Action(() => showStatistic(requestType, totals)));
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
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (clientController != null)
            {
                clientController.AnyDayStatArrived -= ClientController_AnyDayStatArrived;
                clientController.AnyWeekStatArrived -= ClientController_AnyWeekStatArrived;
            }
        }
    }
}
