/*
 * Runs the main invoice window. Two grids show invoice headers and their line items from
 * RunTimeData.TaxPayerInvoice, and a check column picks invoices to send or, in inquiry mode,
 * pending invoices to inquire about through TaxApiService. The InquiryRequest flag is set and
 * cleared by clicks on that column. It decides which rows may be picked and whether the send or
 * the inquiry button is offered. btnInquiry_Click then inquires each picked pending invoice in
 * turn. messageDataTable holds errors and warnings keyed by SPFId and FPId, and they are shown
 * when a status cell is clicked. Cell formatting colours and locks rows from their status, setm
 * and ins values, and resizing lays out the grids and the manual tabs.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Content;

namespace GaldaFen
{
    public partial class FrmGaldaFen : Form
    {
        /// <summary>
        /// Used only to read the last sent invoice for the summary group box.
        /// </summary>
        private DBInt dbInt;
        /// <summary>
        /// Per-invoice messages. The code reads Type 1 rows as errors and Type 2 rows as warnings,
        /// matched to a grid row by its SPFId and FPId pair.
        /// </summary>
        private DataTable messageDataTable;
        private List<TaxPayerHeader> headers, MC_headers;
        private List<TaxPayerBody> bodys;
        /// <summary>
        /// Only showSentInvoice starts true; the other flags start false. InquiryRequest switches
        /// the check column between send mode and inquiry mode. ValidData gates the send button.
        /// EditableIrTaxId and EditableIns let cell formatting unlock those columns.
        /// </summary>
        private bool InquiryRequest, MC_InquiryRequest, ValidData, EditableIrTaxId, EditableIns, ShowManualCancellationTab, showSentInvoice = true;
        private int sleepTimeBeforeInquery = 5000;
        /// <summary>
        /// Only timer is constructed here; GetTokenTtimer starts as null.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer(), GetTokenTtimer;
        private DateTime startTime;

        public FrmGaldaFen()
        {
            InitializeComponent();
            // Mono binds a grid again when its handle is made, which would happen to this one only
            // when its tab is first shown, after the invoices are bound to it; it is made here.
            // Its tab is detached until shown, so the grid gets a binding context of its own to
            // bind the invoices read before the tab is shown.
            _ = CdataGridViewHeaders.Handle;
            CdataGridViewHeaders.BindingContext = new BindingContext();
            // The message table's columns are the ones the filters in
            // dataGridViewHeaders_CellContentClick use. The lower-case type in those filters
            // resolves to the Type column because DataTable column lookup ignores case when no
            // exact match exists.
            dbInt = new DBInt();
            messageDataTable = new DataTable();
            messageDataTable.Columns.Add("code", typeof(string));
            messageDataTable.Columns.Add("message", typeof(string));
            messageDataTable.Columns.Add("msg", typeof(string));
            messageDataTable.Columns.Add("Type", typeof(int));
            messageDataTable.Columns.Add("SPFId", typeof(int));
            messageDataTable.Columns.Add("FPId", typeof(int));
        }

        private void ChangeStatus_FrmGaldaFen_Resize()
        {
            // The two groups of the manual-functions tab share its width side by side.
            int width = (tabManualFunctions.Width - 30) / 2;
            groupBoxManualTaxId.SetBounds(10, 10, width, groupBoxManualTaxId.Height);
            groupBoxChangeIns.SetBounds(width + 20, 10, width, groupBoxChangeIns.Height);
        }

        private void ChangeStatus_PrepareHeaderGrid()
        {
            setFactorFPIdComboListItem();
        }

        private void dataGridViewHeaders_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // A row index below zero is the column header. While the progress bar shows, an
            // inquiry is running and clicks are ignored.
            if (e.RowIndex < 0 || progressBarMain.Visible)
            {
                return;
            }

            int spfId = Convert.ToInt32(dataGridViewHeaders.Rows[e.RowIndex].Cells["SPFId"].Value);
            int fpId = Convert.ToInt32(dataGridViewHeaders.Rows[e.RowIndex].Cells["FPId"].Value);


            // Clicking the status cell gathers that invoice's errors and then its warnings into
            // one numbered right-to-left message. Nothing is shown when it has neither.
            if (e.ColumnIndex == dataGridViewHeaders.Columns["ReqStatus"].Index & !progressBarMain.Visible)
            {
                string message = "";

                string filter = $"type = 1 AND SPFId = {spfId} AND FPId = {fpId}";
                var rows = messageDataTable.Select(filter);

                if (rows.Count() > 0)
                {
                    var i = 1;
                    message += "\nخطای اعلام شده از سمت سامانه مودیان :\n";
                    foreach (DataRow row in rows)
                    {
                        message += $"{i++}" + " - " + row.Field<string>("message") + "\n";
                    }
                }

                filter = $"type = 2 AND SPFId = {spfId} AND FPId = {fpId}";
                var warningRows = messageDataTable.Select(filter);
                if (warningRows.Count() > 0)
                {
                    var i = 1;
                    message += "\n\nهشدار:\n";
                    foreach (DataRow row in warningRows)
                    {
                        message += $"{i++}" + " - " + row.Field<string>("message") + "\n";
                    }
                }

                if (warningRows.Count() + rows.Count() > 0)
                {
                    MessageBox.Show(message, "... توجه", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                    return;
                }
            }
            else if (e.ColumnIndex == 0)
            {
                // The check cell is locked by cell formatting for sent invoices, rows with an
                // unknown setm and returns without irtaxid.
                if (dataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly)
                {
                    return;
                }

                string[] notSelectable = new string[] { "PENDING", "IN_PROGRESS" };
                // The status is read from the source header table, not from the formatted grid
                // cell. First throws if no header row has this SPFId and FPId pair.
                string reqStatus = RunTimeData.TaxPayerInvoice.Tables["header"].Select($"SPFId={spfId} AND FPId={fpId}").First()["ReqStatus"].ToString();
                // With nothing selected, picking a PENDING or IN_PROGRESS invoice turns on inquiry
                // mode. Once something is selected, the mode is fixed: inquiry mode refuses unsent
                // invoices (empty status) and send mode refuses pending ones, so one batch never
                // mixes the two.
                if (SelectdInvoices() == 0)
                {
                    if (notSelectable.Contains(reqStatus))
                    {
                        InquiryRequest = true;
                    }
                }
                else
                {
                    if (reqStatus == "" & InquiryRequest)
                    {
                        return;
                    }

                    if (notSelectable.Contains(reqStatus) & !InquiryRequest)
                    {
                        return;
                    }
                }

                // Any status containing FAILED can be picked in neither mode.
                if (reqStatus.Contains("FAILED"))
                {
                    return;
                }



                var checkCell = (DataGridViewCheckBoxCell)dataGridViewHeaders.Rows[e.RowIndex].Cells[e.ColumnIndex];

                if (dataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly)
                {
                    dataGridViewHeaders.Rows[e.RowIndex].Selected = false;
                    checkCell.Value = false;
                    return;
                }


                // An unset check value counts as false, so the first click checks the box.
                checkCell.Value = !(bool)(checkCell.Value ?? false);
                // Unchecking the last selected invoice leaves inquiry mode. Then the next pick may
                // start either kind of batch.
                if (SelectdInvoices() == 0)
                {
                    InquiryRequest = false;
                }

                // Only one action is offered: inquiry in inquiry mode, or sending in send mode
                // when ValidData is also true.
                btnInquiry.Visible = InquiryRequest;
                btnSend.Enabled = !InquiryRequest && ValidData;
            }
        }

        // شمارش فاکتور های انتخاب شده
        private int SelectdInvoices()
        {
            int i = 0;
            // Both branches count a checked row, so the result is the number of checked rows in
            // either mode. A null check value counts as unchecked.
            foreach (DataGridViewRow dataGridViewRow in dataGridViewHeaders.Rows)
            {
                bool isSelected = (bool?)((DataGridViewCheckBoxCell)dataGridViewRow.Cells[0]).Value ?? false;
                string status = (dataGridViewRow.Cells["ReqStatus"].Value ?? "").ToString();

                if (InquiryRequest && (status.Contains("PENDING") || status.Contains("IN_PROGRESS")) & isSelected)
                {
                    i++;
                }
                else if (isSelected)
                {
                    i++;
                }
            }
            return i;
        }


        private void toolStripButtonSellectAll_Click(object sender, EventArgs e)
        {
            if (headers == null)
            {
                return;
            }

            // EndEdit commits a check box still being edited, so the count below includes it.
            dataGridViewHeaders.EndEdit();
            // Acts as a toggle. & binds tighter than ||, so the first line is tested in send mode
            // and the second in inquiry mode. If the number of invoices eligible in the current
            // mode differs from the number checked, every eligible row is checked. Otherwise all
            // are cleared. For example, five unsent eligible invoices with three checked become
            // five checked, and a second click clears them. In send mode eligible means no status,
            // setm other than -1, and an irtaxid when ins is 4.
            if (RunTimeData.TaxPayerInvoice.Tables["header"].Select("ReqStatus IS NULL and setm <> -1 and ( (ins=4 and irtaxid <> '') or ins <> 4) ").Count() != SelectdInvoices() & !InquiryRequest ||
                RunTimeData.TaxPayerInvoice.Tables["header"].Select("ReqStatus = 'PENDING' and setm <> -1 ").Count() != SelectdInvoices() & InquiryRequest)
            {
                foreach (DataGridViewRow dataGridViewRow in dataGridViewHeaders.Rows)
                {
                    int SPFId = Convert.ToInt32(dataGridViewRow.Cells["SPFId"].Value);
                    int FPId = Convert.ToInt32(dataGridViewRow.Cells["FPId"].Value);
                    string reqStatus = RunTimeData.TaxPayerInvoice.Tables["header"].Select($"SPFId={SPFId} AND FPId={FPId}").First()["ReqStatus"].ToString();

                    // Locked rows are skipped. Send mode tests the grid's status text, and inquiry
                    // mode tests the source status for PENDING.
                    if (!dataGridViewRow.Cells[0].ReadOnly)
                    {
                        if (!InquiryRequest & dataGridViewRow.Cells["ReqStatus"].Value.ToString() == "")
                        {
                            dataGridViewRow.Cells[0].Value = true;
                        }
                        else if (InquiryRequest && reqStatus.Contains("PENDING"))
                        {
                            dataGridViewRow.Cells[0].Value = true;
                        }
                    }
                }
                return;
            }

            // Clearing every check also ends inquiry mode, so the next pick can start either mode.
            dataGridViewHeaders.ClearSelection();
            foreach (DataGridViewRow dataGridViewRow in dataGridViewHeaders.Rows)
            {
                ((DataGridViewCheckBoxCell)dataGridViewRow.Cells[0]).Value = false;
                if (dataGridViewRow.Cells[0] is DataGridViewCheckBoxCell checkCell && !(bool)checkCell.Value)
                {
                    checkCell.Value = false;
                }
            }
            InquiryRequest = false;
        }

        private void btnInquiry_Click_test(object sender, EventArgs e)
        {
            List<InquiryResultModel> InquiryResult = TaxApiService.Instance.TaxApis.InquiryByTimeRange("14020101", "14021008");
            String check = "";
            foreach (var item in InquiryResult)
            {
                check += item.ToString();
            }
            Clipboard.SetText(check);

            UidAndFiscalId uidAndFiscalId = new UidAndFiscalId("7a833e06-4ad2-483e-b4e1-eb325432e1b9", RunTimeData.MemoryId);
            TaxApiService.Instance.TaxApis.InquiryByUidAndFiscalId(new List<UidAndFiscalId>() { uidAndFiscalId });

            long unixTimeStamp = 1681284800000;

            DateTimeOffset dateTime = DateTimeOffset.FromUnixTimeMilliseconds(unixTimeStamp);
            DateTime localDateTime = dateTime.DateTime;

            TaxApiService.Instance.TaxIdGenerator.GenerateTaxId("XXXXXX", 100000000010, localDateTime);
        }




        private void FrmGaldaFen_Load(object sender, EventArgs e)
        {
            // The server label is filled only when the server URL contains sandboxrc.
            toolStripStatusLblServer.Text = RunTimeData.ServerUrl.Contains("sandboxrc") ? "سرور آزمایشی" : "";
            toolStripStatusLblMemoryId.Text = "شناسه یکتای حافظه : " + RunTimeData.MemoryId;
            toolStripStatusLabelVersion.Text = "نسخه " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            toolStripStatusLabelCompanyName.Text = RunTimeData.CompanyName;

            // The check is a plain string inequality, so any version other than the latest one,
            // older or not, shows the download button and the expired label.
            bool latestversionVisibility = RunTimeData.latestVersion != Assembly.GetExecutingAssembly().GetName().Version.ToString();
            toolStripButtonLatestVersionDownload.Visible =
                toolStripLabelVersionExpired.Visible =
                latestversionVisibility;

            // Lays out the grids once before data and combo lists are filled. The automatic
            // inquiry and token timers are set up last.
            FrmGaldaFen_Resize(null, null);
            Update_lastInvoice();
            SetFactorStatusComboListItem();
            setFactorTypeComboListItem();
            setFactorFPIdComboListItem();
            setInsComboListItem(cmbIns);
            setInsChangeInsComboListItem(cmbInsChangeIns);

            InitializeAutomaticInquiryTimer();
            InitializeAutomaticGetTokenTimer();
        }

        public void PrepareHeaderGrid()
        {
            dataGridViewHeaders.Columns["CheckBox"].Visible = true;
            dataGridViewHeaders.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewHeaders.AllowUserToResizeRows = false;
            dataGridViewHeaders.AllowUserToAddRows = false;

            // Header titles come from Utils.HeaderGridInfo. Entries with no matching column are
            // skipped. Detail columns show only when ShowDetails is on, and no column can be
            // sorted.
            foreach (KeyValuePair<string, Utils.GridRowOptions> column in Utils.HeaderGridInfo)
            {
                if (dataGridViewHeaders.Columns[column.Key] != null)
                {
                    dataGridViewHeaders.Columns[column.Key].HeaderText = column.Value.Title;
                    dataGridViewHeaders.Columns[column.Key].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    dataGridViewHeaders.Columns[column.Key].Visible = !column.Value.Isdetail || RunTimeData.ShowDetails;
                    dataGridViewHeaders.Columns[column.Key].SortMode = DataGridViewColumnSortMode.NotSortable;

                    // When details are hidden and the visible columns are narrower than the grid,
                    // the last displayed column that is not frozen is set to Fill and stretches to
                    // the grid's edge. This test runs after each column is set up, not once at the
                    // end.
                    if (!RunTimeData.ShowDetails && dataGridViewHeaders.Columns.GetColumnsWidth(DataGridViewElementStates.Visible) < dataGridViewHeaders.Width)
                    {
                        DataGridViewColumn col = null;

                        foreach (DataGridViewColumn Column in dataGridViewHeaders.Columns)
                        {
                            if (Column.Displayed && !Column.Frozen)
                            {
                                col = Column;
                            }
                        }

                        if (col != null)
                        {
                            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        }
                    }
                }
            }

            try
            {
                // Every check cell is unlocked and whitened here. Cell formatting then locks again
                // those whose status, setm or ins call for it.
                foreach (DataGridViewRow Row in dataGridViewHeaders.Rows)
                {
                    Row.Cells["CheckBox"].ReadOnly = false;

                    Row.Cells["CheckBox"].Style.BackColor = Color.White;
                }
            }
            catch (Exception ex)
            {

            }
        }

        public void PrepareBodyGrid()
        {
            dataGridViewBodys.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewBodys.AllowUserToResizeRows = false;
            dataGridViewBodys.AllowUserToAddRows = false;

            // Works like PrepareHeaderGrid for the item grid, but it has no check column, leaves
            // sorting as it is and tests the fill width once after all columns are set.
            foreach (KeyValuePair<string, Utils.GridRowOptions> column in Utils.BodyGridInfo)
            {
                if (dataGridViewBodys.Columns[column.Key] != null)
                {
                    dataGridViewBodys.Columns[column.Key].HeaderText = column.Value.Title;
                    dataGridViewBodys.Columns[column.Key].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    dataGridViewBodys.Columns[column.Key].Visible = !column.Value.Isdetail || RunTimeData.ShowDetails;
                }
            }
            if (!RunTimeData.ShowDetails && dataGridViewBodys.Columns.GetColumnsWidth(DataGridViewElementStates.Visible) < dataGridViewBodys.Width)
            {
                DataGridViewColumn col = null;

                foreach (DataGridViewColumn Column in dataGridViewBodys.Columns)
                {
                    if (Column.Displayed && !Column.Frozen)
                    {
                        col = Column;
                    }
                }

                if (col != null)
                {
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                }
            }

        }

        private async void btnInquiry_Click(object sender, EventArgs e)
        {
            int selectedRowCount = 0;

            // The visible progress bar also makes dataGridViewHeaders_CellContentClick ignore
            // clicks until the loop ends. The buttons are disabled so no second run or send starts
            // meanwhile.
            progressBarMain.Visible = true;
            progressBarMain.Style = ProgressBarStyle.Marquee;
            progressBarMain.MarqueeAnimationSpeed = 20;

            btnInquiry.Enabled = btnSend.Enabled = btnFile.Enabled = false;
            foreach (DataGridViewRow row in dataGridViewHeaders.Rows)
            {
                // dataGridViewHeaders_CellClick runs for each row, at column 0, before the row's
                // status is read.
                dataGridViewHeaders_CellClick(null, new DataGridViewCellEventArgs(0, row.Index));

                string[] pendingStatuses = new string[] { "PENDING", "IN_PROGRESS" };

                int spid = Convert.ToInt32(row.Cells["SPFId"].Value);
                int fpid = Convert.ToInt32(row.Cells["FPId"].Value);

                string reqStatus = RunTimeData.TaxPayerInvoice.Tables["header"].Select($"SPFId={spid} AND FPId={fpid}").First()["ReqStatus"].ToString();
                bool isPending = pendingStatuses.Contains(reqStatus);
                bool isChecked = row.Cells["CheckBox"].Value != null ? (bool)row.Cells["CheckBox"].Value : false;
                lblLog.Text += "\n btnInquiry_Click step 1 : \n" + isPending.ToString() + " - " + isChecked.ToString();
                // Only checked rows whose source status is PENDING or IN_PROGRESS are inquired.
                // Other checked rows are passed over.
                if (isPending & isChecked)
                {
                    TaxPayerHeader CurrentedHeader = new TaxPayerHeader();
                    lblLog.Text += "\n btnInquiry_Click step 2 : \n " + CurrentedHeader.ToString();
                    // Takes the header whose SPFId and FPId match. If none matches, the new empty
                    // TaxPayerHeader is passed on.
                    foreach (var taxPayerData in RunTimeData.taxPayerData)
                    {
                        if (taxPayerData.header.SPFId == spid && taxPayerData.header.FPId == fpid)
                        {
                            CurrentedHeader = taxPayerData.header;
                            break;
                        }
                    }


                    // UId and RefNum are read from the grid row with ToString, so each checked
                    // pending row needs both values.
                    string UId = row.Cells["UId"].Value.ToString();
                    string referenceNumber = row.Cells["RefNum"].Value.ToString();
                    var uidAndFiscalId = new UidAndFiscalId(UId, RunTimeData.MemoryId);

                    lblLog.Text += "\n btnInquiry_Click step 3 : \n UId: " + UId + "\n referenceNumber: " + referenceNumber + "\n uidAndFiscalId: " + uidAndFiscalId.ToString();
                    // Inquiries run one at a time on a worker thread. Awaiting each one keeps the
                    // form responsive.
                    await Task.Run(() => InquiryInvoice(uidAndFiscalId, CurrentedHeader, UId, referenceNumber, spid, fpid));
                    lblLog.Text += "\n btnInquiry_Click next step : ";
                    selectedRowCount++;


                    // The await resumes on the UI thread through the form's synchronization
                    // context, so the label, grid and last-invoice box are updated after each
                    // inquiry, not at the end.
                    Update_lastInvoice();
                }
            }
            // Ends inquiry mode and hides its button. btnInquiry.Enabled was just set to true, so
            // sending is enabled exactly when ValidData holds.
            progressBarMain.Style = ProgressBarStyle.Continuous;
            btnInquiry.Visible = InquiryRequest = progressBarMain.Visible = false;
            btnInquiry.Enabled = btnFile.Enabled = true;
            btnSend.Enabled = btnInquiry.Enabled && ValidData;
        }

        private void toolStripButtonDetails_Click(object sender, EventArgs e)
        {
            if (headers == null)
            {
                return;
            }

            // Grids are re-prepared only when they have rows, so the column visibility and fill
            // width follow the new setting.
            RunTimeData.ShowDetails = !RunTimeData.ShowDetails;
            if (dataGridViewHeaders.RowCount > 0) PrepareHeaderGrid();
            if (dataGridViewBodys.RowCount > 0) PrepareBodyGrid();

            if (RunTimeData.ShowDetails)
            {
                toolStripButtonDetails.Checked = true;
            }
            else
            {
                toolStripButtonDetails.Checked = false;
            }
        }

        private void dataGridViewHeaders_KeyUp(object sender, KeyEventArgs e)
        {
            if (dataGridViewHeaders.CurrentCell != null)
            {
                // Key presses that move the current cell run the same column-0 click handler as
                // the mouse, for the row now current.
                dataGridViewHeaders_CellClick(null, new DataGridViewCellEventArgs(0, dataGridViewHeaders.CurrentCell.RowIndex));
            }
        }

        private void Update_lastInvoice()
        {
            // The label reads the list from its end: the last item is the date and time, the one
            // before is the invoice type, the third from last is the number, and index 2 is the
            // unique tax number. An empty list hides the group box.
            List<string> LastInvoice = dbInt.GetLastInvoice();
            if (LastInvoice.Count() > 0)
            {
                groupBoxLastInvoice.Visible = true;
                // ParseExact tries these formats in order and throws when none matches the stored
                // text.
                string[] formats = { "M/d/yyyy hh:mm:ss tt", "MM/dd/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" };
                // The last element holds the invoice's date and time. An empty value is replaced by
                // a fixed date so that ParseExact gets a string that matches one of the formats. With a null
                // provider the current culture is used, which affects the AM/PM format.
                var invoiceDate = DateTime.ParseExact(LastInvoice[LastInvoice.Count - 1] != "" ? LastInvoice[LastInvoice.Count - 1] : "1990-01-01 00:00:00", formats, null, DateTimeStyles.None);

                LastSentInvoiceLbl.Text = "شماره  = " + LastInvoice[LastInvoice.Count - 3] +
                    "  |  تاریخ = " + invoiceDate.ToString("HH:mm:ss yyyy/MM/dd", new CultureInfo("fa-IR")) +
                    "  |  شماره منحصر به فرد مالیاتی= " + LastInvoice[2] +
                    "  |  نوع فاکتور = " + LastInvoice[LastInvoice.Count - 2];

            }
            else
            {
                groupBoxLastInvoice.Visible = false;
            }

        }

        private void dataGridViewHeaders_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Runs for each cell as it is painted. Unless an editing mode is on, every column but
            // the check column is made read-only. Matching below compares header titles with
            // Utils.HeaderGridInfo, so it depends on PrepareHeaderGrid having set those titles.
            if (e.ColumnIndex != 0 && !EditableIrTaxId && !EditableIns)
            {
                dataGridViewHeaders.Columns[e.ColumnIndex].ReadOnly = true;
            }

            if (dataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["setm"].Title)
            {
                // A row whose setm shows the unknown text is painted yellow and its check cell is
                // locked.
                if (e.Value is string cellValue && cellValue == "نامشخص")
                {
                    dataGridViewHeaders.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.Yellow;
                    dataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly = true;
                }
            }
            else if (dataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["ReqStatus"].Title)
            {
                // Only the sent text locks the check cell. Any other status unlocks it again, unless
                // the row's setm is unknown or it is a return without irtaxid, whose lock stays.
                if (e.Value is string cellValue && cellValue == "فاکتور ارسال شد.")
                {
                    dataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly = true;
                    dataGridViewHeaders.Rows[e.RowIndex].Cells[0].Style.BackColor = Color.LightGreen;
                }
                else
                {
                    dataGridViewHeaders.Rows[e.RowIndex].Cells[0].Style.BackColor = Color.White;
                    DataGridViewCellCollection cells = dataGridViewHeaders.Rows[e.RowIndex].Cells;
                    cells[0].ReadOnly = (cells["setm"].Value ?? "").ToString() == "نامشخص" ||
                        (cells["ins"].Value.ToString() == "برگشت از فروش" && cells["irtaxid"].Value == System.DBNull.Value);
                }
            }
            else if (dataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["FactorNo"].Title)
            {
                // In the invoice number column, a return-from-sale row without irtaxid is painted
                // yellow and locked. Other rows go back to white unless their setm is unknown, so
                // the yellow of an unknown setm is kept.
                if (dataGridViewHeaders.Rows[e.RowIndex].Cells["ins"].Value.ToString() == "برگشت از فروش")
                {
                    if (dataGridViewHeaders.Rows[e.RowIndex].Cells["irtaxid"].Value == System.DBNull.Value)
                    {
                        dataGridViewHeaders.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.Yellow;
                        dataGridViewHeaders.Rows[e.RowIndex].Cells[0].ReadOnly = true;
                    }
                }
                else if ((dataGridViewHeaders.Rows[e.RowIndex].Cells["setm"].Value ?? "").ToString() != "نامشخص")
                {
                    dataGridViewHeaders.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.White;
                }
            }
            else if (EditableIrTaxId && dataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["irtaxid"].Title)
            {
                // With irtaxid editing on, only rows whose ins is one of these three types get an
                // editable irtaxid cell.
                if (new string[] { "ابطالی", "اصلاحی", "برگشت از فروش" }.Contains(dataGridViewHeaders.Rows[e.RowIndex].Cells["ins"].Value.ToString()))
                {
                    dataGridViewHeaders.Rows[e.RowIndex].Cells["irtaxid"].ReadOnly = false;
                }
            }
            else if (EditableIns && dataGridViewHeaders.Columns[e.ColumnIndex].HeaderText == Utils.HeaderGridInfo["ins"].Title)
            {
                // With ins editing on, every row's ins cell becomes editable.
                dataGridViewHeaders.Rows[e.RowIndex].Cells["ins"].ReadOnly = false;
            }
        }

        private void FrmGaldaFen_Resize(object sender, EventArgs e)
        {
            // The invoice tab is split between the two grids, 25 pixels off each, with the item
            // grid 5 pixels below the header grid. For example, a 600-pixel tab gives two
            // 275-pixel grids.
            dataGridViewHeaders.Height = tabPageInvoices.Height / 2 - 25;
            dataGridViewBodys.Height = tabPageInvoices.Height / 2 - 25;
            dataGridViewBodys.Top = dataGridViewHeaders.Bottom + 5;

            // Only the selected tab is laid out. Tab 1 holds manual cancellation when
            // ShowManualCancellationTab is set and the manual functions otherwise. Tab 2 is always
            // laid out with the manual-functions layout.
            switch (tabControlAllInvoices.SelectedIndex)
            {
                case 0:
                    if (headers != null) PrepareHeaderGrid();
                    break;
                case 1:
                    if (ShowManualCancellationTab)
                    {
                        MC_FrmGaldaFen_Resize();
                    }
                    else
                    {
                        ChangeStatus_FrmGaldaFen_Resize();
                    }
                    break;
                case 2:
                    ChangeStatus_FrmGaldaFen_Resize();
                    break;
            }
            // A maximum height of 0 leaves the height unbounded, so the last-invoice text wraps at
            // the group box width and grows downward.
            LastSentInvoiceLbl.MaximumSize = new Size(groupBoxLastInvoice.Size.Width, 0);
            LastSentInvoiceLbl.AutoSize = true;
        }

        private void toolStripButtonHideSent_Click(object sender, EventArgs e)
        {
            // Does nothing, not even toggling, when no header rows have been read.
            if (!RunTimeData.TaxPayerInvoice.Tables.Contains("header") || RunTimeData.TaxPayerInvoice.Tables["header"].Rows.Count == 0)
            {
                return;
            }

            showSentInvoice = !showSentInvoice;
            toolStripButtonHideSent.Checked = !showSentInvoice;

            // The current cell is cleared before the view changes, so no current cell stays on a
            // row the filter hides.
            dataGridViewHeaders.CurrentCell = null;

            if (!showSentInvoice)
            {
                DataRow[] rows = RunTimeData.TaxPayerInvoice.Tables["header"].Select("ReqStatus = 'SUCCESS'");
                // The SPFId and FPId pairs are joined; for example, 12 and 15 of period 2 give the
                // filter "NOT ((spfid = 12 AND FPId = 2) OR (spfid = 15 AND FPId = 2))". When no
                // invoice is SUCCESS, the view and its filter are left unchanged.
                string strSPFIds = string.Join(" OR ", rows.Select(row => $"(spfid = {row["spfid"]} AND FPId = {row["FPId"]})").ToArray());


                if (strSPFIds != "")
                {
                    // The SUCCESS pairs come from the header table, but the filter is set on the
                    // default view of formattedHeader, which is rebound to the grid. Any other
                    // control bound to that default view sees the same filter.
                    DataView view = RunTimeData.TaxPayerInvoice.Tables["formattedHeader"].DefaultView;
                    view.RowFilter = $"NOT ({strSPFIds})";
                    dataGridViewHeaders.DataSource = view;
                }
            }
            else
            {
                // Showing sent invoices again clears the whole filter on that default view.
                DataView view = RunTimeData.TaxPayerInvoice.Tables["formattedHeader"].DefaultView;
                view.RowFilter = "";
                dataGridViewHeaders.DataSource = view;
            }

        }
    }
}
