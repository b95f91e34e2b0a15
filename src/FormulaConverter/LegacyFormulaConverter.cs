/*
 * Converts one formula by scanning it left to right into a builder. String literals are copied
 * whole, and other characters are copied one by one while a parenthesis depth is kept. A name that
 * starts a legacy call or DDE link is replaced by the factory's first rendered call. An array
 * formula that is exactly one BLP call returns early, with one formula per security and field.
 * ConvertedIsArray is set by each Convert, so it is meaningful only after a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Talrotro.OfficeTools.Function.Metadata;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Converts one formula: each legacy call in it is replaced by what the factory renders for
    /// it, the rest of the formula stays as written.
    /// </summary>
    internal class LegacyFormulaConverter : IFormulaConverter
    {
        /// <summary>
        /// \G anchors the match at the index passed to Match, so only a link right after the name
        /// counts. The item is the quoted text after '!', with '' standing for one quote.
        /// </summary>
        private static readonly Regex DDE_ITEM = new Regex(@"\G\|[^!]*!'(?<item>(?:[^']|'')*)'");

        private readonly IFormulaConverterFactory factory;

        public LegacyFormulaConverter(IFormulaConverterFactory factory, string formula, bool isArray)
        {
            this.factory = factory;
            this.OriginalFormula = formula;
            this.OriginalIsArray = isArray;
        }

        public string OriginalFormula { get; private set; }

        public bool OriginalIsArray { get; private set; }

        public bool ConvertedIsArray { get; private set; }

        public string[] Convert(int formulaCountLimit)
        {
            string formula = this.OriginalFormula;
            StringBuilder converted = new StringBuilder();
            int calls = 0;
            int depth = 0;
            // This is reset on each run, since only the split path below clears it.
            this.ConvertedIsArray = this.OriginalIsArray;
            for (int i = 0; i < formula.Length;)
            {
                char c = formula[i];
                if (c == '"')
                {
                    int end = FormulaSyntax.EndOfLiteral(formula, i);
                    converted.Append(formula, i, end - i);
                    i = end;
                    continue;
                }
                // A letter right after a name character continues a name or number, such as the B
                // in 1B, and is copied as plain text; only the start of a name is looked up.
                if (!FormulaSyntax.IsNameStart(c) || (i > 0 && FormulaSyntax.IsNameChar(formula[i - 1])))
                {
                    // Only parentheses are counted here; a call read by ReadArguments is skipped
                    // whole and never reaches this line.
                    depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                    if (depth < 0)
                    {
                        throw new ArgumentException("Unbalanced parentheses in " + formula);
                    }
                    converted.Append(c);
                    i++;
                    continue;
                }

                int nameEnd = i;
                while (nameEnd < formula.Length && FormulaSyntax.IsNameChar(formula[nameEnd]))
                {
                    nameEnd++;
                }
                string name = formula.Substring(i, nameEnd - i);
                List<string> arguments = new List<string>();
                string[] rendered = null;
                int next = nameEnd;
                // NewName throws InvalidStandardKeyException for an unknown name that holds BLP,
                // such as BLPX(, and the output treats that formula as not converted.
                if (nameEnd < formula.Length && formula[nameEnd] == '(' && FunctionMetadata.NewName(name) != null)
                {
                    // Other calls are read on by the loop, so that legacy calls inside them are found.
                    int close = FormulaSyntax.ReadArguments(formula, nameEnd, arguments);
                    // RTD counts as legacy only when its first argument is the literal
                    // talrotro.rtd, in any case; any other RTD call is copied by name and its
                    // arguments are scanned on.
                    bool legacy = !name.Equals("RTD", StringComparison.OrdinalIgnoreCase)
                        || (arguments.Count > 0 && FunctionMetadata.RTD_SERVER.Equals(FormulaSyntax.Unquote(arguments[0]), StringComparison.OrdinalIgnoreCase));
                    if (legacy)
                    {
                        // An array formula that is one BLP call gives one formula per security and field.
                        bool split = this.OriginalIsArray && name.Equals("BLP", StringComparison.OrdinalIgnoreCase)
                            && i == 1 && formula[0] == '=' && close == formula.Length - 1;
                        rendered = this.factory.ConvertCall(name, arguments, split);
                        next = close + 1;
                        if (split)
                        {
                            // A split that renders more formulas than formulaCountLimit throws
                            // before anything is returned.
                            if (rendered.Length > formulaCountLimit)
                            {
                                throw new ArgumentOutOfRangeException("formulaCountLimit", "The array gives " + rendered.Length
                                    + " formulas, more than the limit of " + formulaCountLimit + ".");
                            }
                            this.ConvertedIsArray = false;
                            return rendered.Select(call => "=" + call).ToArray();
                        }
                    }
                }
                else if (nameEnd < formula.Length && formula[nameEnd] == '|' && FunctionMetadata.DDE_LINK.Equals(name + "|", StringComparison.OrdinalIgnoreCase))
                {
                    Match item = DDE_ITEM.Match(formula, nameEnd);
                    if (!item.Success)
                    {
                        throw new ArgumentException("Malformed DDE link in " + formula);
                    }
                    // Doubled quotes in the item are undone, so 'a''b,F' gives a'b,F.
                    arguments.Add(item.Groups["item"].Value.Replace("''", "'"));
                    rendered = this.factory.ConvertCall(FunctionMetadata.DDE_LINK, arguments, false);
                    // Scanning resumes after the bar, the topic and the quoted item.
                    next = nameEnd + item.Length;
                }

                // Without a rendering, only the name is copied and scanning resumes right after
                // it. Without split, ConvertDataCall gives a single call, so rendered[0] is all of
                // it.
                converted.Append(rendered != null ? rendered[0] : name);
                calls += rendered != null ? 1 : 0;
                i = next;
            }

            // A parenthesis still open at the end throws.
            if (depth != 0)
            {
                throw new ArgumentException("Unbalanced parentheses in " + formula);
            }
            // A formula with no legacy call throws InvalidOperationException, and the output
            // counts it as nothing converted.
            if (calls == 0)
            {
                throw new InvalidOperationException("No legacy function to convert in " + formula);
            }
            return new string[] { converted.ToString() };
        }
    }
}
