using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Talrotro.Util.Excel
{
    /// <summary>
    /// Finds the formulas in a range that hold a text, in any case.
    /// </summary>
    public class ExcelFormulaFinderVba
    {
        private readonly Application app;

        public ExcelFormulaFinderVba(Application app)
        {
            this.app = app;
        }

        /// <summary>
        /// Every formula of the range, row by row, that holds the text (lookAtPart) or is the text;
        /// an array formula once, with the address of its whole area. The matches are collected
        /// before the first is read, so a caller may rewrite them while reading.
        /// </summary>
        public IExcelFormulaFindReader Execute(ExcelAddress range, string text, bool lookAtPart)
        {
            Worksheet sheet = (Worksheet)this.app.Workbooks[range.Book].Worksheets[range.Sheet];
            List<Tuple<string, string, bool>> found = new List<Tuple<string, string, bool>>();
            HashSet<string> arrays = new HashSet<string>();
            foreach (Range cell in sheet.get_Range(range.Range).Cells)
            {
                if (!(bool)cell.HasFormula)
                {
                    continue;
                }

                bool isArray = (bool)cell.HasArray;
                string formula = (string)(isArray ? cell.FormulaArray : cell.Formula);
                string address = (isArray ? cell.CurrentArray : cell).get_Address(true);
                bool matches = lookAtPart
                    ? formula.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    : formula.Equals(text, StringComparison.OrdinalIgnoreCase);
                if (matches && (!isArray || arrays.Add(address)))
                {
                    found.Add(Tuple.Create(address, formula, isArray));
                }
            }
            return new FoundFormulaReader(found);
        }

        private class FoundFormulaReader : IExcelFormulaFindReader
        {
            private List<Tuple<string, string, bool>> found;
            private int position = -1;

            public FoundFormulaReader(List<Tuple<string, string, bool>> found)
            {
                this.found = found;
            }

            public bool Read()
            {
                return ++this.position < this.found.Count;
            }

            public string Address { get { return this.found[this.position].Item1; } }

            public string Formula { get { return this.found[this.position].Item2; } }

            public bool IsArray { get { return this.found[this.position].Item3; } }

            public void Dispose()
            {
                this.found = new List<Tuple<string, string, bool>>();
            }
        }
    }
}
