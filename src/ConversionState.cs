using Talrotro.Util;
using Microsoft.Office.Interop.Excel;
using System;
using System.Windows.Forms;

namespace Talrotro.Excel.FormulaConversionTool
{
    /// <summary>
    /// Manages Excel's conversion state across the scope of an object's lifetime.
    /// 
    /// Within that scope, this class shows the wait cursor on the form, and sets calculation
    /// mode to manual. Once the object is disposed, it will set back the cursor
    /// and calc mode.
    /// </summary>
    public class ConversionState : IDisposable
    {
        private readonly Microsoft.Office.Interop.Excel.Application app;

        private readonly Form form;

        private XlCalculation calcSetting;

        private Cursor currentCursor;

        public ConversionState(Microsoft.Office.Interop.Excel.Application app, Form form)
        {
            this.app = app;
            this.form = form;

            // Both original values are captured before changing them so Dispose can put them back;
            // use this in a using block so restoring happens even if conversion throws.
            this.currentCursor = this.form.Cursor;
            this.form.Cursor = Cursors.WaitCursor;
            this.calcSetting = this.app.Calculation;
            // Manual mode stops Excel recalculating the workbook after every formula the
            // conversion writes.
            this.app.Calculation = XlCalculation.xlCalculationManual;
        }

        public void Dispose()
        {
            if(this.currentCursor != null)
            {
                this.form.Cursor = this.currentCursor;
            }
            // Calculation is only written back when it differs, avoiding an extra cross-process
            // call to Excel and a recalculation it could trigger.
            if(this.calcSetting != 0 && this.calcSetting != this.app.Calculation)
            {
                this.app.Calculation = this.calcSetting;
            }
            // No finalizer is declared, so restoring happens only when Dispose is called
            // explicitly.
            GC.SuppressFinalize(this);
        }
    }
}
