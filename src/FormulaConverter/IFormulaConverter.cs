namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Converts one found formula.
    /// </summary>
    public interface IFormulaConverter
    {
        string OriginalFormula { get; }

        bool OriginalIsArray { get; }

        /// <summary>
        /// Whether the last Convert gave an array formula; false when an array formula was split
        /// into one formula per cell.
        /// </summary>
        bool ConvertedIsArray { get; }

        /// <summary>
        /// The converted formula, or the formulas of a split array formula row by row. More than
        /// formulaCountLimit of them throws ArgumentOutOfRangeException; a formula that can't be
        /// converted throws ArgumentException, InvalidOperationException or
        /// FunctionMetadata.InvalidStandardKeyException.
        /// </summary>
        string[] Convert(int formulaCountLimit);
    }
}
