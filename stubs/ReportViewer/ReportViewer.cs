/*
 * Stand-in for Microsoft ReportViewer for Windows Forms: ReportViewer, LocalReport, ReportDataSource and DisplayMode
 * with the members 003 calls. RefreshReport reads the .rdlc at LocalReport.ReportPath (an RDL file): the name of its
 * first DataSet, and its table's first two rows (column titles, then "=Fields!X.Value" cells). It shows the rows of the
 * data source of that name in a read-only grid with those columns. No paging, printing, export or expressions beyond
 * plain field references.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public enum DisplayMode
    {
        Normal
    }

    public class ReportDataSource
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class LocalReport
    {
        public Collection<ReportDataSource> DataSources { get; } = new Collection<ReportDataSource>();
        public bool EnableExternalImages { get; set; }
        public string ReportPath { get; set; }
    }

    public class ReportViewer : UserControl
    {
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        public LocalReport LocalReport { get; } = new LocalReport();

        public ReportViewer()
        {
            Controls.Add(grid);
        }

        public void SetDisplayMode(DisplayMode mode)
        {
        }

        public void RefreshReport()
        {
            XDocument rdl = XDocument.Load(LocalReport.ReportPath);
            string dataSet = rdl.Descendants().First(e => e.Name.LocalName == "DataSet").Attribute("Name").Value;
            var rows = rdl.Descendants().Where(e => e.Name.LocalName == "TablixRow")
                .Select(r => r.Descendants().Where(e => e.Name.LocalName == "Value").Select(v => v.Value).ToList()).ToList();
            var fields = rows[1].Select(v => Regex.Match(v, @"Fields!(\w+)\.Value").Groups[1].Value).ToList();

            grid.Rows.Clear();
            grid.Columns.Clear();
            foreach (string title in rows[0])
                grid.Columns.Add(title, title);

            ReportDataSource source = LocalReport.DataSources.FirstOrDefault(d => d.Name == dataSet);
            foreach (object item in (source?.Value as IEnumerable) ?? new object[0])
                grid.Rows.Add(fields.Select(f => item.GetType().GetProperty(f)?.GetValue(item)).ToArray());
        }
    }
}
