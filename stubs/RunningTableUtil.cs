// Stand-in for the Windows running object table, which Mono doesn't have: a name gives the stand-in
// Excel running under it, started on first use with the workbook files that the name lists,
// separated by ';', the first one active.
using System.Collections.Generic;

namespace Talrotro.Util
{
    public static class RunningTableUtil
    {
        private static readonly Dictionary<string, object> RUNNING = new Dictionary<string, object>();

        public static object GetObject(string name)
        {
            lock (RUNNING)
            {
                object running;
                if (!RUNNING.TryGetValue(name, out running))
                {
                    running = new Microsoft.Office.Interop.Excel.Application(name.Split(';'));
                    RUNNING[name] = running;
                }
                return running;
            }
        }
    }
}
