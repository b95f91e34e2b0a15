using System.Collections.Generic;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Makes the converter for one found formula, and renders the legacy calls in it.
    /// </summary>
    public interface IFormulaConverterFactory
    {
        IFormulaConverter Create(string formula, bool isArray);

        /// <summary>
        /// The new call for one legacy call, or with split one call per security and field, row by
        /// row; null when the name is not this factory's.
        /// </summary>
        string[] ConvertCall(string legacyName, IList<string> arguments, bool split);
    }
}
