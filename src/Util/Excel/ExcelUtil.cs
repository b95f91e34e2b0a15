using System.Runtime.InteropServices;

namespace Talrotro.Util.Excel
{
    public static class ExcelUtil
    {
        /// <summary>Releases the object when it is a COM object, and clears the reference.</summary>
        public static void Release<T>(ref T comObject) where T : class
        {
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
            comObject = null;
        }
    }
}
