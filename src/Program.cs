/*
 * Starts the conversion dialog only when this process creates the named mutex, so just one
 * instance runs in the session. A second start, or one denied access to an existing mutex, only
 * logs and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using Talrotro.Util;

namespace Talrotro.Excel.FormulaConversionTool
{
    static class Program
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool mutexGrabbed;
            Mutex instanceMutex = null;
            try
            {
                // mutexGrabbed is true only when this call creates the mutex; an existing one
                // leaves it false.
                instanceMutex = new Mutex(false, "BxlaFCT_{9685C1C6-89FD-4084-8E25-A0AA8E7335E1}", out mutexGrabbed);
            }
            catch (UnauthorizedAccessException)
            {
                LOGGER.Trace("Mutex unauthorized access. Already running under different profile.");
                mutexGrabbed = false;
            }

            if (mutexGrabbed)
            {
                Application.EnableVisualStyles();
                LanguageUtil.SetExplicitUserInterfaceCulture();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ConversionTool(args));
            }
            else
            {
                LOGGER.Trace("Terminating ... bxlafct instance is already running.");
            }

            // The mutex is held until Run returns, so any later start sees it for as long as the
            // dialog is open.
            if (instanceMutex != null)
            {
                instanceMutex.Dispose();
            }
        }
    }
}
