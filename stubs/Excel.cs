// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): Excel can't run here. It keeps
// Excel's type and member names for what the tool calls, with simpler signatures. Workbooks are read
// from plain text workbook files (one line a cell, a defined name or the selection, see README) and
// a workbook is written back to its file whenever a formula in it is written, standing in for the
// user saving. Formulas are kept as text and never calculated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation
    {
        xlCalculationAutomatic = -4105,
        xlCalculationManual = -4135
    }

    public class Application
    {
        private XlCalculation calculation = XlCalculation.xlCalculationAutomatic;

        public Application(IEnumerable<string> workbookFiles)
        {
            this.Workbooks = new Workbooks();
            foreach (string file in workbookFiles)
            {
                this.Workbooks.List.Add(new Workbook(this, Path.GetFullPath(file)));
            }
            this.Workbooks.List[0].Activate();
        }

        /// <summary>Set by a test: a busy Excel, as while the user edits a cell, refuses reading Calculation.</summary>
        public bool Busy { get; set; }

        public Workbooks Workbooks { get; private set; }

        public XlCalculation Calculation
        {
            get
            {
                if (this.Busy)
                {
                    throw new System.Runtime.InteropServices.COMException("Excel is busy.", -2147417846);
                }
                return this.calculation;
            }
            set { this.calculation = value; }
        }

        public bool EnableEvents { get; set; } = true;
        /// <summary>
        /// A fixed version string in this stub, unlike Excel, which reports the version of the
        /// instance that is running.
        /// </summary>
        public string Version { get { return "16.0"; } }
        public Workbook ActiveWorkbook { get; internal set; }
        public object ActiveSheet { get { return this.ActiveWorkbook.ActiveSheet; } }
        public object Selection { get { return this.ActiveWorkbook.Selection; } }
    }

    public class Collection<T> : IEnumerable
    {
        internal readonly List<T> List = new List<T>();

        public IEnumerator GetEnumerator()
        {
            return this.List.GetEnumerator();
        }
    }

    public class Workbooks : Collection<Workbook>
    {
        public Workbook this[object name]
        {
            // Only a name is accepted here: an index number makes the string cast throw, and an
            // unknown name throws InvalidOperationException from First, unlike Excel, which takes
            // an index too and throws a COMException for a missing workbook.
            get { return this.List.First(b => b.Name.Equals((string)name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class Sheets : Collection<Worksheet>
    {
        public object this[object name]
        {
            // As with Workbooks, only a case-insensitive sheet name works: a number fails the
            // cast, and a missing sheet throws InvalidOperationException rather than Excel's
            // COMException.
            get { return this.List.First(s => s.Name.Equals((string)name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class Names : Collection<Name>
    {
    }

    public interface Name
    {
        string Name { get; }
        string RefersTo { get; }
    }

    internal class DefinedName : Name
    {
        public string Name { get; set; }
        public string RefersTo { get; set; }
    }

    public class Workbook
    {
        private readonly Application application;

        internal Workbook(Application application, string fullName)
        {
            this.application = application;
            this.FullName = fullName;
            this.Worksheets = new Sheets();
            this.Names = new Names();
            string selection = null;
            foreach (string line in File.ReadAllLines(fullName).Where(l => l.Trim().Length > 0))
            {
                string[] parts = line.Split('\t');
                if (parts[0] == "name")
                {
                    this.Names.List.Add(new DefinedName { Name = parts[1], RefersTo = "=" + parts[2] });
                }
                else if (parts[0] == "select")
                {
                    selection = parts[1];
                }
                else
                {
                    Range range = this.Locate(parts[0]);
                    if (parts[1].StartsWith("{"))
                    {
                        range.Store(parts[1].Substring(1, parts[1].Length - 2), true);
                    }
                    else
                    {
                        range.Store(parts[1], false);
                    }
                }
            }
            this.ActiveSheet = this.Worksheets.List[0];
            this.Selection = selection == null ? this.ActiveSheet.get_Range("A1") : this.Locate(selection);
            this.ActiveSheet = this.Selection.Worksheet;
        }

        public string Name { get { return Path.GetFileName(this.FullName); } }
        public string FullName { get; private set; }
        public Sheets Worksheets { get; private set; }
        public Names Names { get; private set; }
        public Worksheet ActiveSheet { get; private set; }
        internal Range Selection { get; private set; }

        public void Activate()
        {
            this.application.ActiveWorkbook = this;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (Worksheet sheet in this.Worksheets)
            {
                foreach (KeyValuePair<Tuple<int, int>, Cell> cell in sheet.Cells.OrderBy(c => c.Key))
                {
                    Range area = cell.Value.Array ?? new Range(sheet, cell.Key.Item1, cell.Key.Item2, cell.Key.Item1, cell.Key.Item2);
                    if (area.Row == cell.Key.Item1 && area.Column == cell.Key.Item2)
                    {
                        string content = cell.Value.Array != null ? "{" + cell.Value.Text + "}" : cell.Value.Text;
                        text.Append(sheet.Name + "!" + area.get_Address(false).Replace("$", "") + "\t" + content + "\n");
                    }
                }
            }
            foreach (Name name in this.Names)
            {
                text.Append("name\t" + name.Name + "\t" + name.RefersTo.Substring(1) + "\n");
            }
            text.Append("select\t" + this.Selection.Worksheet.Name + "!" + this.Selection.get_Address(false).Replace("$", "") + "\n");
            File.WriteAllText(this.FullName, text.ToString());
        }

        // A reference such as Sheet1!B2:C3; the sheet is made when it is new.
        private Range Locate(string reference)
        {
            int bang = reference.LastIndexOf('!');
            string sheetName = reference.Substring(0, bang).Trim('\'');
            Worksheet sheet = this.Worksheets.List.FirstOrDefault(s => s.Name == sheetName);
            if (sheet == null)
            {
                sheet = new Worksheet(this, sheetName);
                this.Worksheets.List.Add(sheet);
            }
            return sheet.get_Range(reference.Substring(bang + 1));
        }
    }

    internal class Cell
    {
        public string Text;
        public Range Array;
    }

    public class Worksheet
    {
        internal readonly Dictionary<Tuple<int, int>, Cell> Cells = new Dictionary<Tuple<int, int>, Cell>();

        internal Worksheet(Workbook parent, string name)
        {
            this.Parent = parent;
            this.Name = name;
        }

        public string Name { get; private set; }
        public Workbook Parent { get; private set; }

        public Range UsedRange
        {
            get
            {
                if (this.Cells.Count == 0)
                {
                    return this.get_Range("A1");
                }
                return new Range(this, this.Cells.Keys.Min(k => k.Item1), this.Cells.Keys.Min(k => k.Item2),
                    this.Cells.Keys.Max(k => k.Item1), this.Cells.Keys.Max(k => k.Item2));
            }
        }

        public Range get_Range(string address)
        {
            Match match = Range.A1.Match(address);
            if (!match.Success)
            {
                throw new System.Runtime.InteropServices.COMException("Not a range: " + address, -2146827284);
            }
            int row = int.Parse(match.Groups[2].Value), column = Range.ColumnNumber(match.Groups[1].Value);
            return match.Groups[3].Success
                ? new Range(this, row, column, int.Parse(match.Groups[4].Value), Range.ColumnNumber(match.Groups[3].Value))
                : new Range(this, row, column, row, column);
        }

        /// <summary>
        /// Evaluates a reference to a range of this sheet or, with a sheet name, of its book; any
        /// other expression gives the #NAME? error value, since the stand-in calculates nothing.
        /// </summary>
        public object Evaluate(object name)
        {
            string reference = (string)name;
            int bang = reference.LastIndexOf('!');
            Worksheet sheet = bang < 0 ? this : this.Parent.Worksheets.List.FirstOrDefault(s => s.Name == reference.Substring(0, bang).Trim('\''));
            if (sheet == null || !Range.A1.IsMatch(reference.Substring(bang + 1)))
            {
                return -2146826259;
            }
            return sheet.get_Range(reference.Substring(bang + 1));
        }
    }

    public class Range : IEnumerable
    {
        internal static readonly Regex A1 = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?$");

        internal Range(Worksheet worksheet, int row, int column, int lastRow, int lastColumn)
        {
            this.Worksheet = worksheet;
            this.Row = Math.Min(row, lastRow);
            this.Column = Math.Min(column, lastColumn);
            this.LastRow = Math.Max(row, lastRow);
            this.LastColumn = Math.Max(column, lastColumn);
        }

        public Worksheet Worksheet { get; private set; }
        public int Row { get; private set; }
        public int Column { get; private set; }
        private int LastRow { get; set; }
        private int LastColumn { get; set; }

        public Range Cells { get { return this; } }
        public int Count { get { return (this.LastRow - this.Row + 1) * (this.LastColumn - this.Column + 1); } }

        private Cell First
        {
            get
            {
                Cell cell;
                return this.Worksheet.Cells.TryGetValue(Tuple.Create(this.Row, this.Column), out cell) ? cell : new Cell { Text = string.Empty };
            }
        }

        public object HasFormula { get { return this.First.Text.StartsWith("="); } }
        public object HasArray { get { return this.First.Array != null; } }
        public Range CurrentArray { get { return this.First.Array; } }

        /// <summary>The first cell's constant; null for a formula, which the stand-in doesn't calculate.</summary>
        public object Value2
        {
            // Constants come back as the stored text, so a number such as 42 is the string "42",
            // unlike Excel, which gives numbers as double.
            get { return (bool)this.HasFormula || this.First.Text.Length == 0 ? null : this.First.Text; }
        }

        public object Formula
        {
            get { return this.First.Text; }
            set
            {
                this.Store((string)value, false);
                this.Worksheet.Parent.Save();
            }
        }

        public object FormulaArray
        {
            get { return this.CurrentArray != null ? this.First.Text : null; }
            set
            {
                this.Store((string)value, true);
                this.Worksheet.Parent.Save();
            }
        }

        public void ClearContents()
        {
            foreach (Range cell in this)
            {
                this.Worksheet.Cells.Remove(Tuple.Create(cell.Row, cell.Column));
            }
            this.Worksheet.Parent.Save();
        }

        /// <summary>
        /// The single argument here chooses the external form, [Book]Sheet!$A$1; in Excel's interop
        /// the first argument of get_Address is RowAbsolute and External is the fourth.
        /// </summary>
        public string get_Address(bool External)
        {
            string address = "$" + ColumnName(this.Column) + "$" + this.Row;
            if (this.Count > 1)
            {
                address += ":$" + ColumnName(this.LastColumn) + "$" + this.LastRow;
            }
            if (!External)
            {
                return address;
            }
            string prefix = "[" + this.Worksheet.Parent.Name + "]" + this.Worksheet.Name;
            return Regex.IsMatch(prefix, @"^\[[\w.]+\]\w+$") ? prefix + "!" + address : "'" + prefix.Replace("'", "''") + "'!" + address;
        }

        public IEnumerator GetEnumerator()
        {
            for (int row = this.Row; row <= this.LastRow; row++)
            {
                for (int column = this.Column; column <= this.LastColumn; column++)
                {
                    yield return new Range(this.Worksheet, row, column, row, column);
                }
            }
        }

        internal void Store(string text, bool isArray)
        {
            foreach (Range cell in this)
            {
                this.Worksheet.Cells[Tuple.Create(cell.Row, cell.Column)] = new Cell { Text = text, Array = isArray ? this : null };
            }
        }

        internal static int ColumnNumber(string name)
        {
            return name.ToUpperInvariant().Aggregate(0, (number, letter) => number * 26 + letter - 'A' + 1);
        }

        private static string ColumnName(int number)
        {
            return number == 0 ? string.Empty : ColumnName((number - 1) / 26) + (char)('A' + (number - 1) % 26);
        }
    }
}
