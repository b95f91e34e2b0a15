/*
 * Runs a dialog that finds add-in formulas in a running Excel over COM and either lists them
 * (Analyze) or rewrites them (Convert). A button click calls AsyncStart, which locks the controls
 * and starts a worker thread. On that thread, AsyncFindAndConvertMain reaches Excel and
 * AsyncFindAndConvert switches off calculation and events. FindAndConvertInSheets then turns the
 * chosen scope into sheet addresses, and FindAndConvert searches each one for a fixed list of text
 * patterns. Results reach the UI thread only through Invoke or BeginInvoke of asyncCounter,
 * asyncComplete and asyncInterrupted. Convert is enabled only after an Analyze finds conversions,
 * and it uses that run's count as its progress range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Office.Interop.Excel;

using ApiV3DataAdaptor.Metering;

using Talrotro.Excel.FormulaConverter;
using Talrotro.Excel.FormulaRendering;
using Talrotro.Excel.FormulaConversionTool.Properties;
using Talrotro.OfficeTools.DataModel;
using Talrotro.Util;
using Talrotro.Util.Excel;

namespace Talrotro.Excel.FormulaConversionTool
{
	/// <summary>
	/// Dialog form whose fields are shared between the UI thread and at most one worker thread at a
	/// time.
	/// </summary>
	public class ConversionTool : System.Windows.Forms.Form
	{
		/// <summary>
		/// Analyze sends found formulas into the list view; Convert writes them back through
		/// ExcelConversionOutput.
		/// </summary>
		private enum ToolMode { Analyze, Convert };

		private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// AsyncFindAndConvert treats these COM error codes as Excel being interrupted and reports
		/// them to the user instead of only logging them.
		/// </summary>
		private const int XLCALL_FUNC_TIMEOUT = -2146777998;
		private const int EVENT_SINK_NOT_ACCESSIBLE = -2147418111;
		private const int XLCALL_APPLICATION_BUSY = -2147417846;

		private System.ComponentModel.IContainer components;
		private ConversionListView conversionListView;
		private System.Windows.Forms.Label labelCounter;
		private System.Windows.Forms.GroupBox groupBoxConversionArea;
		private System.Windows.Forms.Label errorLabel;
		private System.Windows.Forms.Button buttonConvert;
		private System.Windows.Forms.HelpProvider helpProvider;
		private System.Windows.Forms.RadioButton radioButtonWorkbook;
		private System.Windows.Forms.RadioButton radioButtonCurrentSheet;
		private System.Windows.Forms.RadioButton radioButtonSelection;
		private System.Windows.Forms.RadioButton radioButtonAllWorkbooks;
		private System.Windows.Forms.Button buttonAnalyze;
		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;

		/// <summary>
		/// Used both by the HelpProvider set up in SetupHelp and by the help button handler.
		/// </summary>
		private string HELP_KEYWORD = "Formula_Conversion_Tool.htm";

		/// <summary>
		/// Key for finding Excel in the running object table, taken from the first command-line
		/// argument; ExcelInstance falls back to the active Excel when the lookup throws.
		/// </summary>
		private string cookie;
		private Size toolSize;

		/// <summary>
		/// Non-null while a run is underway: AsyncStart refuses a second run, and AsyncComplete
		/// clears it on the UI thread.
		/// </summary>
		private Thread convertThread;
		private ToolMode mode;
		/// <summary>
		/// Counts counter events of the current run. At each start its old value moves into
		/// analyzedCount, so a Convert that follows an Analyze knows how many conversions to
		/// expect.
		/// </summary>
		private int conversionCount;
		private int analyzedCount;
		/// <summary>
		/// Set by FindAndConvert for EvaluateCellReference, which the disassembler calls with only
		/// an address.
		/// </summary>
		private Microsoft.Office.Interop.Excel.Application currentApp;
		private ExcelAddress currentSearchRange;

		/// <summary>
		/// Cached delegates that the worker thread marshals onto the UI thread.
		/// </summary>
		private readonly MethodInvoker asyncCounter;
		private readonly MethodInvoker asyncComplete;
		private readonly MethodInvoker asyncInterrupted;

		/// <summary>
		/// Save Excel's calculation and event settings before a run and put them back afterwards.
		/// </summary>
		private ExcelCalculationMode calcMode;
		private ExcelEnableEvents enableEventsMode;

		/// <summary>
		/// Passed to every retrying Excel helper: the mode savers, ExcelActiveWorkbook and each
		/// CommandVBA.
		/// </summary>
		readonly int retryCount = 50;
		readonly int retryInterval = 100;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
		/// <summary>
		/// Tiled background image, disposed when the form closes.
		/// </summary>
		private TextureBrush backBrush;

		public ConversionTool(string[] args)
		{
			InitializeComponent();

			SetupHelp();

			this.toolSize = this.Size;

			// The list view (Analyze) and ExcelConversionOutput (Convert) both report through this
			// one counter handler.
			conversionListView.counterEvent += new ConversionListView.Counter(conversionListView_counterEvent);
			asyncCounter = new MethodInvoker(this.conversionListView_counterEvent);
			asyncComplete = new MethodInvoker(this.AsyncComplete);
			asyncInterrupted = new MethodInvoker(this.AsyncInterrupted);

			StartPosition = FormStartPosition.Manual;

			// Convert stays disabled until an Analyze run finds something to convert.
			buttonConvert.Enabled = false;

			calcMode = new ExcelCalculationMode(this.retryCount, this.retryInterval);
			enableEventsMode = new ExcelEnableEvents(this.retryCount, this.retryInterval);

			this.backBrush = new TextureBrush(Resources.BackgroundImage, WrapMode.Tile);
			ActivateAction(args);
		}

		private void SetupHelp()
		{
			helpProvider = new HelpProvider();

			helpProvider.SetHelpKeyword(this, HELP_KEYWORD);
			helpProvider.SetHelpNavigator(this, HelpNavigator.Topic);
			helpProvider.SetShowHelp(this, true);

			helpProvider.HelpNamespace = LocalizationOperations.HelpFileName;
		}

		/// <summary>
		/// Only the first argument is kept; with no arguments the cookie stays unset.
		/// </summary>
		public void ActivateAction(string[] parameters)
		{
			if (parameters.Length > 0)
			{
				this.cookie = parameters[0];
			}
		}



		private void buttonConvert_Click(object sender, System.EventArgs e)
		{
			ToolMetering.SendMeteringTailAsync("formula_conversion");
			AsyncStart(ToolMode.Convert);
		}

		#region async
		/// <summary>
		/// Runs on the UI thread. Analyze clears the list view, while Convert keeps it so that
		/// AsyncComplete can remove the converted entries. For example, after an Analyze that
		/// counts 40 formulas, Convert starts with analyzedCount 40 and conversionCount 0.
		/// </summary>
		private void AsyncStart(ToolMode mode)
		{
			if (this.convertThread != null)
			{
				throw new InvalidOperationException("Analyze/Conversion operation is already underway.");
			}

			this.mode = mode;
			if (this.mode == ToolMode.Analyze)
			{
				this.conversionListView.Clear();
			}

			this.analyzedCount = this.conversionCount;
			this.conversionCount = 0;
			labelCounter.Text = string.Empty;
			errorLabel.Text = string.Empty;

			// The scope radio buttons are locked because the worker reads their Checked state
			// while it runs.
			this.buttonAnalyze.Enabled = false;
			this.buttonConvert.Enabled = false;
			radioButtonState(false);

			this.convertThread = new Thread(new ThreadStart(AsyncFindAndConvertMain));
			this.convertThread.Start();
		}

		/// <summary>
		/// Runs on the UI thread via BeginInvoke. After Convert, converted entries leave the list
		/// and Convert is disabled, so a fresh Analyze is needed; answering OK closes the form, and
		/// the return skips the rest of the reset. After Analyze, exactly one of the two buttons is
		/// enabled, depending on whether the list holds a conversion.
		/// </summary>
		private void AsyncComplete()
		{
			if (this.mode == ToolMode.Convert)
			{
				this.conversionListView.ClearSuccessfulConversions();
				buttonAnalyze.Enabled = true;
				buttonConvert.Enabled = false;
				toolStripProgressBar.Maximum = 1;
				this.toolStripStatusLabel.Text = string.Empty;
				if (MessageBox.Show(
					Resources.ConvertCompleteMessage,
					Resources.ConvertCompleteCaption,
					MessageBoxButtons.OKCancel) == DialogResult.OK)
				{
					this.Close();
					return;
				}
			}
			else
			{
				buttonAnalyze.Enabled = !this.conversionListView.ConversionPresent();
				buttonConvert.Enabled = this.conversionListView.ConversionPresent();

				if (!this.conversionListView.ConversionPresent())
				{
					this.conversionListView.NoFormulasFoundMessage();
				}
			}
			radioButtonState(true);
			// Clearing the reference is what lets AsyncStart accept the next run.
			this.convertThread = null;

			if (toolStripProgressBar.Style != ProgressBarStyle.Blocks)
			{
				toolStripProgressBar.Style = ProgressBarStyle.Blocks;
			}
		}

		/// <summary>
		/// Only sets the message; AsyncComplete still follows, posted from the finally block of
		/// AsyncFindAndConvert.
		/// </summary>
		private void AsyncInterrupted()
		{
			if (this.mode == ToolMode.Convert)
			{
				errorLabel.Text = Resources.InterruptedConversion;
			}
			else
			{
				errorLabel.Text = Resources.InterruptedAnalysis;
			}
		}

		/// <summary>
		/// This runs on the worker thread. Every exception is logged here, so none escapes the
		/// thread, and the Excel reference is released even on failure. When no Excel is reached,
		/// AsyncComplete is posted here, as AsyncFindAndConvert never runs.
		/// </summary>
		private void AsyncFindAndConvertMain()
		{
			Microsoft.Office.Interop.Excel.Application app = null;
			try
			{
				app = ExcelInstance();
				this.AsyncFindAndConvert(app);
			}
			catch (Exception ex)
			{
				LOGGER.ErrorException("General exception during find/convert ", ex);
				// Once app is set, the finally block of AsyncFindAndConvert posts asyncComplete
				// itself, so it is posted here only when Excel was never reached; BeginInvoke on a
				// disposed form would throw.
				if (app == null && !IsDisposed)
				{
					this.BeginInvoke(asyncComplete);
				}
			}
			finally
			{
				ExcelUtil.Release(ref app);
			}
		}

		/// <summary>
		/// Sets manual calculation and disables events so the scan and rewrites run without
		/// recalculation or event handlers firing. The finally block restores both settings whether
		/// the run succeeds or fails.
		/// </summary>
		private void AsyncFindAndConvert(Microsoft.Office.Interop.Excel.Application app)
		{
			try
			{
				this.calcMode.SaveDefaultMode(app);
				this.calcMode.SetNewMode(app, XlCalculation.xlCalculationManual);

				enableEventsMode.SaveDefaultMode(app);
				enableEventsMode.SetNewMode(app, false);

				if (this.mode == ToolMode.Convert)
				{
                    // In Convert mode the counter event of ExcelConversionOutput drives the
                    // progress bar.
                    ExcelConversionOutput eco = new ExcelConversionOutput(app);
					eco.counterEvent += new ExcelConversionOutput.Counter(conversionListView_counterEvent);
                    this.FindAndConvertInSheets(app, new IConversionOutput[] { eco });
				}
				else
				{
					this.FindAndConvertInSheets(app, new IConversionOutput[] { this.conversionListView });
				}
			}
			catch (COMException ex)
			{
                // Only these three codes are shown as an interruption. Other COM errors are just
                // logged, and non-COM exceptions rise to AsyncFindAndConvertMain after the finally
                // block runs.
                if (ex.ErrorCode == XLCALL_FUNC_TIMEOUT || ex.ErrorCode == EVENT_SINK_NOT_ACCESSIBLE || ex.ErrorCode == XLCALL_APPLICATION_BUSY)
                {
                    LOGGER.ErrorException("COMException (excel interrupted) during find/convert ", ex);

                    if (!IsDisposed)
                    {
                        this.BeginInvoke(asyncInterrupted);
                    }
                }
                else
                {
                    LOGGER.ErrorException("COMException during find/convert ", ex);
                }
            }
			finally
			{
				if (this.calcMode != null)
				{
					this.calcMode.RestoreDefault(app);
				}

				if (this.enableEventsMode != null)
				{
					this.enableEventsMode.RestoreDefault(app);
				}

				// Posted on success and on failure alike, so the controls are unlocked unless the
				// form is already gone.
				if (!IsDisposed)
				{
					this.BeginInvoke(asyncComplete);
				}
			}
		}

		/// <summary>
		/// Turns the chosen scope into address strings: one each for the selection or the current
		/// sheet, or an array from SheetsAddress, called with false for the workbook choice and
		/// true for all workbooks.
		/// </summary>
		private void FindAndConvertInSheets(Microsoft.Office.Interop.Excel.Application excelApp, IConversionOutput[] conversionOutput)
		{
			object[] sheets = null;
			if (radioButtonSelection.Checked)
			{
				sheets = new string[] { ExcelUtilVba.CurrentSelection(excelApp) };
			}
			else if (radioButtonCurrentSheet.Checked)
			{
				sheets = new string[] { ExcelUtilVba.CurrentSheetAddress(excelApp) };
			}
			else if (radioButtonWorkbook.Checked)
			{
				sheets = (object[])ExcelUtilVba.SheetsAddress(excelApp, false);
			}
			else if (radioButtonAllWorkbooks.Checked)
			{
				sheets = (object[])ExcelUtilVba.SheetsAddress(excelApp, true);
			}
			else if (this.convertThread != null)
			{
				throw new InvalidOperationException("Unrecognized selection range.");
			}

			bool hasMultipleAppData = false;

			try
			{
				// For all workbooks, a version above 11 turns on hasMultipleAppData, which makes
				// each sheet's workbook active before it is searched. For example, "12.0" parses
				// to 12 and sets the flag, while "11.0" leaves it false, as does a version string
				// that fails to parse.
				if (radioButtonAllWorkbooks.Checked)
				{
					string version = null;
					new CommandVBA(delegate
					{
						version = ExcelUtilVba.GetExcelVersion(excelApp);
					}).ExecuteCommandRepeat(this.retryCount, this.retryInterval);

					hasMultipleAppData = float.Parse(version, System.Globalization.CultureInfo.InvariantCulture) > 11;
				}
			}
			catch (FormatException) { }

			ExcelActiveWorkbook workbookUtil = new ExcelActiveWorkbook(this.retryCount, this.retryInterval);
			if (hasMultipleAppData)
			{
				workbookUtil.SaveDefaultActiveWorkbook(excelApp);
			}

			List<string> bookNames = new List<string>();
			// Only Analyze checks each distinct workbook for reserved names, once per book.
			// Convert skips the check, so the warning comes up before the listing and not again
			// during conversion.
			if (this.mode == ToolMode.Analyze)
			{
				foreach (object sheet in sheets)
				{
					ExcelAddress address = new ExcelAddress((string)sheet, false);

					if (!bookNames.Contains(address.Book))
					{
						if (ReservedNameRangeCheck(excelApp, address.Book))
						{
							bookNames.Add(address.Book);
						}
					}
				}
			}

			try
			{
				// An empty list (no conflicts, or a Convert run) proceeds straight away; otherwise
				// declining the prompt skips every sheet.
				if (bookNames.Count == 0 || CheckProceedWithConversion(bookNames))
				{
					foreach (object sheet in sheets)
					{
						ExcelAddress address = new ExcelAddress((string)sheet, false);

						if (hasMultipleAppData)
						{
							workbookUtil.SetActiveWorkbook(excelApp, address.Book);
						}

						FindAndConvert(excelApp, address, conversionOutput);
					}
				}
			}
			finally
			{
				// The workbook that was active before the run is restored only when it was saved
				// above, also when a sheet's conversion failed.
				if (hasMultipleAppData)
				{
					workbookUtil.RestoreDefault(excelApp);
				}
			}
		}

		/// <summary>
		/// Builds one converter and factory per address and stores the app and range for
		/// EvaluateCellReference. It then runs one search per text pattern in this fixed order,
		/// disposing each reader before the next search starts.
		/// </summary>
		private void FindAndConvert(Microsoft.Office.Interop.Excel.Application excelApp, ExcelAddress range, IConversionOutput[] conversionOutput)
		{
			ExcelFormulaSetConverter converter = new ExcelFormulaSetConverter();

			ExcelFormulaStringBuilder builder = new ExcelFormulaStringBuilder();

			// Both disassemblers call back into EvaluateCellReference; the extended factory wraps
			// the base one and is the one passed to the converter.
			var factory = new FormulaConverterFactory(builder, new ExcelFieldDisassembler( EvaluateCellReference, builder.MakeLiteral), new FieldAndOverrideParser(), new ExcelSecuritySeparator());

			FormulaConverterFactoryExt extendedFactory = new FormulaConverterFactoryExt(builder, new ExcelFieldDisassembler(EvaluateCellReference, builder.MakeLiteral), new FieldAndOverrideParser(), factory);

			this.currentApp = excelApp;
			this.currentSearchRange = range;

			// BDP
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blp(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BDH
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blph(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BDS with sorting - legacy
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blpsh(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BDS with sorting
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blpsh2(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BDIB
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blpi(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BDIBA
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blpia(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BDIBB
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blpib(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BDIBT
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blpit(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BDIT
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blpb(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BQuote
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blp|", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BToday
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blptoday(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// BNow
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "blpnow(", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}

			// RTD
			using (IExcelFormulaFindReader formulaFinder = new ExcelFormulaFinderVba(excelApp).Execute(range, "rtd(\"talrotro.rtd\"", true))
			{
				converter.Convert(formulaFinder, extendedFactory, conversionOutput);
			}
		}

		private void radioButtonState(bool enable)
		{
			radioButtonSelection.Enabled = enable;
			radioButtonCurrentSheet.Enabled = enable;
			radioButtonWorkbook.Enabled = enable;
			radioButtonAllWorkbooks.Enabled = enable;
		}

		/// <summary>
		/// Any change of scope invalidates the last Analyze, so Convert is disabled until Analyze
		/// runs again; the three handlers below do the same.
		/// </summary>
		private void radioButtonSelection_CheckedChanged(object sender, System.EventArgs e)
		{
			buttonAnalyze.Enabled = true;
			buttonConvert.Enabled = false;
		}

		private void radioButtonCurrentSheet_CheckedChanged(object sender, System.EventArgs e)
		{
			buttonAnalyze.Enabled = true;
			buttonConvert.Enabled = false;
		}

		private void radioButtonWorkbook_CheckedChanged(object sender, System.EventArgs e)
		{
			buttonAnalyze.Enabled = true;
			buttonConvert.Enabled = false;
		}

		private void radioButtonAllWorkbooks_CheckedChanged(object sender, System.EventArgs e)
		{
			buttonAnalyze.Enabled = true;
			buttonConvert.Enabled = false;
		}
		#endregion

		/// <summary>
		/// Evaluates the address in the book and sheet currently being searched, retried through
		/// CommandVBA. A null or non-string result becomes an empty string, so callers never get
		/// null.
		/// </summary>
		private string EvaluateCellReference(string address)
		{
			string evaluate = null;

			new CommandVBA(delegate
				  {
					  evaluate = ExcelUtilVba.Evaluate(currentApp, currentSearchRange.Book, currentSearchRange.Sheet, address) as string;
				  }).ExecuteCommandRepeat(this.retryCount, this.retryInterval);

			if (evaluate == null)
			{
				evaluate = String.Empty;
			}

			return evaluate;
		}

		/// <summary>
		/// Lets CheckProceedWithConversion re-enter itself through Control.Invoke.
		/// </summary>
		private delegate bool CheckProceedWithFormulaConversion(List<string> bookNames);

		/// <summary>
		/// Called from the worker, so it re-runs itself on the UI thread with Invoke, which blocks
		/// the worker until the user answers. Books A and B are listed as two lines, "- A" and "-
		/// B". Only a Yes answer returns true.
		/// </summary>
		private bool CheckProceedWithConversion(List<string> bookNames)
		{
			if (this.InvokeRequired)
			{
				return (bool)this.Invoke(new CheckProceedWithFormulaConversion(CheckProceedWithConversion), new object[] { bookNames } );
			}
			else
			{
				StringBuilder sb = new StringBuilder();
				foreach (string name in bookNames)
				{
					if (sb.Length > 0)
					{
						sb.Append(Environment.NewLine);
					}
					sb.Append("- ");
					sb.Append(name);
				}

				return DialogResult.Yes == MessageBox.Show(
					"The following book(s):" + Environment.NewLine + sb.ToString() + Environment.NewLine +
					"have defined custom Excel names BDP, BDH, or BDS that will conflict with the new Talrotro formulas of the same name." + Environment.NewLine +
					"After conversion, these formulas will display #REF!. This can be repaired post-conversion by deleting or renaming the " + Environment.NewLine +
					"custom Excel names. Proceed anyway?", "", MessageBoxButtons.YesNo);
			}
		}

		/// <summary>
		/// Asks Excel, through the retrying CommandVBA, whether the book defines a reserved name;
		/// the result stays false unless that call sets it.
		/// </summary>
		private bool ReservedNameRangeCheck(Microsoft.Office.Interop.Excel.Application app, string bookName)
		{
			bool reservedNamePresent = false;

			new CommandVBA(delegate
			{
				reservedNamePresent = ExcelUtilVba.BBCheckForReservedNameRange(app, bookName);
			}).ExecuteCommandRepeat(this.retryCount, this.retryInterval);

			return reservedNamePresent;
		}

		/// <summary>
		/// Prefers the Excel registered under the cookie. If that lookup throws for any reason, it
		/// takes the active Excel instance instead, and GetActiveObject throws when no instance is
		/// running.
		/// </summary>
		private Microsoft.Office.Interop.Excel.Application ExcelInstance()
		{
			try
			{
				return (Microsoft.Office.Interop.Excel.Application)RunningTableUtil.GetObject(this.cookie);
			}
			catch (Exception)
			{
				return (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
			}
		}

		#region counter
		/// <summary>
		/// Raised on the worker thread, so it re-runs itself through Invoke. In Convert mode, the
		/// first event sets the bar range to 1..analyzedCount, and each event steps the bar and
		/// shows a percentage: with analyzedCount 40, the 10th event shows 10*100/40 = 25%. In
		/// Analyze mode the bar switches to marquee and the label shows the running count.
		/// </summary>
		private void conversionListView_counterEvent()
		{
			if (this.InvokeRequired)
			{
				if (!IsDisposed)
				{
					this.Invoke(asyncCounter);
				}
			}
			else
			{
				this.conversionCount++;
				if (this.mode == ToolMode.Convert)
				{
					if (this.labelCounter.Visible)
					{
						this.labelCounter.Visible = false;
					}

					// When analyzedCount is 0, the bar range is left as it was.
					if (this.conversionCount == 1 && this.analyzedCount != 0)
					{
						this.toolStripProgressBar.Minimum = 1;
						this.toolStripProgressBar.Maximum = this.analyzedCount;
					}

					this.toolStripProgressBar.PerformStep();

					int progressValue = (this.conversionCount  * 100) / this.analyzedCount;
					this.toolStripStatusLabel.Text = "" + progressValue + "%";
				}
				else
				{
					if (!this.labelCounter.Visible)
					{
						this.labelCounter.Visible = true;
					}

					if (this.toolStripProgressBar.Style != ProgressBarStyle.Marquee)
					{
						this.toolStripProgressBar.Style = ProgressBarStyle.Marquee;
					}

					labelCounter.Text = conversionCount.ToString();
				}
			}
		}
		#endregion

		/// <summary>
		/// Shows help through the imported call and cancels the event, so the form's built-in help
		/// handling does not also run.
		/// </summary>
		private void ConversionTool_HelpButtonClicked(object sender, CancelEventArgs e)
		{
			BofaddinImports.OFCUI_ShowHelp(HELP_KEYWORD);
			e.Cancel = true;
		}

		private void buttonAnalyze_Click(object sender, System.EventArgs e)
		{
			this.AsyncStart(ToolMode.Analyze);
		}

		/// <summary>
		/// Fills the exposed area with the tiled image; the default painting is used only when no
		/// brush exists.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			if (backBrush != null)
			{
				e.Graphics.FillRectangle(backBrush, e.ClipRectangle);
			}
			else
			{
				base.OnPaintBackground(e);
			}
		}

		private void ConversionTool_FormClosed(object sender, FormClosedEventArgs e)
		{
			if (backBrush != null)
			{
				backBrush.Dispose();
			}
		}

        /// <summary>
        /// Aborts a run still in progress before the components are disposed; the worker checks
        /// IsDisposed before each BeginInvoke.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (convertThread != null)
            {
                convertThread.Abort();
                convertThread = null;
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConversionTool));
            this.labelCounter = new System.Windows.Forms.Label();
            this.groupBoxConversionArea = new System.Windows.Forms.GroupBox();
            this.buttonAnalyze = new System.Windows.Forms.Button();
            this.radioButtonAllWorkbooks = new System.Windows.Forms.RadioButton();
            this.buttonConvert = new System.Windows.Forms.Button();
            this.radioButtonWorkbook = new System.Windows.Forms.RadioButton();
            this.radioButtonCurrentSheet = new System.Windows.Forms.RadioButton();
            this.radioButtonSelection = new System.Windows.Forms.RadioButton();
            this.errorLabel = new System.Windows.Forms.Label();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.conversionListView = new Talrotro.Excel.FormulaConversionTool.ConversionListView();
            this.groupBoxConversionArea.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelCounter
            // 
            this.labelCounter.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.labelCounter, "labelCounter");
            this.labelCounter.Name = "labelCounter";
            // 
            // groupBoxConversionArea
            // 
            this.groupBoxConversionArea.BackColor = System.Drawing.Color.Transparent;
            this.groupBoxConversionArea.Controls.Add(this.buttonAnalyze);
            this.groupBoxConversionArea.Controls.Add(this.radioButtonAllWorkbooks);
            this.groupBoxConversionArea.Controls.Add(this.buttonConvert);
            this.groupBoxConversionArea.Controls.Add(this.radioButtonWorkbook);
            this.groupBoxConversionArea.Controls.Add(this.radioButtonCurrentSheet);
            this.groupBoxConversionArea.Controls.Add(this.radioButtonSelection);
            resources.ApplyResources(this.groupBoxConversionArea, "groupBoxConversionArea");
            this.groupBoxConversionArea.Name = "groupBoxConversionArea";
            this.groupBoxConversionArea.TabStop = false;
            // 
            // buttonAnalyze
            // 
            resources.ApplyResources(this.buttonAnalyze, "buttonAnalyze");
            this.buttonAnalyze.Name = "buttonAnalyze";
            this.buttonAnalyze.UseVisualStyleBackColor = true;
            this.buttonAnalyze.Click += new System.EventHandler(this.buttonAnalyze_Click);
            // 
            // radioButtonAllWorkbooks
            // 
            resources.ApplyResources(this.radioButtonAllWorkbooks, "radioButtonAllWorkbooks");
            this.radioButtonAllWorkbooks.Name = "radioButtonAllWorkbooks";
            this.radioButtonAllWorkbooks.UseVisualStyleBackColor = true;
            this.radioButtonAllWorkbooks.CheckedChanged += new System.EventHandler(this.radioButtonAllWorkbooks_CheckedChanged);
            // 
            // buttonConvert
            // 
            resources.ApplyResources(this.buttonConvert, "buttonConvert");
            this.buttonConvert.Name = "buttonConvert";
            this.buttonConvert.UseVisualStyleBackColor = true;
            this.buttonConvert.Click += new System.EventHandler(this.buttonConvert_Click);
            // 
            // radioButtonWorkbook
            // 
            resources.ApplyResources(this.radioButtonWorkbook, "radioButtonWorkbook");
            this.radioButtonWorkbook.Checked = true;
            this.radioButtonWorkbook.Name = "radioButtonWorkbook";
            this.radioButtonWorkbook.TabStop = true;
            this.radioButtonWorkbook.UseVisualStyleBackColor = true;
            this.radioButtonWorkbook.CheckedChanged += new System.EventHandler(this.radioButtonWorkbook_CheckedChanged);
            // 
            // radioButtonCurrentSheet
            // 
            resources.ApplyResources(this.radioButtonCurrentSheet, "radioButtonCurrentSheet");
            this.radioButtonCurrentSheet.Name = "radioButtonCurrentSheet";
            this.radioButtonCurrentSheet.UseVisualStyleBackColor = true;
            this.radioButtonCurrentSheet.CheckedChanged += new System.EventHandler(this.radioButtonCurrentSheet_CheckedChanged);
            // 
            // radioButtonSelection
            // 
            resources.ApplyResources(this.radioButtonSelection, "radioButtonSelection");
            this.radioButtonSelection.Name = "radioButtonSelection";
            this.radioButtonSelection.UseVisualStyleBackColor = true;
            this.radioButtonSelection.CheckedChanged += new System.EventHandler(this.radioButtonSelection_CheckedChanged);
            // 
            // errorLabel
            // 
            this.errorLabel.BackColor = System.Drawing.Color.Transparent;
            this.errorLabel.ForeColor = System.Drawing.Color.Red;
            resources.ApplyResources(this.errorLabel, "errorLabel");
            this.errorLabel.Name = "errorLabel";
            // 
            // statusStrip
            // 
            this.statusStrip.BackColor = System.Drawing.Color.Transparent;
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripProgressBar,
            this.toolStripStatusLabel});
            resources.ApplyResources(this.statusStrip, "statusStrip");
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.SizingGrip = false;
            // 
            // toolStripProgressBar
            // 
            this.toolStripProgressBar.Name = "toolStripProgressBar";
            resources.ApplyResources(this.toolStripProgressBar, "toolStripProgressBar");
            this.toolStripProgressBar.Step = 1;
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            resources.ApplyResources(this.toolStripStatusLabel, "toolStripStatusLabel");
            // 
            // conversionListView
            // 
            resources.ApplyResources(this.conversionListView, "conversionListView");
            this.conversionListView.Name = "conversionListView";
            // 
            // ConversionTool
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBoxConversionArea);
            this.Controls.Add(this.conversionListView);
            this.Controls.Add(this.errorLabel);
            this.Controls.Add(this.labelCounter);
            this.Controls.Add(this.statusStrip);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.HelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConversionTool";
            this.TopMost = true;
            this.HelpButtonClicked += new System.ComponentModel.CancelEventHandler(this.ConversionTool_HelpButtonClicked);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ConversionTool_FormClosed);
            this.groupBoxConversionArea.ResumeLayout(false);
            this.groupBoxConversionArea.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
