using Talrotro.Util.Excel;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Converts a set of found formulas.
    /// </summary>
    public class ExcelFormulaSetConverter
    {
        /// <summary>
        /// Hands each found formula to the factory, and its converter to every output with the
        /// found address.
        /// </summary>
        public void Convert(IExcelFormulaFindReader formulas, IFormulaConverterFactory factory, IConversionOutput[] outputs)
        {
            while (formulas.Read())
            {
                IFormulaConverter converter = factory.Create(formulas.Formula, formulas.IsArray);
                foreach (IConversionOutput output in outputs)
                {
                    output.Output(formulas.Address, converter);
                }
            }
        }
    }
}
