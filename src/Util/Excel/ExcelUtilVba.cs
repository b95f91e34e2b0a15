using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Talrotro.Util.Excel
{
    /// <summary>
    /// Look-ups in Excel for the conversion. Addresses are external, such as [Book1.xlsx]Sheet1!$A$1:$C$3.
    /// </summary>
    public static class ExcelUtilVba
    {
        private static readonly string[] RESERVED_NAMES = { "BDP", "BDH", "BDS" };

        public static string CurrentSelection(Application app)
        {
            return ((Range)app.Selection).get_Address(true);
        }

        /// <summary>The used range of the active sheet.</summary>
        public static string CurrentSheetAddress(Application app)
        {
            return ((Worksheet)app.ActiveSheet).UsedRange.get_Address(true);
        }

        /// <summary>The used range of each sheet of the active workbook, or of every open one.</summary>
        public static object SheetsAddress(Application app, bool allBooks)
        {
            List<object> addresses = new List<object>();
            IEnumerable books = allBooks ? (IEnumerable)app.Workbooks : new Workbook[] { app.ActiveWorkbook };
            foreach (Workbook book in books)
            {
                foreach (Worksheet sheet in book.Worksheets)
                {
                    addresses.Add(sheet.UsedRange.get_Address(true));
                }
            }
            return addresses.ToArray();
        }

        public static string GetExcelVersion(Application app)
        {
            return app.Version;
        }

        /// <summary>
        /// True when the book defines BDP, BDH or BDS in any case, also as a sheet-level name
        /// (Sheet1!BDP).
        /// </summary>
        public static bool BBCheckForReservedNameRange(Application app, string bookName)
        {
            foreach (Name name in app.Workbooks[bookName].Names)
            {
                string localName = name.Name.Substring(name.Name.LastIndexOf('!') + 1);
                if (Array.Exists(RESERVED_NAMES, reserved => reserved.Equals(localName, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The value of the referenced cell, as the sheet's Evaluate gives it.</summary>
        public static object Evaluate(Application app, string book, string sheet, string reference)
        {
            object result = ((Worksheet)app.Workbooks[book].Worksheets[sheet]).Evaluate(reference);
            Range range = result as Range;
            return range != null ? range.Value2 : result;
        }
    }
}
