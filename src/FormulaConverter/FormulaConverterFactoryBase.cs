/*
 * Shared by the two factories. Create ties each new converter to this factory, so the converter
 * calls back into ConvertCall for every legacy call it finds. ConvertDataCall splits the field
 * argument into items and sorts them into fields and override pairs. It then expands the security
 * and builds one call per security and field, with the arguments after the field and then the
 * overrides appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrotro.Excel.FormulaRendering;
using Talrotro.OfficeTools.DataModel;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// What both factories share: making the converter, and rendering a data call
    /// new(security, field, the other arguments as written, then the override pairs).
    /// </summary>
    public abstract class FormulaConverterFactoryBase : IFormulaConverterFactory
    {
        protected readonly ExcelFormulaStringBuilder builder;
        private readonly ExcelFieldDisassembler fieldDisassembler;
        private readonly FieldAndOverrideParser fieldAndOverrideParser;

        protected FormulaConverterFactoryBase(ExcelFormulaStringBuilder builder, ExcelFieldDisassembler fieldDisassembler, FieldAndOverrideParser fieldAndOverrideParser)
        {
            this.builder = builder;
            this.fieldDisassembler = fieldDisassembler;
            this.fieldAndOverrideParser = fieldAndOverrideParser;
        }

        public IFormulaConverter Create(string formula, bool isArray)
        {
            return new LegacyFormulaConverter(this, formula, isArray);
        }

        public abstract string[] ConvertCall(string legacyName, IList<string> arguments, bool split);

        /// <summary>
        /// The security stands right before the field at fieldIndex, and separate gives its
        /// securities. Without split, several securities or fields throw ArgumentException.
        /// </summary>
        protected string[] ConvertDataCall(string newName, IList<string> arguments, int fieldIndex, Func<string, IList<string>> separate, bool split)
        {
            // Both the security and the field must be present and not blank; with fieldIndex 1,
            // BLP(A1) has Count 1 and throws.
            if (arguments.Count <= fieldIndex || arguments[fieldIndex - 1].Trim().Length == 0 || arguments[fieldIndex].Trim().Length == 0)
            {
                throw new ArgumentException(newName + " needs a security and a field.");
            }

            List<string> fields = new List<string>();
            List<string> overrides = new List<string>();
            // Only a quoted item can be an override: "\"K=1\"" becomes the two literals "K" and
            // "1", while an unquoted item such as a cell reference stays a field. An override key
            // that doesn't parse throws InvalidStandardKeyException.
            foreach (string item in this.fieldDisassembler.Disassemble(arguments[fieldIndex]))
            {
                string text = FormulaSyntax.Unquote(item);
                string key, value;
                if (text != null && this.fieldAndOverrideParser.TryParseOverride(text, out key, out value))
                {
                    overrides.Add(this.builder.MakeLiteral(key));
                    overrides.Add(this.builder.MakeLiteral(value));
                }
                else
                {
                    fields.Add(item);
                }
            }

            IList<string> securities = separate(arguments[fieldIndex - 1]);
            if (fields.Count == 0)
            {
                throw new ArgumentException(newName + " needs a field besides its overrides.");
            }
            // Securities A1:A2 with the fields "F1,F2" give 2 * 2 = 4 calls, which are allowed
            // only when split; one security and one field always pass.
            if (!split && securities.Count * fields.Count > 1)
            {
                throw new ArgumentException("Several securities or fields need an array formula that is one BLP call.");
            }

            // The arguments after the field come first and the overrides last, so
            // BLP(A1,"F,K=V",x) renders as BDP(A1,"F",x,"K","V").
            IEnumerable<string> rest = arguments.Skip(fieldIndex + 1).Concat(overrides);
            // The order is security-major: securities S1,S2 and fields F1,F2 give S1F1, S1F2,
            // S2F1, S2F2, which is the order the split formulas are returned in.
            return securities.SelectMany(security => fields.Select(field =>
                this.builder.MakeCall(newName, new string[] { security, field }.Concat(rest)))).ToArray();
        }
    }
}
