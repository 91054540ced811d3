/*
 * Runs the hidden manual-cancellation tab: a Ctrl+Shift+Alt+C chord, after a password check,
 * inserts or removes the tab. Loading keeps only the invoices that have more than one tax id.
 * Clicking a header row fills the body grid from RunTimeData. Checking a row's box draws one radio
 * button per repeated tax id, and choosing one copies it into txtMCTaxId. The grid formatting and
 * click handlers share state: MC_InquiryRequest decides whether PENDING or unsent rows can be
 * checked, and column 0 of a row is locked through ReadOnly, which CellFormatting sets and
 * CellContentClick honours.
 */
using System.Data;

namespace GaldaFen
{
    public partial class FrmGaldaFen : Form
    {
        #region Manual Cancellation Methods

        /// <summary>
        /// To show \ hide the Manual Cancellation tab of GaldaFen program
        /// </summary>
        private void MC_FrmGaldaFen_KeyDown(object sender, KeyEventArgs e)
        {
            // All three modifiers must be held with C, so pressing Ctrl+C or Ctrl+Alt+C alone does
            // nothing here.
            if (e.KeyCode == Keys.C && (ModifierKeys & Keys.Control) == Keys.Control && (ModifierKeys & Keys.Shift) == Keys.Shift && (ModifierKeys & Keys.Alt) == Keys.Alt)
            {
                // The argument is the dialog's caption text; only an OK result goes on to the
                // password check.
                FrmGetPassword frmGetPassword = new FrmGetPassword("ابطال دستی");
                if (frmGetPassword.ShowDialog() == DialogResult.OK)
                {
                    String str = frmGetPassword.txtMCPassword.Text;
                    // An empty entry is turned into "0", so it is compared as the number zero
                    // rather than failing to parse.
                    if (str == null || str == "")
                    {
                        str = "0";

                    }
                    // The password is an application setting, so an installation can set its own.
                    int pass = int.Parse(Properties.Settings.Default.ManualCancellationPassword);
                    // Both sides are compared as integers, so leading zeros do not matter: "0042"
                    // matches a setting of "42". Text that is not a number is rejected. The
                    // setting itself must hold an integer, or int.Parse above throws before any
                    // comparison.
                    if (!int.TryParse(str, out int entered) || entered != pass)
                    {
                        System.Windows.Forms.MessageBox.Show("رمز عبور صحیح نمی باشد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                    }
                    else
                    {
                        // The flag and the tab collection must change together; if the tab were
                        // inserted while already present, or removed while absent, the flag would
                        // no longer match what is shown.
                        ShowManualCancellationTab = !ShowManualCancellationTab;
                        if (ShowManualCancellationTab)
                        {
                            // Index 1 places the tab second, right after the first tab page.
                            this.tabControlAllInvoices.TabPages.Insert(1, this.tabPageManualCancellation);
                        }
                        else
                        {
                            this.tabControlAllInvoices.TabPages.Remove(this.tabPageManualCancellation);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Calculate places of controls while the form is resizing
        /// </summary>
        private void MC_FrmGaldaFen_Resize()
        {
            // The stacked controls take fixed shares of the tab height, and each one's Top follows
            // the Bottom of the one above it plus a 5-pixel gap. For a tab 500 high: headers 175,
            // bodies 100, tax id box 60, selected-invoice box 50.
            CdataGridViewHeaders.Height = (int)(tabPageManualCancellation.Height * 0.4) - 25;
            CdataGridViewBodys.Height = (int)(tabPageManualCancellation.Height * 0.25) - 25;
            CdataGridViewBodys.Top = (CdataGridViewHeaders.Bottom + 5);
            groupBoxIrTaxIdList.Height = (int)(tabPageManualCancellation.Height * 0.15) - 15;
            groupBoxIrTaxIdList.Top = CdataGridViewBodys.Bottom + 5;
            MC_GroupBoxSelectedInvoice.Height = (int)(tabPageManualCancellation.Height * 0.1);
            MC_GroupBoxSelectedInvoice.Top = groupBoxIrTaxIdList.Bottom + 5;
            // The text box, date picker, buttons and label share one row directly under the
            // selected-invoice box; the label is then moved 2 pixels lower than the rest.
            txtMCTaxId.Top = pdpManualCancel.Top = btnManualCancel.Top = btnMCInquiry.Top = lblMCIrTaxId.Top = MC_GroupBoxSelectedInvoice.Bottom + 5;
            lblMCIrTaxId.Top += 2;
        }

        /// <summary>
        /// Prepare the invoices that have more than one tax id to be shown in the grid
        /// </summary>
        private void MC_FrmGaldaFen_ReadFile()
        {
            // Each load starts outside inquiry mode, so the first checked row decides the mode
            // again.
            MC_InquiryRequest = false;
            // A fresh list is built so that removing rows from it leaves the shared headers list
            // unchanged.
            MC_headers = new List<TaxPayerHeader>();
            CdataGridViewBodys.DataBindings.Clear();
            headers.ForEach(item =>
            {
                MC_headers.Add(item);
            });
            // Only invoices for which the database returns two or more tax ids are kept; those
            // with one or none cannot be cancelled here.
            MC_headers.RemoveAll(x => dbInt.GetRepeated(x.SPFId, x.FPId, x.ins).Count() <= 1);

            CdataGridViewHeaders.DataSource = MC_headers;
            // The count label shows how many invoices passed the filter, not how many were read.
            MC_toolStripLabelInvoiceCount.Text = "تعداد : " + MC_headers.Count.ToString();
            MC_PrepareHeaderGrid();

        }


        /// <summary>
        /// This method is called from the parent form to format the grid for headers
        /// </summary>
        public void MC_PrepareHeaderGrid()
        {
            // Nothing has been read yet, so there are no columns to format.
            if (headers == null)
            {
                return;
            }
            CdataGridViewHeaders.Columns["MC_CheckBox"].Visible = true;
            CdataGridViewHeaders.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            CdataGridViewHeaders.AllowUserToResizeRows = false;
            CdataGridViewHeaders.AllowUserToAddRows = false;
            // Only columns named in Utils.HeaderGridInfo receive a title, a size mode and a
            // visibility; any other bound column keeps its defaults.
            foreach (var col in Utils.HeaderGridInfo)
            {
                if (CdataGridViewHeaders.Columns[col.Key] != null)
                {
                    CdataGridViewHeaders.Columns[col.Key].HeaderText = col.Value.Title;
                    CdataGridViewHeaders.Columns[col.Key].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    // Detail columns follow the ShowDetails toggle, and all other listed columns
                    // stay visible.
                    CdataGridViewHeaders.Columns[col.Key].Visible = col.Value.Isdetail ? RunTimeData.ShowDetails : true;
                    // When details are hidden and the visible columns are narrower than the grid,
                    // the last column on screen that is not frozen is set to Fill, so the grid has
                    // no empty strip. This check runs again after each listed column is formatted.
                    if (!RunTimeData.ShowDetails && CdataGridViewHeaders.Columns.GetColumnsWidth(DataGridViewElementStates.Visible) < CdataGridViewHeaders.Width)
                    {
                        DataGridViewColumn lastCol = null;
                        foreach (DataGridViewColumn item in CdataGridViewHeaders.Columns)
                        {
                            // Displayed refers to columns currently scrolled into view, so a
                            // column that is off screen is not chosen.
                            if (item.Displayed && !item.Frozen)
                            {
                                lastCol = item;
                            }
                        }
                        if (lastCol != null)
                        {
                            lastCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// To check an invoice into the grid of headers
        /// </summary>
        private void CdataGridViewHeaders_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on the column header row are ignored, and so are all clicks while the
            // progress bar shows work is running.
            if (e.RowIndex < 0 || progressBarMain.Visible)
            {
                return;
            }
            // A click on the status column shows the messages stored in messageDataTable for this
            // invoice. Rows are matched on SPFId and FPId; type 1 rows are errors and type 2 rows
            // are warnings.
            if (e.ColumnIndex == CdataGridViewHeaders.Columns["ReqStatus"].Index & progressBarMain.Visible == false)
            {
                string str = "";
                int SPFId = Convert.ToInt32(CdataGridViewHeaders.Rows[e.RowIndex].Cells["SPFId"].Value);
                int FPId = Convert.ToInt32(CdataGridViewHeaders.Rows[e.RowIndex].Cells["FPId"].Value);

                string filter = string.Format("type = 1 AND SPFId = {0} AND FPId = {1}", SPFId, FPId);
                var messageErrorRow = messageDataTable.Select(filter);
                if (messageErrorRow.Count() > 0)
                {
                    int count = 1;
                    str += "\nخطا:\n";
                    foreach (var item in messageErrorRow)
                    {
                        // Errors are numbered from 1. Two error rows "a" and "b" produce "1 - a"
                        // and "2 - b" on separate lines. Warnings are listed without numbers.
                        str += count++ + " - " + item.Field<string>("message") + "\n";
                    }
                }
                filter = string.Format("type = 2 AND SPFId = {0} AND FPId = {1}", SPFId, FPId);
                var messageWarning = messageDataTable.Select(filter);
                if (messageWarning.Count() > 0)
                {
                    str += "\n\nهشدار:\n";
                    foreach (var item in messageWarning)
                    {
                        str += item.Field<string>("msg") + "\n";
                    }
                }
                // The box appears only when at least one error or warning exists, so clicking the
                // status of a clean invoice does nothing.
                if (messageWarning.Count() + messageErrorRow.Count() > 0)
                {
                    MessageBox.Show(str, "... توجه", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                }
            }
            else if (e.ColumnIndex == 0)
            {
                // A locked checkbox belongs to a row that CellFormatting marked yellow, either
                // because the settlement type is unknown or because a return invoice has no
                // irtaxid.
                if (CdataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly)
                {
                    return;
                }

                // With nothing checked yet, the first row checked sets the mode: a PENDING row
                // turns on inquiry mode. Once a row is checked, in inquiry mode a row without a
                // status is refused, and outside it a PENDING row is refused.
                if (MC_SelectdInvoices() == 0)
                {
                    var status = CdataGridViewHeaders.Rows[e.RowIndex].Cells["ReqStatus"].Value != null ? CdataGridViewHeaders.Rows[e.RowIndex].Cells["ReqStatus"].Value.ToString() : "";
                    if (status.Contains("PENDING"))
                    {
                        MC_InquiryRequest = true;
                    }
                }
                else
                {
                    if (CdataGridViewHeaders.Rows[e.RowIndex].Cells["ReqStatus"].Value == null && MC_InquiryRequest == true)
                    {
                        return;
                    }
                    var status = CdataGridViewHeaders.Rows[e.RowIndex].Cells["ReqStatus"].Value != null ? CdataGridViewHeaders.Rows[e.RowIndex].Cells["ReqStatus"].Value.ToString() : "";
                    if (status.Contains("PENDING") && MC_InquiryRequest == false)
                    {
                        return;
                    }
                }
                var reqStatus = CdataGridViewHeaders.Rows[e.RowIndex].Cells["ReqStatus"].Value != null ? CdataGridViewHeaders.Rows[e.RowIndex].Cells["ReqStatus"].Value.ToString() : "";
                // Invoices whose send FAILED cannot be checked in either mode.
                if (reqStatus.Contains("FAILED"))
                {
                    return;
                }

                DataGridViewCheckBoxCell chk = (DataGridViewCheckBoxCell)CdataGridViewHeaders.Rows[e.RowIndex].Cells[e.ColumnIndex];
                if (CdataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly == true)
                {
                    CdataGridViewHeaders.Rows[e.RowIndex].Selected = false;
                    chk.Value = false;
                    return;
                }

                // Every row's box is cleared before the clicked one is set, so at most one invoice
                // is checked at a time.
                foreach (DataGridViewRow row in CdataGridViewHeaders.Rows)
                {
                    (row.Cells[0] as DataGridViewCheckBoxCell).Value = false;
                    DataGridViewCheckBoxCell cl = row.Cells[0] as DataGridViewCheckBoxCell;
                    if (Convert.ToBoolean(cl.Value) == true)
                    {
                        cl.Value = false;
                    }
                }
                bool val = !(bool)((chk.Value ?? false));
                chk.Value = val;
                // The radio buttons and the summary label are rebuilt for the current row.
                update_selectedInvoiceInfo();
                // The inquiry button is usable only in inquiry mode, that is, after a PENDING
                // invoice has been checked.
                btnMCInquiry.Enabled = MC_InquiryRequest;
            }

        }
        /// <summary>
        /// To check which invoice is selected and to present necessary data for it next to the grid
        /// </summary>
        private void update_selectedInvoiceInfo()
        {
            if (CdataGridViewHeaders.CurrentRow.Index < 0)
            {
                return;
            }

            int SPFId = Convert.ToInt32(CdataGridViewHeaders.Rows[CdataGridViewHeaders.CurrentRow.Index].Cells["SPFId"].Value);
            int FPId = Convert.ToInt32(CdataGridViewHeaders.Rows[CdataGridViewHeaders.CurrentRow.Index].Cells["FPId"].Value);
            int ins = Convert.ToInt32(CdataGridViewHeaders.Rows[CdataGridViewHeaders.CurrentRow.Index].Cells["ins"].Value);

            // The repeated tax ids are read again from the database, using the same SPFId, FPId
            // and ins key as the filter in MC_FrmGaldaFen_ReadFile.
            string[] repeatedTaxIds = dbInt.GetRepeated(SPFId, FPId, ins);

            int count = 0;
            // Create Tax Id buttons
            groupBoxIrTaxIdList.Controls.Clear();
            txtMCTaxId.Text = "";
            foreach (string taxid in repeatedTaxIds)
            {
                RadioButton btn = new RadioButton
                {
                    Name = taxid,
                    Text = taxid
                };

                // Create & Add the CheckBoxEvent
                btn.Click += new System.EventHandler(this.IrTaxIdCheckBox);
                btn.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
                // Buttons are placed right to left, each 18% of the box wide. For a box 1000 wide
                // they are 180 wide, with Left at 780, 600 and 420 for the first three. All of
                // them sit at 40% of the box height.
                btn.Width = (int)(groupBoxIrTaxIdList.Width * 0.18);
                btn.Top = btn.Top + (int)(groupBoxIrTaxIdList.Height * 0.4);
                btn.Left = (int)((groupBoxIrTaxIdList.Width * 0.9) - ((btn.Width) * count) - (int)(groupBoxIrTaxIdList.Width * 0.12));
                groupBoxIrTaxIdList.Controls.Add(btn);
                count++;
            }

            // Missing values are shown as dashes, or as 0 for the bill total. The settlement type
            // and issue date use FormattedValue, so they show the text produced by CellFormatting.
            lblMCSelectedInvoice.Text = "شماره فاکتور : " + CdataGridViewHeaders.Rows[CdataGridViewHeaders.CurrentRow.Index].Cells["FactorNo"].Value.ToString() +
                "    شماره منحصر به فرد مالیاتی: " + ((CdataGridViewHeaders.Rows[CdataGridViewHeaders.CurrentRow.Index].Cells["Taxid"].Value ?? "----").ToString()) +
                "    روش تسویه : " + ((CdataGridViewHeaders.Rows[CdataGridViewHeaders.CurrentRow.Index].Cells["setm"].FormattedValue??"----").ToString()) +
                "    مجموع صورت حساب : " + ((CdataGridViewHeaders.Rows[CdataGridViewHeaders.CurrentRow.Index].Cells["tbill"].Value??0).ToString()) +
                "  تاریخ صدور صورت حساب : " + ((CdataGridViewHeaders.Rows[CdataGridViewHeaders.CurrentRow.Index].Cells["indatim"].FormattedValue ?? "----/--/--").ToString()) +
                "   ";

        }
        /// <summary>
        /// Sets the entered Tax id to be shown in the box upon selecting the radio buttons next to the gird
        /// </summary>
        private void IrTaxIdCheckBox(object sender, EventArgs e)
        {
            RadioButton radioButton = (sender as RadioButton);
            // The sender is expected to be one of the radio buttons created in
            // update_selectedInvoiceInfo; its text is the tax id.
            txtMCTaxId.Text = radioButton.Text;
        }
        /// <summary>
        /// To count the number of invoices it the list of selected invoices
        /// </summary>
        private int MC_SelectdInvoices() {
            int res = 0;
            foreach (DataGridViewRow row in CdataGridViewHeaders.Rows)
            {
                // A checkbox cell whose value has never been set holds null, and it is counted as
                // unchecked.
                if ((bool)(((DataGridViewCheckBoxCell)row.Cells[0]).Value??false) == true)
                {
                    res++;
                }
            }

            return res;

        }
        /// <summary>
        /// Gathers the body info for a specific invoice 
        /// And prepare the body grid before presenting them 
        /// </summary>
        private void CdataGridViewHeaders_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on the header row are ignored, and so are clicks made before any invoice list
            // has been loaded.
            if (e.RowIndex == -1 || MC_headers == null)
            {
                return;
            }
            var SPFId = Convert.ToInt32(CdataGridViewHeaders.Rows[e.RowIndex].Cells["SPFId"].Value);
            var FPId = Convert.ToInt32(CdataGridViewHeaders.Rows[e.RowIndex].Cells["FPId"].Value);
            // The body list is rebuilt on every click. It collects every body line in
            // RunTimeData.taxPayerData whose SPFId and FPId match the row; ins is not part of this
            // match.
            bodys = new List<TaxPayerBody>();
            foreach (TaxPayerInvoice item in RunTimeData.taxPayerData)
            {
                foreach (TaxPayerBody body in item.body)
                {
                    if (body.SPFId == SPFId && body.FPId == FPId)
                    {
                        bodys.Add(body);
                    }
                }
            }
            CdataGridViewBodys.DataSource = bodys;
            MC_PrepareBodyGrid();

        }
        /// <summary>
        /// Gathers the body info for a specific header
        /// And prepare the body grid before presenting them 
        /// same behaviour as the Click event
        /// </summary>
        private void CdataGridViewHeaders_KeyUp(object sender, KeyEventArgs e)
        {
            // Moving between rows with the keyboard fires no cell click, so this handler replays
            // the click for the current row; the column index passed does not matter to CellClick.
            if (CdataGridViewHeaders.CurrentCell == null)
            {
                return;
            }
            CdataGridViewHeaders_CellClick(null, new DataGridViewCellEventArgs(0, CdataGridViewHeaders.CurrentCell.RowIndex));
        }
        /// <summary>
        /// This method is called from the parent form to format the grid for bodys
        /// </summary>
        public void MC_PrepareBodyGrid()
        {
            // Uses the same column formatting as MC_PrepareHeaderGrid, driven by
            // Utils.BodyGridInfo, except that the Fill check runs once, after every column has
            // been set.
            CdataGridViewBodys.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            CdataGridViewBodys.AllowUserToResizeRows = false;
            CdataGridViewBodys.AllowUserToAddRows = false;
            foreach (var col in Utils.BodyGridInfo)
            {
                if (CdataGridViewBodys.Columns[col.Key] != null)
                {
                    CdataGridViewBodys.Columns[col.Key].HeaderText = col.Value.Title;
                    CdataGridViewBodys.Columns[col.Key].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    CdataGridViewBodys.Columns[col.Key].Visible = col.Value.Isdetail ? RunTimeData.ShowDetails : true;
                }
            }
            if (!RunTimeData.ShowDetails && CdataGridViewBodys.Columns.GetColumnsWidth(DataGridViewElementStates.Visible) < CdataGridViewBodys.Width)
            {
                DataGridViewColumn lastCol = null;
                foreach (DataGridViewColumn item in CdataGridViewBodys.Columns)
                {
                    if (item.Displayed && !item.Frozen)
                    {
                        lastCol = item;
                    }
                }
                if (lastCol != null)
                {
                    lastCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                }
            }
        }
        /// <summary>
        /// To format the grid for header
        /// </summary>
        private void CdataGridViewHeaders_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Every column except the checkbox column becomes read-only, so only column 0 can be
            // edited.
            if (e.ColumnIndex !=0)
            {
                CdataGridViewHeaders.Columns[e.ColumnIndex].ReadOnly = true;

            }
            // Columns are found by header title, not by name, so two columns in
            // Utils.HeaderGridInfo with the same title would be formatted the same way.
            if (CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["setm"].Title)
            {
                // Settlement codes 1 to 3 become labels. Code -1, meaning unknown, turns the row
                // yellow and locks its checkbox, so CellContentClick refuses to check it. Any
                // other code is shown unchanged.
                switch(e.Value)
                {
                    case 1:
                        e.Value = "نقدی";
                        break;
                    case 2:
                        e.Value = "نسیه";
                        break;
                    case 3:
                        e.Value = "نقدی/نسیه";
                        break;
                    case -1:
                        e.Value = "نامشخص";
                        CdataGridViewHeaders.Rows[e.RowIndex].DefaultCellStyle.BackColor = System.Drawing.Color.Yellow;
                        CdataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly = true;
                        break;
                    default:
                        break;
                }

            }
            else if (CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["ReqStatus"].Title)
            {
                switch (e.Value)
                {
                    case "SUCCESS":
                        e.Value = "فاکتور ارسال شد.";
                        // Only SUCCESS paints the checkbox cell green, and a value that matches no
                        // case resets it to white. PENDING and FAILED only change the text, so
                        // their checkbox cell keeps whatever colour it had.
                        CdataGridViewHeaders.Rows[e.RowIndex].Cells[0].Style.BackColor = System.Drawing.Color.LightGreen;
                        break;
                    case "PENDING":
                        e.Value = "فاکتور در صف انتظار قرار گرفت.";
                        break;
                    case "FAILED":
                        e.Value = "خطا در ارسال - اطلاعات فاکتور صحیح نمی باشد.";
                        break;
                    default:
                        CdataGridViewHeaders.Rows[e.RowIndex].Cells[0].Style.BackColor = System.Drawing.Color.White;
                        break;
                }
            }
            else if (CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["indatim"].Title ||
                CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["indati2m"].Title)
            {
                DateTime unixTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                string stringTime;
                // The value is milliseconds since 1970-01-01; for example 86400000 is 1970-01-02
                // 00:00. The cast unboxes, so the cell must hold a long and not an int.
                DateTime dateTime = unixTime.AddMilliseconds((long)e.Value);
                // The epoch time is UTC and is shown in the machine's time zone, so in Tehran
                // 1970-01-02 00:00 shows as 1970-01-02 03:30.
                dateTime = dateTime.ToLocalTime();
                // The fa-IR culture formats the date with the Persian calendar, time first.
                stringTime = dateTime.ToString("HH:mm:ss yyyy/MM/dd", new System.Globalization.CultureInfo("fa-IR"));
                e.Value = stringTime;
            }
            else if (CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["Inty"].Title)
            {
                switch (e.Value)
                {
                    case 1:
                        e.Value = "نوع اول";
                        break;
                    case 2:
                        e.Value = "نوع دوم";
                        break;
                    case 3:
                        e.Value = "نوع سوم";
                        break;
                    default:
                        break;
                }
            }
            else if (CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["inp"].Title)
            {
                // The invoice type and the pattern code are joined into one key: Inty 1 with inp 7
                // gives "17". A null inp leaves only the type digit, which matches no case, so the
                // value is shown as it is.
                string strInp = CdataGridViewHeaders.Rows[e.RowIndex].Cells["Inty"].Value.ToString() + e.Value?.ToString();
                switch (strInp)
                {
                    case "11":
                        e.Value = "فروش";
                        break;
                    case "12":
                        e.Value = "فروش ارزی";
                        break;
                    case "17":
                        e.Value = "صادرات";
                        break;
                    case "21":
                        e.Value = "فروش";
                        break;
                    default:
                        break;
                }
            }
            else if (CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["ins"].Title)
            {
                // Codes 1 to 4 become labels; code 4 is the return-from-sales type that the
                // FactorNo check below looks for.
                switch (e.Value)
                {
                    case 1:
                        e.Value = "اصلی";
                        break;
                    case 2:
                        e.Value = "اصلاحی";
                        break;
                    case 3:
                        e.Value = "ابطالی";
                        break;
                    case 4:
                        e.Value = "برگشت از فروش";
                        break;
                    default:
                        break;
                }
            }
            else if (CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["tob"].Title)
            {
                // Buyer type codes 1 to 4 become labels; any other value is shown unchanged.
                switch (e.Value)
                {
                    case 1:
                        e.Value = "حقیقی";
                        break;
                    case 2:
                        e.Value = "حقوقی";
                        break;
                    case 3:
                        e.Value = "مشارکت مدتی";
                        break;
                    case 4:
                        e.Value = "اتباع غیر ایرانی";
                        break;
                    default:
                        break;
                }
            
            }
            // When the invoices are read again, the grid formats its old rows while their columns
            // are being dropped, so the ins and irtaxid columns may already be gone.
            else if (CdataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["FactorNo"].Title && CdataGridViewHeaders.Columns.Contains("ins") && CdataGridViewHeaders.Columns.Contains("irtaxid")
                && CdataGridViewHeaders.Rows[e.RowIndex].Cells["ins"].Value.ToString() == "4")
            {
                // A return invoice (ins 4) without a referenced irtaxid is locked in the same way
                // as an unknown settlement type: a yellow row and a read-only checkbox. The test
                // is run while the FactorNo cell is formatted.
                bool IsTaxidEmpty = CdataGridViewHeaders.Rows[e.RowIndex].Cells["irtaxid"].Value == null || CdataGridViewHeaders.Rows[e.RowIndex].Cells["irtaxid"].Value as string == "";
                if (IsTaxidEmpty)
                {
                    CdataGridViewHeaders.Rows[e.RowIndex].DefaultCellStyle.BackColor = System.Drawing.Color.Yellow;
                    CdataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly = true;
                }
            }

        }
        /// <summary>
        /// To toggle the visibility ,on the gird, of all unnecassary columns of both headers and bodys grid
        /// </summary>
        private void CtoolStripButtonDetails_Click(object sender, EventArgs e)
        {
            if (headers == null)
            {
                return;
            }
            // The flag lives in RunTimeData and is shared with the body grid, so both grids switch
            // together.
            RunTimeData.ShowDetails = !RunTimeData.ShowDetails;
            // Only grids that currently have rows are reformatted; an empty grid is formatted when
            // it is next filled.
            if (CdataGridViewHeaders.RowCount > 0)
            {
                MC_PrepareHeaderGrid();
            }
            if (CdataGridViewBodys.RowCount > 0)
            {
                MC_PrepareBodyGrid();
            }
            // The button's checked state follows the flag, so it shows whether detail columns are
            // visible.
            if (RunTimeData.ShowDetails)
            {
                MC_toolStripButtonDetails.Checked = true;

            }
            else
            {
                MC_toolStripButtonDetails.Checked = false;

            }
        }
        #endregion
    }
}
