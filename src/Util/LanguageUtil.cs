using System.Configuration;
using System.Globalization;
using System.Threading;

namespace Talrotro.Util
{
    public static class LanguageUtil
    {
        /// <summary>
        /// Sets the thread's UI culture to the one chosen in the appSettings key
        /// UserInterfaceCulture; without a choice the culture stays as it is.
        /// </summary>
        public static void SetExplicitUserInterfaceCulture()
        {
            string culture = ConfigurationManager.AppSettings["UserInterfaceCulture"];
            if (!string.IsNullOrEmpty(culture))
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            }
        }
    }
}
