using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Takes apart the field argument of a legacy call into its items.
    /// </summary>
    public class ExcelFieldDisassembler
    {
        private readonly Func<string, string> evaluateCellReference;
        private readonly Func<string, string> makeLiteral;

        public ExcelFieldDisassembler(Func<string, string> evaluateCellReference, Func<string, string> makeLiteral)
        {
            this.evaluateCellReference = evaluateCellReference;
            this.makeLiteral = makeLiteral;
        }

        /// <summary>
        /// A literal comma list gives each item as its own literal; a single cell whose value is a
        /// comma list gives its items the same way, while a single value keeps the reference; a
        /// range of several cells gives one reference per cell; anything else stays as written.
        /// </summary>
        public IList<string> Disassemble(string field)
        {
            string text = FormulaSyntax.Unquote(field);
            if (text == null)
            {
                IList<string> cells = FormulaSyntax.ExpandRange(field);
                if (cells == null || cells.Count > 1)
                {
                    return cells ?? new string[] { field };
                }
                text = this.evaluateCellReference(cells[0]);
                if (text.IndexOf(',') < 0)
                {
                    return new string[] { field };
                }
            }
            return text.Split(',').Select(item => this.makeLiteral(item.Trim())).ToArray();
        }
    }
}
