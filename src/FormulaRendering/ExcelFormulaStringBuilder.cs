using System.Collections.Generic;

namespace Talrotro.Excel.FormulaRendering
{
    /// <summary>
    /// Renders the parts of an Excel formula.
    /// </summary>
    public class ExcelFormulaStringBuilder
    {
        /// <summary>An Excel string literal: the text in quotes, its own quotes doubled.</summary>
        public string MakeLiteral(string text)
        {
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        public string MakeCall(string name, IEnumerable<string> arguments)
        {
            return name + "(" + string.Join(",", arguments) + ")";
        }
    }
}
