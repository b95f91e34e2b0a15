using Microsoft.Office.Interop.Excel;

namespace Talrotro.Util.Excel
{
    /// <summary>
    /// One setting of Excel's that a run changes: its value is saved first and put back afterwards.
    /// Every Excel call is retried while Excel is busy.
    /// </summary>
    public abstract class ExcelApplicationSetting<T>
    {
        private readonly int retryCount;
        private readonly int retryInterval;
        private T defaultValue;
        private bool saved;

        protected ExcelApplicationSetting(int retryCount, int retryInterval)
        {
            this.retryCount = retryCount;
            this.retryInterval = retryInterval;
        }

        protected abstract T Get(Application app);

        protected abstract void Set(Application app, T value);

        public void SaveDefaultMode(Application app)
        {
            this.saved = false;
            new CommandVBA(delegate { this.defaultValue = this.Get(app); }).ExecuteCommandRepeat(this.retryCount, this.retryInterval);
            this.saved = true;
        }

        public void SetNewMode(Application app, T value)
        {
            new CommandVBA(delegate { this.Set(app, value); }).ExecuteCommandRepeat(this.retryCount, this.retryInterval);
        }

        /// <summary>Puts back the saved value; does nothing when none was saved.</summary>
        public void RestoreDefault(Application app)
        {
            if (this.saved)
            {
                this.SetNewMode(app, this.defaultValue);
            }
        }
    }
}
