using System;
using Microsoft.Office.Interop.Excel;
using Talrotro.OfficeTools.Function.Metadata;
using Talrotro.Util;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Writes the converted formulas into the workbook. A formula that can't be converted stays as
    /// it is.
    /// </summary>
    public class ExcelConversionOutput : IConversionOutput
    {
        private const int RETRY_COUNT = 50;
        private const int RETRY_INTERVAL = 100;

        private readonly Application app;

        public ExcelConversionOutput(Application app)
        {
            this.app = app;
        }

        public delegate void Counter();

        /// <summary>Raised once per found formula, converted or not.</summary>
        public event Counter counterEvent;

        public int Output(string address, IFormulaConverter formulaConverter)
        {
            string[] converted = null;
            try
            {
                converted = formulaConverter.Convert(int.MaxValue);
            }
            catch (ArgumentException)
            {
            }
            catch (FunctionMetadata.InvalidStandardKeyException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            if (converted != null)
            {
                this.Write(new ExcelAddress(address, false), formulaConverter, converted);
            }

            if (null != this.counterEvent)
            {
                this.counterEvent();
            }
            return converted == null ? 0 : converted.Length;
        }

        /// <summary>
        /// A split array is cleared and gets one formula per cell of its area, row by row; else
        /// the formula, or array formula, is written in place.
        /// </summary>
        private void Write(ExcelAddress address, IFormulaConverter formulaConverter, string[] converted)
        {
            new CommandVBA(delegate
            {
                Range range = ((Worksheet)this.app.Workbooks[address.Book].Worksheets[address.Sheet]).get_Range(address.Range);
                if (formulaConverter.ConvertedIsArray)
                {
                    range.FormulaArray = converted[0];
                }
                else if (formulaConverter.OriginalIsArray)
                {
                    range.ClearContents();
                    int index = 0;
                    foreach (Range cell in range.Cells)
                    {
                        if (index < converted.Length)
                        {
                            cell.Formula = converted[index++];
                        }
                    }
                }
                else
                {
                    range.Formula = converted[0];
                }
            }).ExecuteCommandRepeat(RETRY_COUNT, RETRY_INTERVAL);
        }
    }
}
