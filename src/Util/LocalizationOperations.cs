/*
 * Gives the full path of FormulaConversionTool.chm in the application domain's base directory,
 * beside the program.
 */
using System;
using System.IO;

namespace Talrotro.Util
{
    public static class LocalizationOperations
    {
        /// <summary>The help file beside the program.</summary>
        public static string HelpFileName
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FormulaConversionTool.chm"); }
        }
    }
}
