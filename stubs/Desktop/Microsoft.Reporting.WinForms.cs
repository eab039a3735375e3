// Stand-in for Microsoft.Reporting.WinForms (the RDLC report renderer), which is not served here:
// LocalReport keeps its definition, data sources and parameters and renders them as plain text
// (the parameters' name=value lines, then one line per data source row with its public properties);
// "Image" rendering draws that text on EMF pages, which is what the print paths read back.
// ReportViewer shows the text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public class Warning
    {
        public string Message { get; set; }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ReportParameter
    {
        public ReportParameter(string name, string value)
        {
            Name = name;
            Values = new List<string> { value };
        }

        public string Name { get; set; }
        public IList<string> Values { get; }
    }

    public class LocalReport
    {
        private const int LinesPerPage = 50;
        private readonly List<ReportParameter> parameters = new List<ReportParameter>();

        public string DisplayName { get; set; }
        public string ReportDefinition { get; private set; }
        public IList<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        /// <summary>
        /// The stored definition never shapes the output, unlike the real class, whose rendering
        /// follows its layout.
        /// </summary>
        public void LoadReportDefinition(Stream definition) => ReportDefinition = new StreamReader(definition).ReadToEnd();

        public void SetParameters(params ReportParameter[] values) => SetParameters((IEnumerable<ReportParameter>)values);

        public void SetParameters(IEnumerable<ReportParameter> values)
        {
            foreach (var p in values)
            {
                var i = parameters.FindIndex(q => q.Name == p.Name);
                if (i < 0)
                    parameters.Add(p);
                else
                    parameters[i] = p;
            }
        }

        /// <summary>
        /// Gives UTF-8 text for any format and ignores deviceInfo, unlike the real LocalReport,
        /// which renders the report in the named format, such as PDF.
        /// </summary>
        public byte[] Render(string format, string deviceInfo) => Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, Lines()));

        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            warnings = new Warning[0];
            var lines = Lines();
            // Ignores format and deviceInfo and always draws A4 EMF pages of 50 lines, with no
            // warnings. For example, 120 lines give pages 0 to 2, and an empty report still gives
            // one page because of page == 0.
            for (var page = 0; page * LinesPerPage < lines.Count || page == 0; page++)
                DrawPage(createStream($"{DisplayName}_{page + 1}", "emf", null, "image/emf", true), lines.Skip(page * LinesPerPage).Take(LinesPerPage));
        }

        internal List<string> Lines()
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(DisplayName))
                lines.Add(DisplayName);
            lines.AddRange(parameters.Select(p => p.Name + "=" + string.Join(", ", p.Values)));
            foreach (var ds in DataSources)
            {
                lines.Add("");
                lines.Add("[" + ds.Name + "]");
                var rows = ds.Value is IEnumerable e && !(ds.Value is string) ? e.Cast<object>() : new[] { ds.Value };
                lines.AddRange(rows.Select(Row));
            }
            return lines;
        }

        private static string Row(object item) => item == null ? "" : string.Join("\t", item.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0)
            .Select(p => p.Name + "=" + p.GetValue(item)));

        private static void DrawPage(Stream stream, IEnumerable<string> lines)
        {
            using (var screen = Graphics.FromHwnd(IntPtr.Zero))
            {
                var hdc = screen.GetHdc();
                try
                {
                    using (var page = new Metafile(stream, hdc, new RectangleF(0, 0, 210, 297), MetafileFrameUnit.Millimeter))
                    using (var g = Graphics.FromImage(page))
                    using (var font = new Font(FontFamily.GenericMonospace, 8f))
                    {
                        g.PageUnit = GraphicsUnit.Millimeter;
                        g.DrawString(string.Join("\n", lines), font, Brushes.Black, new RectangleF(15, 15, 180, 267));
                    }
                }
                finally
                {
                    screen.ReleaseHdc(hdc);
                }
            }
        }
    }

    public class ReportViewer : UserControl
    {
        private readonly TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };

        public ReportViewer()
        {
            Controls.Add(text);
        }

        public LocalReport LocalReport { get; } = new LocalReport();

        /// <summary>
        /// Shows the plain text lines in a read-only text box, unlike the real viewer, which
        /// displays the laid-out report with its own toolbar.
        /// </summary>
        public void RefreshReport() => text.Text = string.Join(Environment.NewLine, LocalReport.Lines());
    }
}
