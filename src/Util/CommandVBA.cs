using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Talrotro.Util
{
    /// <summary>
    /// Runs a command against Excel, trying it again while Excel answers that it is busy.
    /// </summary>
    public class CommandVBA
    {
        private const int XLCALL_FUNC_TIMEOUT = -2146777998;
        private const int EVENT_SINK_NOT_ACCESSIBLE = -2147418111;
        private const int XLCALL_APPLICATION_BUSY = -2147417846;

        private readonly Action command;

        public CommandVBA(Action command)
        {
            this.command = command;
        }

        /// <summary>
        /// Runs the command at most count times, interval ms apart, while it fails because Excel is
        /// busy; the last busy failure and every other error reach the caller.
        /// </summary>
        public void ExecuteCommandRepeat(int count, int interval)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    this.command();
                    return;
                }
                catch (COMException ex) when (attempt < count && (ex.ErrorCode == XLCALL_FUNC_TIMEOUT
                    || ex.ErrorCode == EVENT_SINK_NOT_ACCESSIBLE || ex.ErrorCode == XLCALL_APPLICATION_BUSY))
                {
                    Thread.Sleep(interval);
                }
            }
        }
    }
}
