/*
 * Saves and restores which workbook is active, through the retrying base class.
 * SaveDefaultActiveWorkbook records the active workbook's name, and SetActiveWorkbook activates a
 * workbook by name. RestoreDefault on the base then reactivates the saved workbook.
 */
using Microsoft.Office.Interop.Excel;

namespace Talrotro.Util.Excel
{
    /// <summary>The active workbook, by name.</summary>
    public class ExcelActiveWorkbook : ExcelApplicationSetting<string>
    {
        public ExcelActiveWorkbook(int retryCount, int retryInterval) : base(retryCount, retryInterval)
        {
        }

        public void SaveDefaultActiveWorkbook(Application app)
        {
            this.SaveDefaultMode(app);
        }

        public void SetActiveWorkbook(Application app, string bookName)
        {
            this.SetNewMode(app, bookName);
        }

        protected override string Get(Application app)
        {
            return app.ActiveWorkbook.Name;
        }

        protected override void Set(Application app, string value)
        {
            app.Workbooks[value].Activate();
        }
    }
}
