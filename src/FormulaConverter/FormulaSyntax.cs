using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// The pieces of Excel formula text that the conversion reads: string literals, call arguments
    /// and cell references.
    /// </summary>
    internal static class FormulaSyntax
    {
        private static readonly Regex REFERENCE = new Regex(
            @"^(?<sheet>(?:'(?:[^']|'')+'|[^'!:(),""]+)!)?(?<c1>\$?[A-Za-z]{1,3})(?<r1>\$?\d+)(?::(?<c2>\$?[A-Za-z]{1,3})(?<r2>\$?\d+))?$");

        public static bool IsNameStart(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        public static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '.';
        }

        /// <summary>The index after the string literal that opens at start; "" inside is a quote.</summary>
        public static int EndOfLiteral(string text, int start)
        {
            for (int i = start + 1; i < text.Length; i++)
            {
                if (text[i] == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        i++;
                        continue;
                    }
                    return i + 1;
                }
            }
            throw new ArgumentException("Unbalanced quotes in " + text);
        }

        /// <summary>
        /// Adds the arguments of the call whose '(' stands at open, split at its top-level commas,
        /// and returns the index of its ')'.
        /// </summary>
        public static int ReadArguments(string text, int open, List<string> arguments)
        {
            int depth = 0;
            int start = open + 1;
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    i = EndOfLiteral(text, i) - 1;
                }
                else if (c == '(' || c == '{')
                {
                    depth++;
                }
                else if ((c == ')' || c == '}') && --depth == 0)
                {
                    if (arguments.Count > 0 || i > start)
                    {
                        arguments.Add(text.Substring(start, i - start));
                    }
                    return i;
                }
                else if (c == ',' && depth == 1)
                {
                    arguments.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            throw new ArgumentException("Unbalanced parentheses in " + text);
        }

        /// <summary>
        /// The text of a whole string literal; null for anything else. Its quotes are known to be
        /// balanced.
        /// </summary>
        public static string Unquote(string expression)
        {
            string trimmed = expression.Trim();
            if (trimmed.Length < 2 || trimmed[0] != '"' || EndOfLiteral(trimmed, 0) != trimmed.Length)
            {
                return null;
            }
            return trimmed.Substring(1, trimmed.Length - 2).Replace("\"\"", "\"");
        }

        /// <summary>
        /// The cells of a cell or range reference, row by row, each written like the range's first
        /// cell; null for anything that is no reference.
        /// </summary>
        public static IList<string> ExpandRange(string expression)
        {
            Match match = REFERENCE.Match(expression.Trim());
            if (!match.Success)
            {
                return null;
            }
            if (!match.Groups["c2"].Success)
            {
                return new string[] { expression.Trim() };
            }

            string sheet = match.Groups["sheet"].Value;
            string columnMark = match.Groups["c1"].Value.StartsWith("$") ? "$" : string.Empty;
            string rowMark = match.Groups["r1"].Value.StartsWith("$") ? "$" : string.Empty;
            int row1 = int.Parse(match.Groups["r1"].Value.TrimStart('$'));
            int row2 = int.Parse(match.Groups["r2"].Value.TrimStart('$'));
            int column1 = ColumnNumber(match.Groups["c1"].Value);
            int column2 = ColumnNumber(match.Groups["c2"].Value);
            List<string> cells = new List<string>();
            for (int row = Math.Min(row1, row2); row <= Math.Max(row1, row2); row++)
            {
                for (int column = Math.Min(column1, column2); column <= Math.Max(column1, column2); column++)
                {
                    cells.Add(sheet + columnMark + ColumnName(column) + rowMark + row);
                }
            }
            return cells;
        }

        private static int ColumnNumber(string name)
        {
            return name.TrimStart('$').ToUpperInvariant().Aggregate(0, (number, letter) => number * 26 + letter - 'A' + 1);
        }

        private static string ColumnName(int number)
        {
            return number == 0 ? string.Empty : ColumnName((number - 1) / 26) + (char)('A' + (number - 1) % 26);
        }
    }
}
