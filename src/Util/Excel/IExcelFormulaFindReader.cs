using System;

namespace Talrotro.Util.Excel
{
    /// <summary>
    /// Reads found formulas forward, one at a time: Read moves to the next one and returns false
    /// after the last.
    /// </summary>
    public interface IExcelFormulaFindReader : IDisposable
    {
        bool Read();

        /// <summary>External address of the cell, or of the whole area of an array formula.</summary>
        string Address { get; }

        string Formula { get; }

        bool IsArray { get; }
    }
}
