/*
 * Adapts the application's Calculation property (automatic or manual) to the generic
 * ExcelApplicationSetting base: Get reads it, Set writes it, and the retry count and interval go
 * unchanged to the base constructor.
 */
using Microsoft.Office.Interop.Excel;

namespace Talrotro.Util.Excel
{
    public class ExcelCalculationMode : ExcelApplicationSetting<XlCalculation>
    {
        public ExcelCalculationMode(int retryCount, int retryInterval) : base(retryCount, retryInterval)
        {
        }

        protected override XlCalculation Get(Application app)
        {
            return app.Calculation;
        }

        protected override void Set(Application app, XlCalculation value)
        {
            app.Calculation = value;
        }
    }
}
