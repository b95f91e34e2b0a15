using System.Collections.Generic;
using Talrotro.Excel.FormulaRendering;
using Talrotro.OfficeTools.DataModel;
using Talrotro.OfficeTools.Function.Metadata;

namespace Talrotro.Excel.FormulaConverter
{
    /// <summary>
    /// Converts the intraday, date and time functions and the RTD link; hands the other legacy
    /// functions to the factory that it wraps.
    /// </summary>
    public class FormulaConverterFactoryExt : FormulaConverterFactoryBase
    {
        private readonly IFormulaConverterFactory factory;

        public FormulaConverterFactoryExt(ExcelFormulaStringBuilder builder, ExcelFieldDisassembler fieldDisassembler, FieldAndOverrideParser fieldAndOverrideParser, IFormulaConverterFactory factory)
            : base(builder, fieldDisassembler, fieldAndOverrideParser)
        {
            this.factory = factory;
        }

        public override string[] ConvertCall(string legacyName, IList<string> arguments, bool split)
        {
            switch (legacyName.ToUpperInvariant())
            {
                case "RTD":
                    // RTD(server, topic server, security, field, ...): the security is one cell.
                    return this.ConvertDataCall(FunctionMetadata.NewName(legacyName), arguments, 3, security => new string[] { security }, split);
                case "BLPI":
                case "BLPIA":
                case "BLPIB":
                case "BLPIT":
                case "BLPB":
                case "BLPTODAY":
                case "BLPNOW":
                    return new string[] { this.builder.MakeCall(FunctionMetadata.NewName(legacyName), arguments) };
                default:
                    return this.factory.ConvertCall(legacyName, arguments, split);
            }
        }
    }
}
