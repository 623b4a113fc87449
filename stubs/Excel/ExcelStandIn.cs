// Stand-in for Microsoft Excel, compiled into Report_Tool only where the build is not on Windows.
// There is no COM here: Interaction.CreateObject("Excel.Application") creates this class through
// its ProgId. It keeps the cells that are set and, at SaveAs, writes them to the given path as
// tab-separated text, one line a row. It is not a spreadsheet writer.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace Report_Tool.Stubs.Excel
{
    [ProgId("Excel.Application")]
    public class ExcelApplication : _Application, Workbooks
    {
        private readonly List<ExcelWorkbook> _workbooks = new List<ExcelWorkbook>();

        public Workbooks Workbooks => this;

        public bool DisplayAlerts { get; set; } = true;

        public void Quit()
        {
            _workbooks.Clear();
        }

        public Workbook Add(object Template)
        {
            var workbook = new ExcelWorkbook();
            _workbooks.Add(workbook);
            return workbook;
        }

        public IEnumerator GetEnumerator() => _workbooks.GetEnumerator();
    }

    public class ExcelWorkbook : Workbook, WebOptions, _Worksheet, Range
    {
        private readonly SortedDictionary<int, SortedDictionary<int, object>> _rows = new SortedDictionary<int, SortedDictionary<int, object>>();

        public object ActiveSheet => this;

        public WebOptions WebOptions => this;

        public MsoEncoding Encoding { get; set; }

        public Range Cells => this;

        public Range Columns => this;

        public object AutoFit() => true;

        public object this[object RowIndex, object ColumnIndex]
        {
            get => _rows.TryGetValue((int)RowIndex, out var row) && row.TryGetValue((int)ColumnIndex, out var value) ? value : null;
            set
            {
                if (!_rows.ContainsKey((int)RowIndex))
                {
                    _rows[(int)RowIndex] = new SortedDictionary<int, object>();
                }
                _rows[(int)RowIndex][(int)ColumnIndex] = value;
            }
        }

        public void SaveAs(object Filename)
        {
            var lines = _rows.Values.Select(row => string.Join("\t",
                Enumerable.Range(1, row.Keys.Max()).Select(c => row.TryGetValue(c, out var v) ? System.Convert.ToString(v, CultureInfo.InvariantCulture) : "")));
            File.WriteAllLines((string)Filename, lines);
        }

        public void Close()
        {
        }

        public IEnumerator GetEnumerator() => _rows.Values.GetEnumerator();
    }
}
