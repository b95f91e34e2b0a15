/*
 * Adapts the application's EnableEvents flag to the generic ExcelApplicationSetting base: Get
 * reads it, Set writes it, and the retry count and interval go unchanged to the base.
 */
using Microsoft.Office.Interop.Excel;

namespace Talrotro.Util.Excel
{
    public class ExcelEnableEvents : ExcelApplicationSetting<bool>
    {
        public ExcelEnableEvents(int retryCount, int retryInterval) : base(retryCount, retryInterval)
        {
        }

        protected override bool Get(Application app)
        {
            return app.EnableEvents;
        }

        protected override void Set(Application app, bool value)
        {
            app.EnableEvents = value;
        }
    }
}
