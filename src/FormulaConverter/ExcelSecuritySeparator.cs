using System;
using System.Collections.Generic;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Takes apart the security argument of a legacy call, and the item of a DDE link.
    /// </summary>
    public class ExcelSecuritySeparator
    {
        /// <summary>One reference per cell for a range of several cells; else the argument as written.</summary>
        public IList<string> Separate(string security)
        {
            IList<string> cells = FormulaSyntax.ExpandRange(security);
            return cells != null && cells.Count > 1 ? cells : new string[] { security };
        }

        /// <summary>Splits a DDE item 'security,field' at its first comma.</summary>
        public void SplitDdeItem(string item, out string security, out string field)
        {
            int comma = item.IndexOf(',');
            if (comma < 0)
            {
                throw new ArgumentException("The DDE item '" + item + "' has no field after its security.");
            }
            security = item.Substring(0, comma).Trim();
            field = item.Substring(comma + 1).Trim();
        }
    }
}
