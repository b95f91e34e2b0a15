/*
 * Shows formula conversion results as rows in a flicker-reduced, three-column list view hosted in
 * a user control. Output runs the supplied converter and turns either its result or a caught
 * exception's message into a row. The row is added on the UI thread, marshalling through a
 * delegate when the call arrives from another thread, and then any counterEvent subscribers are
 * notified. Rows that succeeded carry a tag marker so they can later be removed on their own,
 * while prompt and error rows stay.
 */
using Talrotro.Excel.FormulaConverter;
using Talrotro.OfficeTools.Function.Metadata;
using Talrotro.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Talrotro.Excel.FormulaConversionTool
{
    /// <summary>
    /// A list view control for client's portion of conversion feedback results display. 
    /// 
    /// It accepts input from a formula converter and display the conversion result.
    /// </summary>
    public class ConversionListView : UserControl, IConversionOutput
    {
        public ConversionListView()
        {
            this.InitializeComponent();
            this.noneFoundText = Properties.Resources.NoneFoundPrompt;

            // Set header texts
            this.listView.Columns[0].Text = Properties.Resources.Address;
            this.listView.Columns[1].Text = Properties.Resources.OriginalFormula;
            this.listView.Columns[2].Text = Properties.Resources.ConvertedFormula;

            // The start prompt row uses image index 1, the "Good" icon, and has no tag, so
            // ClearSuccessfulConversions keeps it.
            ListViewItem lvItem
                = new ListViewItem(new string[] {string.Empty, Properties.Resources.StartPrompt, string.Empty}, 1);
            this.listView.Items.Add(lvItem);
            this.addListViewItem = new AddListViewItem(this.AddItem);
        }

        public delegate void Counter();

        /// <summary>
        /// Raised once after each row that Output adds; a null result adds no row and raises
        /// nothing.
        /// </summary>
        public event Counter counterEvent;

        /// <summary>
        /// Only changes the column 1 and 2 headers and the text of later NoFormulasFoundMessage
        /// rows; rows already shown keep their text.
        /// </summary>
        public void InitIndiaConversionText()
        {
            this.column1.Text = Properties.Resources.OriginalTicker;
            this.column2.Text = Properties.Resources.ConvertedTicker;
            this.noneFoundText = Properties.Resources.NoTickersFound;
        }

        public void Clear()
        {
            this.listView.Items.Clear();
        }

        public void ClearSuccessfulConversions()
        {
            List<ListViewItem> itemsToRemove = new List<ListViewItem>();
            foreach (ListViewItem item in this.listView.Items)
            {
                // Prompt rows have a null Tag and failed rows an empty one, so both fail this test
                // and stay. Removal waits for a second loop because the collection cannot change
                // while it is enumerated.
                if ((string)item.Tag == GOOD)
                {
                    itemsToRemove.Add(item);
                }
            }

            foreach (ListViewItem item in itemsToRemove)
            {
                this.listView.Items.Remove(item);
            }
        }

        public bool ConversionPresent()
        {
            // Counts every row, including the start prompt and none-found rows, not only
            // conversion results.
            return this.listView.Items.Count > 0;
        }

        public void NoFormulasFoundMessage()
        {
            // Image index 0 is the "Error" icon.
            ListViewItem lvItem = new ListViewItem(new string[] { string.Empty, this.noneFoundText, string.Empty}, 0);
            this.listView.Items.Add(lvItem);
        }

        public int Output(string address, IFormulaConverter formulaConverter)
        {
            return this.Output(address, formulaConverter, int.MaxValue);
        }

        public int Output(string address, IFormulaConverter formulaConverter, int formulaCountLimit)
        {
            new ExcelAddress(address, false);
            string[] converted;
            bool failed = true;

            try
            {
                converted = formulaConverter.Convert(formulaCountLimit);
                failed = false;
            }
            catch (ArgumentOutOfRangeException e)
            {
                converted = new string[] {e.Message};
            }
            catch (ArgumentException e)
            {
                converted = new string[] {e.Message};
            }
            catch (FunctionMetadata.InvalidStandardKeyException e)
            {
                converted = new string[] {e.Message};
            }
            catch (InvalidOperationException e)
            {
                converted = new string[] {e.Message};
            }

            if (converted == null)
            {
                return 0;
            }

            // An array original formula is wrapped in braces, for example {=A1:A2*2}.
            ListViewItem lvItem
                = new ListViewItem(
                    new string[]
                    {
                        address,
                        formulaConverter.OriginalIsArray ? "{" + formulaConverter.OriginalFormula + "}" : formulaConverter.OriginalFormula,
                        AssembleConverted(converted)
                    }, failed ? 0 : 1);

            // Only successful rows get the GOOD marker that ClearSuccessfulConversions looks for.
            lvItem.Tag = failed ? string.Empty : GOOD;

            // Calls from a worker thread run AddItem on the UI thread through the delegate created
            // in the constructor.
            if (this.InvokeRequired)
            {
                this.listView.Invoke(this.addListViewItem, new object[] { lvItem });
            }
            else
            {
                this.AddItem(lvItem);
            }

            if (null != this.counterEvent)
            {
                this.counterEvent();
            }

            // For a failure this is 1, the single message, not a count of converted formulas.
            return converted.Length;
        }

        private void AddItem(ListViewItem item)
        {
            this.listView.Items.Add(item);
        }

        /// <summary>
        /// Joins at most three formulas and marks the rest with an ellipsis. For ["a","b","c","d"],
        /// cnt goes 0, 1, 2, and on "d" the check 2 &gt;= 2 appends ", ..." to give "a, b, c, ...".
        /// An empty array gives an empty string.
        /// </summary>
        private static string AssembleConverted(string[] converted)
        {
            int cnt = 0;
            StringBuilder sb = new StringBuilder();
            foreach (string formula in converted)
            {
                if (sb.Length > 0)
                {
                    if (cnt++ >= 2)
                    {
                        sb.Append(", ...");
                        break;
                    }
                    sb.Append(", ");
                }
                sb.Append(formula);
            }

            return sb.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConversionListView));
            this.column0 = new System.Windows.Forms.ColumnHeader();
            this.column1 = new System.Windows.Forms.ColumnHeader();
            this.column2 = new System.Windows.Forms.ColumnHeader();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.listView = new ListViewNF();
            this.SuspendLayout();
            // 
            // column0
            // 
            resources.ApplyResources(this.column0, "column0");
            // 
            // column1
            // 
            resources.ApplyResources(this.column1, "column1");
            // 
            // column2
            // 
            resources.ApplyResources(this.column2, "column2");
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "Error");
            this.imageList.Images.SetKeyName(1, "Good");
            // 
            // listView
            // 
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.column0,
            this.column1,
            this.column2});
            resources.ApplyResources(this.listView, "listView");
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.SmallImageList = this.imageList;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            // 
            // ConversionListView
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.listView);
            this.Name = "ConversionListView";
            this.ResumeLayout(false);

        }

        // Double-buffered list view that skips WM_ERASEBKGND notifications
        // to avoid flicker while painting
        private class ListViewNF : ListView
        {
            public ListViewNF()
            {
                // Drawing all paint in WM_PAINT into a back buffer, and turning on
                // OnNotifyMessage, lets the override below drop the background erase.
                this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                this.SetStyle(ControlStyles.EnableNotifyMessage, true);
            }

            protected override void OnNotifyMessage(Message m)
            {
                // Every other message goes on to the base handling.
                if (m.Msg != 0x14)
                {
                    base.OnNotifyMessage(m);
                }
            }
        }

        private string noneFoundText;

        /// <summary>
        /// Used with Invoke so AddItem can run on the control's thread.
        /// </summary>
        private delegate void AddListViewItem(ListViewItem item);

        private AddListViewItem addListViewItem;

        private const string GOOD = "good";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList imageList;

        private ListViewNF listView;
        private System.Windows.Forms.ColumnHeader column0;
        private System.Windows.Forms.ColumnHeader column1;
        private System.Windows.Forms.ColumnHeader column2;
    }
}
