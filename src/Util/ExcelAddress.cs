using System;
using System.Text.RegularExpressions;

namespace Talrotro.Util
{
    /// <summary>
    /// An external Excel address such as [Book1.xlsx]Sheet1!$A$1:$C$3 or '[My Book.xlsx]Sheet 1'!$B$2,
    /// taken apart into its book, sheet and range.
    /// </summary>
    public class ExcelAddress
    {
        private static readonly Regex PATTERN = new Regex(
            @"^(?:'(?:\[(?<book>[^\]]+)\])?(?<sheet>(?:[^']|'')+)'|(?:\[(?<book>[^\]]+)\])?(?<sheet>[^'!\[\]]+))!(?<range>\$?[A-Za-z]+\$?\d+(?::\$?[A-Za-z]+\$?\d+)?)$");

        /// <param name="bookOptional">false when the address must name its book.</param>
        public ExcelAddress(string address, bool bookOptional)
        {
            Match match = PATTERN.Match(address ?? string.Empty);
            if (!match.Success || (!bookOptional && !match.Groups["book"].Success))
            {
                throw new ArgumentException("'" + address + "' is not an external Excel address.", "address");
            }

            this.Book = match.Groups["book"].Success ? match.Groups["book"].Value : null;
            this.Sheet = match.Groups["sheet"].Value.Replace("''", "'");
            this.Range = match.Groups["range"].Value;
        }

        public string Book { get; private set; }

        public string Sheet { get; private set; }

        public string Range { get; private set; }
    }
}
