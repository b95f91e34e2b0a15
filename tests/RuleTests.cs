/*
 * Unit tests that pin down the behaviour the conversion jobs depend on. The tests cover rewriting
 * legacy formula calls into their replacements, rejecting input that cannot be converted, and
 * parsing workbook addresses. They also check retries around busy COM calls, finding matching
 * formulas in a range, sheet and selection helpers, and restoring the cursor and calculation mode.
 * Workbook tests build their input through Excel, which writes plain-text books into a fresh temp
 * folder and opens them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Talrotro.Excel.FormulaConversionTool;
using Talrotro.Excel.FormulaConverter;
using Talrotro.Excel.FormulaRendering;
using Talrotro.OfficeTools.DataModel;
using Talrotro.OfficeTools.Function.Metadata;
using Talrotro.Util;
using Talrotro.Util.Excel;
using Xunit;
using ExcelApplication = Microsoft.Office.Interop.Excel.Application;

namespace FormulaConversionTool.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Cell values the field lookup resolves; D1 holds a field list with an override, so
        /// references to it expand just like the same text inlined.
        /// </summary>
        private static readonly Dictionary<string, string> CELLS = new Dictionary<string, string>
        {
            { "B1", "PX_LAST" }, { "C1", "PX_OPEN" }, { "D1", "PX_LAST,EQY_FUND_CRNCY=EUR" }
        };

        /// <summary>The converter chain as ConversionTool.FindAndConvert builds it.</summary>
        private static string[] Convert(string formula, bool isArray)
        {
            ExcelFormulaStringBuilder builder = new ExcelFormulaStringBuilder();
            // Any cell outside CELLS resolves to an empty string rather than failing.
            ExcelFieldDisassembler fields = new ExcelFieldDisassembler(cell => CELLS.ContainsKey(cell) ? CELLS[cell] : string.Empty, builder.MakeLiteral);
            FormulaConverterFactory factory = new FormulaConverterFactory(builder, fields, new FieldAndOverrideParser(), new ExcelSecuritySeparator());
            // Passing int.MaxValue as the limit lets one formula yield as many output formulas as
            // the array case needs.
            return new FormulaConverterFactoryExt(builder, fields, new FieldAndOverrideParser(), factory).Create(formula, isArray).Convert(int.MaxValue);
        }

        private static ExcelApplication Excel(params string[] books)
        {
            // A new GUID-named folder keeps runs apart, so books from one test never collide with
            // another's.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string[] paths = new string[books.Length];
            for (int i = 0; i < books.Length; i++)
            {
                // Names run Book1.txt, Book2.txt and on in argument order, which the address
                // assertions below rely on.
                paths[i] = Path.Combine(folder, "Book" + (i + 1) + ".txt");
                File.WriteAllText(paths[i], books[i]);
            }
            return new ExcelApplication(paths);
        }

        /// <summary>
        /// In the array case A2:A3 crossed with B1:C1 gives four formulas, with rows of the first
        /// range outermost. In the IF case only the real BLPSH2 call changes; the BLP( inside the
        /// string literal is left as it is.
        /// </summary>
        [Theory]
        [InlineData("=BLP(\"IBM US Equity\",\"PX_LAST\")", false, "=BDP(\"IBM US Equity\",\"PX_LAST\")")]
        [InlineData("=BLP(A1,B1)*100", false, "=BDP(A1,B1)*100")]
        [InlineData("=BLP(A1,\"PX_LAST,EQY_FUND_CRNCY=EUR\")", false, "=BDP(A1,\"PX_LAST\",\"EQY_FUND_CRNCY\",\"EUR\")")]
        [InlineData("=BLP(A1,D1)", false, "=BDP(A1,\"PX_LAST\",\"EQY_FUND_CRNCY\",\"EUR\")")]
        [InlineData("=BLP(A2:A3,B1:C1)", true, "=BDP(A2,B1) =BDP(A2,C1) =BDP(A3,B1) =BDP(A3,C1)")]
        [InlineData("=BLPH(A1,\"PX_LAST\",\"1/1/2024\",\"12/31/2024\")", false, "=BDH(A1,\"PX_LAST\",\"1/1/2024\",\"12/31/2024\")")]
        [InlineData("=BLP|M!'IBM US Equity,PX_LAST'", false, "=BQUOTE(\"IBM US Equity\",\"PX_LAST\")")]
        [InlineData("=blpnow()-BLPTODAY()", false, "=BNOW()-BTODAY()")]
        [InlineData("=RTD(\"talrotro.rtd\",,A1,\"LAST_PRICE\")", false, "=BDP(A1,\"LAST_PRICE\")")]
        [InlineData("=IF(A1=\"BLP(\"\")\",BLPSH2(A1,\"X\",{1,2}),0)", true, "=IF(A1=\"BLP(\"\")\",BDS(A1,\"X\",{1,2}),0)")]
        public void Convert_ReplacesEachLegacyCall(string formula, bool isArray, string expected)
        {
            // Outputs are joined with single spaces, so a single-formula result compares as is.
            Assert.Equal(expected, string.Join(" ", Convert(formula, isArray)));
        }

        /// <summary>
        /// The cases cover a missing argument, a range that needs array mode, an unclosed quote or
        /// parenthesis, and a DDE form without quoted text. They also cover an invalid override
        /// key, an unknown function name, and a formula whose only match sits inside a string.
        /// </summary>
        [Theory]
        [InlineData("=BLP(A1)", typeof(ArgumentException))]
        [InlineData("=BLP(A1:A2,B1)", typeof(ArgumentException))]
        [InlineData("=BLP(A1,\"PX_LAST)", typeof(ArgumentException))]
        [InlineData("=BLP(A1,B1", typeof(ArgumentException))]
        [InlineData("=BLP|M!IBM", typeof(ArgumentException))]
        [InlineData("=BLP(A1,\"PX_LAST,1X=2\")", typeof(FunctionMetadata.InvalidStandardKeyException))]
        [InlineData("=MYBLP(1)", typeof(FunctionMetadata.InvalidStandardKeyException))]
        [InlineData("=CONCATENATE(\"blp(\")", typeof(InvalidOperationException))]
        public void Convert_RejectsWhatItCannotConvert(string formula, Type error)
        {
            Assert.Throws(error, () => Convert(formula, false));
        }

        [Theory]
        [InlineData("[Book1.txt]Sheet1!$A$1:$C$3", "Book1.txt", "Sheet1", "$A$1:$C$3")]
        [InlineData("'[My Book.txt]Sheet ''1'''!$B$2", "My Book.txt", "Sheet '1'", "$B$2")]
        public void ExcelAddress_TakesApartBookSheetAndRange(string text, string book, string sheet, string range)
        {
            // The quoted form shows that doubled apostrophes in a sheet name come back as single
            // ones, as in Sheet '1'.
            ExcelAddress address = new ExcelAddress(text, false);

            Assert.Equal(new[] { book, sheet, range }, new[] { address.Book, address.Sheet, address.Range });
            // Without the '!' separator the text no longer parses.
            Assert.Throws<ArgumentException>(() => new ExcelAddress(text.Replace("!", " "), false));
        }

        [Fact]
        public void CommandVBA_RetriesOnlyWhileExcelIsBusy()
        {
            int calls = 0;
            // The first two calls throw a busy code and the third succeeds, so the call count
            // stops at 3, under the limit of 5.
            new CommandVBA(delegate { if (++calls < 3) throw new COMException("busy", -2147417846); }).ExecuteCommandRepeat(5, 1);
            Assert.Equal(3, calls);

            calls = 0;
            // A different busy code is also retried, up to the limit of 4 calls, and the last
            // exception is then rethrown.
            Assert.Throws<COMException>(() => new CommandVBA(delegate { calls++; throw new COMException("busy", -2146777998); }).ExecuteCommandRepeat(4, 1));
            Assert.Equal(4, calls);

            calls = 0;
            // Any other error code is rethrown at once, without a retry.
            Assert.Throws<COMException>(() => new CommandVBA(delegate { calls++; throw new COMException("other", -1); }).ExecuteCommandRepeat(4, 1));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void Finder_MatchesAnyCaseAndArraysOnceWithinTheRange()
        {
            // D1 lies outside the searched range and A2 holds no match, so neither shows up.
            ExcelApplication app = Excel("Sheet1!A1\t=blp(1)\nSheet1!B1:C2\t{=BLP(A1)}\nSheet1!D1\t=BLP(2)\nSheet1!A2\t=SUM(1)\n");
            List<string> found = new List<string>();
            using (IExcelFormulaFindReader reader = new ExcelFormulaFinderVba(app).Execute(new ExcelAddress("[Book1.txt]Sheet1!$A$1:$C$2", false), "BLP(", true))
            {
                while (reader.Read())
                {
                    found.Add(reader.Address + " " + reader.Formula + " " + reader.IsArray);
                }
            }

            // The match on lowercase blp shows case is ignored. The array over B1:C2 is reported
            // once, by its whole address.
            Assert.Equal(new[] { "[Book1.txt]Sheet1!$A$1 =blp(1) False", "[Book1.txt]Sheet1!$B$1:$C$2 =BLP(A1) True" }, found);
        }

        [Fact]
        public void ExcelUtilVba_ReservedNamesAndScopeAddresses()
        {
            // Book1 defines a name on bds and Book2 a name BDPX; only Book1 counts as having a
            // reserved name.
            ExcelApplication app = Excel("Sheet1!A1\t1\nSheet2!B2:C3\t2\nname\tSheet2!bds\tSheet2!B2\nselect\tSheet2!B2\n", "Sheet1!A1\t1\nname\tBDPX\tSheet1!A1\n");

            Assert.True(ExcelUtilVba.BBCheckForReservedNameRange(app, "Book1.txt"));
            Assert.False(ExcelUtilVba.BBCheckForReservedNameRange(app, "Book2.txt"));
            Assert.Equal("[Book1.txt]Sheet2!$B$2", ExcelUtilVba.CurrentSelection(app));
            // The expected address is the whole used block of Sheet2, which is the sheet of the
            // selection.
            Assert.Equal("[Book1.txt]Sheet2!$B$2:$C$3", ExcelUtilVba.CurrentSheetAddress(app));
            Assert.Equal(new object[] { "[Book1.txt]Sheet1!$A$1", "[Book1.txt]Sheet2!$B$2:$C$3" }, (object[])ExcelUtilVba.SheetsAddress(app, false));
            // With true the result grows from two to three entries, one more than Book1's two
            // sheets.
            Assert.Equal(3, ((object[])ExcelUtilVba.SheetsAddress(app, true)).Length);
        }

        [Fact]
        public void ConversionState_WaitCursorAndManualCalculationForItsScope()
        {
            ExcelApplication app = Excel("Sheet1!A1\t1\n");
            using (Form form = new Form())
            {
                // The wait cursor and manual calculation apply only while the state object is
                // alive.
                using (new ConversionState(app, form))
                {
                    Assert.Equal(Cursors.WaitCursor, form.Cursor);
                    Assert.Equal(XlCalculation.xlCalculationManual, app.Calculation);
                }

                // Disposing puts back the default cursor and automatic calculation.
                Assert.Equal(Cursors.Default, form.Cursor);
                Assert.Equal(XlCalculation.xlCalculationAutomatic, app.Calculation);
            }
        }
    }
}
