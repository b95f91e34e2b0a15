using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Talrotro.Excel.FormulaConversionTool;
using Talrotro.Excel.FormulaConverter;
using Talrotro.Excel.FormulaRendering;
using Talrotro.OfficeTools.DataModel;
using Talrotro.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FormulaConversionTool.Tests
{
    /// <summary>The jobs as the program joins them: the dialog over the stand-in Excel.</summary>
    public class DialogTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test instance; xUnit makes a new instance per test, so the books
        /// of one test never meet those of another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private ConversionTool tool;

        public DialogTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            // A test that ends with the dialog closed, such as a successful convert, leaves it
            // already disposed, so it is disposed here only when still open.
            if (this.tool != null && !this.tool.IsDisposed)
            {
                this.tool.Dispose();
            }
            Directory.Delete(this.folder, true);
        }

        /// <summary>A copy of a sample workbook, or a new one with the content given.</summary>
        private string Book(string name, string content = null)
        {
            string path = Path.Combine(this.folder, name);
            if (content == null)
            {
                // Samples such as Book1.txt must sit in the test program's base directory;
                // File.Copy throws if the target already exists in this folder.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), path);
            }
            else
            {
                File.WriteAllText(path, content);
            }
            return path;
        }

        private void Open(params string[] books)
        {
            this.tool = new ConversionTool(new string[] { string.Join(";", books) });
            this.tool.Show();
        }

        private T Field<T>(string name)
        {
            // GetField gives null for a name that is not a private instance field of
            // ConversionTool, and GetValue on it then throws NullReferenceException.
            return (T)typeof(ConversionTool).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.tool);
        }

        private string[] Rows()
        {
            // The ListView is taken as the first child control of ConversionListView.
            ListView list = (ListView)this.Field<ConversionListView>("conversionListView").Controls[0];
            // Each row becomes its subitem texts joined by '|', so a row with empty first and last
            // columns reads "|text|".
            return list.Items.Cast<ListViewItem>().Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
        }

        /// <summary>Clicks the button and pumps messages until the run ends, answering each message box.</summary>
        private void Run(string button, DialogResult answer, string scope = "radioButtonWorkbook")
        {
            // The scope is ticked before the click, so the run sees it.
            this.Field<RadioButton>(scope).Checked = true;
            System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer { Interval = 50 };
            answering.Tick += delegate
            {
                // Every open form other than the dialog is taken as a message box; the button
                // whose text equals the answer's name, "Yes" for DialogResult.Yes, is clicked, and
                // First throws when a box has no such button, so None suits only runs that show no
                // box.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form != this.tool).ToList())
                {
                    box.Controls.OfType<Button>().First(b => b.Text == answer.ToString()).PerformClick();
                }
            };
            answering.Start();
            this.Field<Button>(button).PerformClick();
            DateTime end = DateTime.Now.AddSeconds(30);
            // The loop stops when the dialog is disposed, when the convertThread field is null, or
            // after 30 seconds; DoEvents keeps the timer and the dialog running meanwhile. If the
            // field is already null after the click, nothing is pumped.
            while (!this.tool.IsDisposed && this.Field<Thread>("convertThread") != null && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            answering.Stop();
        }

        [Fact]
        public void Start_OpensDialogWithStartPrompt()
        {
            this.Open(this.Book("Book1.txt"));

            Assert.Equal("Formula Conversion Tool", this.tool.Text);
            // The one prompt row has empty address and result columns.
            Assert.Equal(new[] { "|Choose a range and press Analyze.|" }, this.Rows());
            Assert.True(this.Field<Button>("buttonAnalyze").Enabled);
            Assert.False(this.Field<Button>("buttonConvert").Enabled);
        }

        [Fact]
        public void Start_ExitsAtOnceWhileAnotherInstanceRuns()
        {
            bool created;
            // The named mutex exists while the second Main runs; created is not checked.
            using (new Mutex(false, "BxlaFCT_{9685C1C6-89FD-4084-8E25-A0AA8E7335E1}", out created))
            {
                MethodInfo main = typeof(ConversionTool).Assembly.GetType("Talrotro.Excel.FormulaConversionTool.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Thread second = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
                second.Start();

                // Main must return within ten seconds, instead of opening a dialog and waiting.
                Assert.True(second.Join(10000));
            }
        }

        [Fact]
        public void Analyze_ListsFormulasAndScopeChangeOffersAnalyzeAgain()
        {
            this.Open(this.Book("Book1.txt"));

            this.Run("buttonAnalyze", DialogResult.None);

            string[] rows = this.Rows();
            Assert.Equal(7, rows.Length);
            // The 2x2 array formula is listed once, with its whole area, and its result column
            // shows the first converted formulas followed by "...".
            Assert.Contains("[Book1.txt]Sheet1!$B$2:$C$3|{=BLP(A2:A3,B1:C1)}|=BDP(A2,B1), =BDP(A2,C1), =BDP(A3,B1), ...", rows);
            Assert.Contains("[Book1.txt]Sheet1!$E$4|=BLP(A1)|BDP needs a security and a field.", rows);
            Assert.Equal("7", this.Field<Label>("labelCounter").Text);
            Assert.False(this.Field<Button>("buttonAnalyze").Enabled);
            Assert.True(this.Field<Button>("buttonConvert").Enabled);

            // Changing the scope after an analysis drops its result: Analyze is enabled again and
            // Convert disabled.
            this.Field<RadioButton>("radioButtonSelection").Checked = true;

            Assert.True(this.Field<Button>("buttonAnalyze").Enabled);
            Assert.False(this.Field<Button>("buttonConvert").Enabled);
        }

        [Fact]
        public void Analyze_NothingFoundGivesNoneFoundRow()
        {
            // A workbook file line is a cell reference, a tab and its content; this one holds a
            // constant only.
            this.Open(this.Book("Plain.txt", "Sheet1!A1\tIBM US Equity\n"));

            this.Run("buttonAnalyze", DialogResult.None);

            Assert.Equal(new[] { "|No formulas to convert were found.|" }, this.Rows());
            Assert.False(this.Field<Button>("buttonConvert").Enabled);
        }

        [Theory]
        [InlineData("radioButtonSelection", 4)]
        [InlineData("radioButtonCurrentSheet", 5)]
        [InlineData("radioButtonAllWorkbooks", 13)]
        public void Analyze_ListsTheFormulasOfEachScope(string scope, int count)
        {
            this.Open(this.Book("Book1.txt"), this.Book("Book2.txt"));

            this.Run("buttonAnalyze", DialogResult.Yes, scope);

            Assert.Equal(count, this.Rows().Length);
        }

        [Fact]
        public void ReservedNames_AnsweredNoSkipsEverySheet()
        {
            this.Open(this.Book("Book1.txt"), this.Book("Book2.txt"));

            // With every box answered No, all sheets are skipped and the none-found row appears.
            this.Run("buttonAnalyze", DialogResult.No, "radioButtonAllWorkbooks");

            Assert.Equal(new[] { "|No formulas to convert were found.|" }, this.Rows());
        }

        [Fact]
        public void Convert_RewritesTheWorkbookAndKeepsOnlyFailedRows()
        {
            string book = this.Book("Book1.txt");
            this.Open(book);
            this.Run("buttonAnalyze", DialogResult.None);

            this.Run("buttonConvert", DialogResult.Cancel);

            Assert.Equal(new[] { "[Book1.txt]Sheet1!$E$4|=BLP(A1)|BDP needs a security and a field." }, this.Rows());
            string[] lines = File.ReadAllLines(book);
            // The array B2:C3 is split into one formula per cell, C3 getting =BDP(A3,C1).
            Assert.Contains("Sheet1!C3\t=BDP(A3,C1)", lines);
            Assert.Contains("Sheet1!E3\t=BDP(A1,\"PX_LAST\",\"EQY_FUND_CRNCY\",\"EUR\")", lines);
            Assert.Contains("Sheet2!A1:B3\t{=BDH(\"IBM US Equity\",\"PX_LAST\",\"1/1/2024\",\"12/31/2024\")}", lines);
            // The formula that failed is left as it was.
            Assert.Contains("Sheet1!E4\t=BLP(A1)", lines);

            // A second convert of the same book, answered OK, closes the dialog.
            this.Run("buttonAnalyze", DialogResult.None);
            this.Run("buttonConvert", DialogResult.OK);

            Assert.True(this.tool.IsDisposed);
        }

        [Fact]
        public void BusyExcel_SaysTheAnalysisWasInterrupted()
        {
            string book = this.Book("Book1.txt");
            this.Open(book);
            ((Microsoft.Office.Interop.Excel.Application)RunningTableUtil.GetObject(book)).Busy = true;

            this.Run("buttonAnalyze", DialogResult.None);

            Assert.Equal("Excel was busy: the analysis was interrupted.", this.Field<Label>("errorLabel").Text);
        }

        [Fact]
        public void NoExcel_AnalyzeEndsAndOffersAnalyzeAgain()
        {
            // With no argument at all there is no book to open.
            this.tool = new ConversionTool(new string[0]);
            this.tool.Show();

            this.Run("buttonAnalyze", DialogResult.None);

            // After the failed start the work thread field is reset and Analyze can be pressed
            // again.
            Assert.Null(this.Field<Thread>("convertThread"));
            Assert.True(this.Field<Button>("buttonAnalyze").Enabled);
        }

        [Fact]
        public void Help_ShowsTheTopicThroughTheAddInAndF1ThroughTheHelpFile()
        {
            this.Open(this.Book("Book1.txt"));
            // The help stub writes the topic to the console, so the console is captured and
            // restored in finally even if the call throws.
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            CancelEventArgs click = new CancelEventArgs();
            try
            {
                // OnHelpButtonClicked is protected on Form, so it is invoked through reflection
                // with an event that the dialog must cancel.
                typeof(Form).GetMethod("OnHelpButtonClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.tool, new object[] { click });
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Formula_Conversion_Tool.htm", output.ToString());
            Assert.True(click.Cancel);
            HelpProvider help = this.Field<HelpProvider>("helpProvider");
            Assert.Equal(LocalizationOperations.HelpFileName, help.HelpNamespace);
            Assert.Equal("Formula_Conversion_Tool.htm", help.GetHelpKeyword(this.tool));
        }

        [Fact]
        public void ListView_TickerCaptionsAndCountLimit()
        {
            using (ConversionListView view = new ConversionListView())
            {
                ListView list = (ListView)view.Controls[0];
                // The India conversion switches the captions and messages from formulas to
                // tickers, and Clear keeps those captions.
                view.InitIndiaConversionText();
                view.Clear();
                view.NoFormulasFoundMessage();

                Assert.Equal("Original ticker", list.Columns[1].Text);
                Assert.Equal("Converted ticker", list.Columns[2].Text);
                Assert.Equal("No tickers to convert were found.", list.Items[0].SubItems[1].Text);

                ExcelFormulaStringBuilder builder = new ExcelFormulaStringBuilder();
                // The field disassembler is given a cell lookup that always returns the empty
                // string.
                FormulaConverterFactory factory = new FormulaConverterFactory(builder, new ExcelFieldDisassembler(cell => string.Empty, builder.MakeLiteral), new FieldAndOverrideParser(), new ExcelSecuritySeparator());
                // The last argument is a limit of 3 formulas, and the 2x2 array gives 4, so the
                // row reports that it is over the limit.
                view.Output("[B.txt]S!$B$2:$C$3", factory.Create("=BLP(A2:A3,B1:C1)", true), 3);

                Assert.StartsWith("The array gives 4 formulas, more than the limit of 3.", list.Items[1].SubItems[2].Text);
            }
        }
    }
}
