namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Takes the converter of one found formula, with the formula's address.
    /// </summary>
    public interface IConversionOutput
    {
        /// <returns>The number of converted formulas.</returns>
        int Output(string address, IFormulaConverter formulaConverter);
    }
}
