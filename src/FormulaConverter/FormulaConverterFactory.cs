/*
 * Renders the BLP family and the DDE link as new calls, and returns null for any other name so
 * that a wrapping factory can fall back on it. A DDE item is split at its first comma into two
 * literals. The BLP names go through the shared data-call rendering, with the security range
 * expanded to one reference per cell.
 */
using System.Collections.Generic;
using Talrotro.Excel.FormulaRendering;
using Talrotro.OfficeTools.DataModel;
using Talrotro.OfficeTools.Function.Metadata;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Converts BLP, BLPH, BLPSH and BLPSH2 to BDP, BDH and BDS, and the DDE link to BQUOTE.
    /// </summary>
    public class FormulaConverterFactory : FormulaConverterFactoryBase
    {
        private readonly ExcelSecuritySeparator securitySeparator;

        public FormulaConverterFactory(ExcelFormulaStringBuilder builder, ExcelFieldDisassembler fieldDisassembler, FieldAndOverrideParser fieldAndOverrideParser, ExcelSecuritySeparator securitySeparator)
            : base(builder, fieldDisassembler, fieldAndOverrideParser)
        {
            this.securitySeparator = securitySeparator;
        }

        public override string[] ConvertCall(string legacyName, IList<string> arguments, bool split)
        {
            // Upper-casing lets names in any case match, so blpsh2 takes the BLPSH2 case.
            switch (legacyName.ToUpperInvariant())
            {
                case FunctionMetadata.DDE_LINK:
                    string security, field;
                    // The link's only argument is its item text; an item without a comma throws
                    // ArgumentException, and the output counts that formula as not converted.
                    this.securitySeparator.SplitDdeItem(arguments[0], out security, out field);
                    return new string[] { this.builder.MakeCall(FunctionMetadata.NewName(legacyName), new string[] { this.builder.MakeLiteral(security), this.builder.MakeLiteral(field) }) };
                case "BLP":
                case "BLPH":
                case "BLPSH":
                case "BLPSH2":
                    // fieldIndex 1 because in BLP(A1,"PX_LAST") the security is argument 0 and the
                    // field is argument 1.
                    return this.ConvertDataCall(FunctionMetadata.NewName(legacyName), arguments, 1, this.securitySeparator.Separate, split);
                default:
                    return null;
            }
        }
    }
}
