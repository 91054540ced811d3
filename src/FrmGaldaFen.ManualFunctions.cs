/*
 * Drives the manual-functions tab of the main form: cancelling checked invoices, asking again
 * about pending ones, storing by hand a tax id obtained elsewhere, and changing the ins value
 * stored for a tax id. The cancel and inquiry handlers walk the header grid and match each checked
 * row to an invoice in RunTimeData.taxPayerData by SPFId and FPId. They call TaxApiService on a
 * worker thread, then write the status, UId and RefNum back to the stored header, messageDataTable
 * and the database through dbInt. The combo fill methods bind dictionaries whose int values the
 * click handlers read back through SelectedValue, and the tab's combos are refilled each time
 * Ctrl+Shift+Alt+M shows the tab.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Content;
using System.Globalization;
using System.Threading;

namespace GaldaFen
{
    public partial class FrmGaldaFen : Form
    {
        /// <summary>
        /// Sends a cancellation invoice for each checked grid row, one row at a time, and awaits
        /// each send and inquiry before the next row starts. Nothing runs unless MC_headers is set
        /// and a cancel date is picked. A row is also skipped unless txtMCTaxId holds exactly 22
        /// characters, since that text is the tax id being cancelled. The button stays disabled and
        /// the marquee runs until every row has been handled.
        /// </summary>
        private async void btnManualCancel_Click(object sender, EventArgs e)
        {
            int selectedRowCount = 0;

            if (MC_headers == null)
                return;

            // An empty Persian date string means no cancel date was picked; the Georgian value
            // read further down depends on it.
            if (pdpManualCancel.PersianDate.ToString() == "")
            {
                MessageBox.Show("لطفا تاریخ را انتخاب کنید.", "تاریخ ابطال",MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                return;
            }

            // The body list is renewed for every row, while the header DTO is set only by a
            // matching invoice in the search below.
            InvoiceHeaderDto invoiceHeaderDto = null;
            List<InvoiceBodyDto> invoiceBodyDtoList = null;
            progressBarMain.Visible = true;
            progressBarMain.Style = ProgressBarStyle.Marquee;
            progressBarMain.MarqueeAnimationSpeed = 20;
            btnManualCancel.Enabled = false;
            foreach (DataGridViewRow row in CdataGridViewHeaders.Rows)
            {
                invoiceBodyDtoList = new List<InvoiceBodyDto>();
                // A null checkbox cell counts as unchecked. The same shared tax id text is tested
                // again for every row.
                if ((row.Cells["MC_CheckBox"].Value != null ? (bool)row.Cells["MC_CheckBox"].Value : false)
                    && txtMCTaxId.Text.Length == 22)
                {
                    selectedRowCount += 1;
                    int SPFId = Convert.ToInt32(row.Cells["SPFId"].Value);
                    int FPId = Convert.ToInt32(row.Cells["FPId"].Value);

                    // delete old message
                    string filter = string.Format("type in (1,2) AND SPFId = {0} AND FPId = {1}", SPFId, FPId);
                    // Clears earlier messages of type 1 or 2 for this invoice, so the inquiry
                    // below leaves only its own errors and warnings in messageDataTable. Select
                    // returns an array, so marking rows deleted while looping over it does not
                    // disturb the loop.
                    foreach (DataRow deleteRow in messageDataTable.Select(filter))
                    {
                        deleteRow.Delete();
                    }

                    TaxPayerHeader CurrentedHeader = new TaxPayerHeader();
                    TaxPayerHeader mainTaxPayerHeader = new TaxPayerHeader();

                    foreach (TaxPayerInvoice taxPayerInvoice in RunTimeData.taxPayerData)
                    {
                        if (taxPayerInvoice.header.SPFId == SPFId && taxPayerInvoice.header.FPId == FPId)
                        {
                            // A JSON round trip gives a separate copy of the stored header, so the
                            // new Taxid, inno, dates, irtaxid and ins of the cancellation go only
                            // into the copy. mainTaxPayerHeader keeps the reference to the stored
                            // header, which later gets only the status fields and the Taxid.
                            CurrentedHeader = JsonConvert.DeserializeObject<TaxPayerHeader>
                                (JsonConvert.SerializeObject(taxPayerInvoice.header));
                            mainTaxPayerHeader = taxPayerInvoice.header;

                            var dateTime = pdpManualCancel.GeorgianDate.Value;
                            // The picked day gets the current UTC time of day added; for example,
                            // a day at midnight plus 10:30:15 UTC gives that day at 10:30:15.
                            dateTime = dateTime + DateTime.UtcNow.TimeOfDay;

                            // Milliseconds since the Unix epoch, as the invoice timestamp fields
                            // take them. DateTime subtraction ignores DateTimeKind, so the picked
                            // value is measured as if it were UTC.
                            long epochDate = (long)(dateTime.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))).TotalMilliseconds;
                            var dateTimeOffset = DateTimeOffset.FromUnixTimeMilliseconds(epochDate);
                            // FromUnixTimeMilliseconds yields UTC, so dateTimeUTC is the same wall
                            // time as dateTime, cut to whole milliseconds.
                            var dateTimeUTC = dateTimeOffset.DateTime;
                            // The next serial number follows the last one stored in the database.
                            // It goes into the generated tax id and, as ten upper-case hex digits,
                            // into inno; for example 255 becomes 00000000FF.
                            long inno = dbInt.GetLastInno() + 1;
                            CurrentedHeader.Taxid = TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(RunTimeData.MemoryId, inno, dateTimeUTC);
                            CurrentedHeader.inno = inno.ToString("X10");
                            CurrentedHeader.indatim = epochDate;
                            CurrentedHeader.indati2m = CurrentedHeader.indatim;
                            // irtaxid points the cancellation at the tax id typed in txtMCTaxId.
                            // ins 3 is the same code as the third entry the ins combos offer.
                            CurrentedHeader.irtaxid = txtMCTaxId.Text;
                            CurrentedHeader.ins = 3;

                            invoiceHeaderDto = Utils.convertHeadertoInvoiceHeaderDto(CurrentedHeader);

                            // Body lines are converted unchanged from the stored invoice.
                            foreach (TaxPayerBody taxPayerBody in taxPayerInvoice.body)
                            {
                                invoiceBodyDtoList.Add(Utils.convertBodytoInvoiceBodyDto(taxPayerBody));
                            }

                            // Only the first invoice with the same SPFId and FPId is used.
                            break;
                        }
                    }
                    InvoiceDto invoice = new InvoiceDto { Header = invoiceHeaderDto, Body = invoiceBodyDtoList };
                    var invoices = new List<InvoiceDto> { invoice };
                    // The network calls run on a worker thread so the form stays responsive. Log
                    // and grid changes inside go through Invoke, and after the await the handler
                    // resumes on the UI thread.
                    await Task.Run(() =>
                    {

                        var httpResponse = TaxApiService.Instance.TaxApis.SendInvoices(invoices);

                        // A return here only leaves the lambda. The row still gets the
                        // current-cell moves and Update_lastInvoice after the await, but no
                        // inquiry and no database write.
                        if (httpResponse.Status == 500)
                        {
                            MessageBox.Show("سرور در دسترس نیست.", "خطای سامانه ...", MessageBoxButtons.OK, MessageBoxIcon.Error,
                            MessageBoxDefaultButton.Button1,
                            MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                            return;
                        }
                        else if (httpResponse.Status != 200)
                        {
                            MessageBox.Show("ارتباط با سرور سامانه مودیان برقرار نشد." + "\n" +
                                "موارد زیر را بررسی کنید:\n" +
                            "اینترنت خود را بررسی کنبد.\n" +
                            "در صورت فعال بودن وی پی ان باید آن را خاموش کنید.\n" +
                                "از فعال بودن شناسه یکتا در کارپوشه خود اطمینان حاصل فرمایید.\n", "خطای سامانه ...", MessageBoxButtons.OK, MessageBoxIcon.Error,
                                        MessageBoxDefaultButton.Button1,
                                        MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                            return;
                        }

                        // Waits sleepTimeBeforeInquery before asking for the result. Only the
                        // first packet response is read, since the request held one invoice.
                        Thread.Sleep(sleepTimeBeforeInquery);
                        var packetResponse = httpResponse.Body.Result.First();
                        string Uid = packetResponse.Uid;
                        string referenceNumber = packetResponse.ReferenceNumber;

                        // The inquiry is keyed by the returned Uid together with the memory id.
                        var uidAndFiscalId = new UidAndFiscalId(Uid, RunTimeData.MemoryId);
                        var inquiryResultModels = TaxApiService.Instance.TaxApis.InquiryByUidAndFiscalId(new List<UidAndFiscalId>() { uidAndFiscalId });

                        if (inquiryResultModels != null)
                        {
                            foreach (InquiryResultModel inquiryResultModel in inquiryResultModels)
                            {
                                // Appends to the log label on the UI thread, once for each result
                                // in the collection.
                                Invoke(new Action(() => lblLog.Text += "\n inquiryResultModels in btnManualCancel_Click : \n " + inquiryResultModels.ToString()));

                                if (inquiryResultModel != null)
                                {
                                    if (inquiryResultModel.Status == "SUCCESS")
                                        Utils.logFactor();
                                    if (inquiryResultModel.Data != null)
                                    {
                                        // Data is parsed as JSON holding a success flag and error
                                        // and warning arrays. Each entry is tagged with its type
                                        // and this row's SPFId and FPId before it is added to
                                        // messageDataTable. ToList builds a new list of the same
                                        // message objects, so the ForEach changes land on the
                                        // objects in error and warning.
                                        var inquiryResults = JObject.Parse(inquiryResultModel.Data.ToString());
                                        bool success = (bool)inquiryResults["success"];
                                        int SPFId = Convert.ToInt32(row.Cells["SPFId"].Value);
                                        int FPId = Convert.ToInt32(row.Cells["FPId"].Value);

                                        var error = inquiryResults["error"].ToObject<List<TaxPayerResultMessage>>();
                                        error.ToList().ForEach(c => c.Type = TaxPayerResultMessage.messageType.Error);
                                        error.ToList().ForEach(c => c.SPFId = SPFId);
                                        error.ToList().ForEach(c => c.FPId = FPId);

                                        var warning = inquiryResults["warning"].ToObject<List<TaxPayerResultMessage>>();
                                        warning.ToList().ForEach(c => c.Type = TaxPayerResultMessage.messageType.Warning);
                                        warning.ToList().ForEach(c => c.SPFId = SPFId);
                                        warning.ToList().ForEach(c => c.FPId = FPId);

                                        Utils.FillDataTable(messageDataTable, error);
                                        Utils.FillDataTable(messageDataTable, warning);
                                    }
                                    // Both the stored header and the copy take the status, Uid and
                                    // reference number. The stored header also takes the new Taxid
                                    // unless the result is FAILED, in which case its Taxid is
                                    // blanked.
                                    mainTaxPayerHeader.ReqStatus = CurrentedHeader.ReqStatus = inquiryResultModel.Status;
                                    mainTaxPayerHeader.UId = CurrentedHeader.UId = Uid;
                                    mainTaxPayerHeader.RefNum = CurrentedHeader.RefNum = referenceNumber;
                                    if (inquiryResultModel.Status != "FAILED")
                                        mainTaxPayerHeader.Taxid = CurrentedHeader.Taxid;
                                    else
                                        mainTaxPayerHeader.Taxid = "";
                                }
                            }
                        }
                        // This check reads the status cell of the grid row, which shows the header
                        // that the inquiry result has just been written to.
                        if (row.Cells["ReqStatus"].Value.ToString() != "FAILED")
                        {
                            // With no inquiry answer the sent cancellation is recorded as PENDING,
                            // for the automatic inquiry to settle.
                            string status = inquiryResultModels?.FirstOrDefault()?.Status ?? "PENDING";
                            // Records the cancellation as a new operation row under the copy's
                            // SPFId and new Taxid, with the server timestamp, Uid and reference
                            // number. The update that follows marks the record of the cancelled
                            // tax id as CANCEL, and its note holds the new tax id and status.
                            dbInt.InsertTaxPayersRepOps(
                                CurrentedHeader.SPFId,
                                CurrentedHeader.Taxid,
                                status, "ابطال دستی", httpResponse.Body.Timestamp ,packetResponse.Uid, packetResponse.ReferenceNumber, 2000, CurrentedHeader.ins,"");
                            dbInt.UpdateTaxPayersRepOpsByTaxId(invoiceHeaderDto.Irtaxid
                            , "CANCEL", Uid, packetResponse.ReferenceNumber,
                            "IrTaxId : " + CurrentedHeader.Taxid + " - ( status : " + status + " )");
                        }

                    });

                    // Setting CurrentCell scrolls that cell into view. UId and RefNum are visited
                    // only when details are shown, and ReqStatus always ends as the current cell.
                    if (RunTimeData.ShowDetails)
                    {
                        CdataGridViewHeaders.CurrentCell = row.Cells["UId"];
                        CdataGridViewHeaders.CurrentCell = row.Cells["RefNum"];
                    }
                    CdataGridViewHeaders.CurrentCell = row.Cells["ReqStatus"];
                    // Runs after each handled row, not once at the end.
                    Update_lastInvoice();
                }
            }
            if (selectedRowCount > 0)
            {
                // Repainting reads the changed headers again, so they show up. (Swapping the data
                // source here makes the grid format its rows while their columns are gone.)
                CdataGridViewHeaders.Refresh();
                // Runs only when at least one row was handled.
                MC_PrepareHeaderGrid();
            }
            progressBarMain.Style = ProgressBarStyle.Continuous;
            progressBarMain.Visible = false;
            btnManualCancel.Enabled = true;
        }
        /// <summary>
        /// Asks the server again about each checked row whose status contains PENDING, using the
        /// UId and RefNum already in the grid. Unlike the cancel handler, it changes the stored
        /// header itself rather than a copy, and it writes the results straight into the grid
        /// cells.
        /// </summary>
        private async void btnMCInquiry_Click(object sender, EventArgs e)
        {
            int selectedRowCount = 0;

            if (MC_headers == null)
                return;
            List<InvoiceBodyDto> invoiceBodyDtoList = new List<InvoiceBodyDto>();
            progressBarMain.Visible = true;
            progressBarMain.Style = ProgressBarStyle.Marquee;
            progressBarMain.MarqueeAnimationSpeed = 20;
            foreach (DataGridViewRow row in CdataGridViewHeaders.Rows)
            {

                // Runs the cell click handler for column 0 of every row, checked or not, before
                // the row is tested.
                CdataGridViewHeaders_CellClick(null, new DataGridViewCellEventArgs(0, row.Index));
                // True only when the row's status contains PENDING. A null cell counts as an empty
                // string.
                bool isPending = (row.Cells["ReqStatus"].Value != null ? row.Cells["ReqStatus"].Value.ToString() : "").Contains("PENDING");
                bool MC_CheckBox_Value = row.Cells["MC_CheckBox"].Value != null ? (bool)row.Cells["MC_CheckBox"].Value : false;
                if (isPending && MC_CheckBox_Value)
                {
                    selectedRowCount += 1;
                    int SPFId = Convert.ToInt32(row.Cells["SPFId"].Value);
                    int FPId = Convert.ToInt32(row.Cells["FPId"].Value);

                    TaxPayerHeader CurrentedHeader = new TaxPayerHeader();
                    // CurrentedHeader becomes a reference to the stored header, so the status
                    // changes below go straight into RunTimeData.taxPayerData. If no invoice
                    // matches, it stays a fresh header that nothing else holds.
                    foreach (TaxPayerInvoice taxPayerInvoice in RunTimeData.taxPayerData)
                    {
                        if (taxPayerInvoice.header.SPFId == SPFId && taxPayerInvoice.header.FPId == FPId)
                        {
                            CurrentedHeader = taxPayerInvoice.header;
                            var invoiceHeaderDto = Utils.convertHeadertoInvoiceHeaderDto(taxPayerInvoice.header);

                            foreach (TaxPayerBody taxPayerBody in taxPayerInvoice.body)
                            {
                                invoiceBodyDtoList.Add(Utils.convertBodytoInvoiceBodyDto(taxPayerBody));
                            }

                            break;
                        }
                    }

                    // The UId is copied to the clipboard for each inquired row, so the clipboard
                    // ends up holding the last such row's UId.
                    string UId = row.Cells["UId"].Value.ToString();
                    Clipboard.SetText(UId);
                    string referenceNumber = row.Cells["RefNum"].Value.ToString();
                    var uidAndFiscalId = new UidAndFiscalId(UId, RunTimeData.MemoryId);
                    await Task.Run(() =>
                    {
                        var inquiryResultModels = TaxApiService.Instance.TaxApis.InquiryByUidAndFiscalId(new List<UidAndFiscalId>() { uidAndFiscalId });

                        if (inquiryResultModels != null)
                        {
                            foreach (InquiryResultModel inquiryResultModel in inquiryResultModels)
                            {
                                // A null result gets neither the SUCCESS log nor the updates
                                // below.
                                if (inquiryResultModel?.Status == "SUCCESS")
                                    Utils.logFactor();
                                if (inquiryResultModel != null)
                                {
                                    if (inquiryResultModel.Data != null)
                                    {
                                        // Errors and warnings are tagged and added as in the
                                        // cancel handler, but earlier messages for the row are not
                                        // deleted here.
                                        var inquiryResults = JObject.Parse(inquiryResultModel.Data.ToString());
                                        bool success = (bool)inquiryResults["success"];

                                        int SPFId = Convert.ToInt32(row.Cells["SPFId"].Value);
                                        int FPId = Convert.ToInt32(row.Cells["FPId"].Value);

                                        var error = inquiryResults["error"].ToObject<List<TaxPayerResultMessage>>();
                                        error.ToList().ForEach(c => c.Type = TaxPayerResultMessage.messageType.Error);
                                        error.ToList().ForEach(c => c.SPFId = SPFId);
                                        error.ToList().ForEach(c => c.FPId = FPId);

                                        var warning = inquiryResults["warning"].ToObject<List<TaxPayerResultMessage>>();
                                        warning.ToList().ForEach(c => c.Type = TaxPayerResultMessage.messageType.Warning);
                                        warning.ToList().ForEach(c => c.SPFId = SPFId);
                                        warning.ToList().ForEach(c => c.FPId = FPId);

                                        Utils.FillDataTable(messageDataTable, error);
                                        Utils.FillDataTable(messageDataTable, warning);
                                    }
                                    // The grid cells and the stored header are both updated from
                                    // the inquiry, on the UI thread. A FAILED result blanks the
                                    // Taxid cell.
                                    Invoke(new Action(() =>
                                    {
                                        row.Cells["ReqStatus"].Value = CurrentedHeader.ReqStatus = inquiryResultModel.Status;
                                        row.Cells["UId"].Value = CurrentedHeader.UId = UId;
                                        row.Cells["RefNum"].Value = CurrentedHeader.RefNum = referenceNumber;
                                        if (inquiryResultModel.Status != "FAILED")
                                            row.Cells["Taxid"].Value = CurrentedHeader.Taxid;
                                        else
                                            row.Cells["Taxid"].Value = "";
                                    }));
                                }
                            }
                            // The database status is set from the first result only, when there is one.
                            if (inquiryResultModels.FirstOrDefault() != null)
                                dbInt.UpdateTaxPayersRepOps(inquiryResultModels[0].Status, UId);
                        }
                    });

                    if (RunTimeData.ShowDetails)
                    {
                        CdataGridViewHeaders.CurrentCell = row.Cells["UId"];
                        CdataGridViewHeaders.CurrentCell = row.Cells["RefNum"];
                    }
                    CdataGridViewHeaders.CurrentCell = row.Cells["ReqStatus"];
                    Update_lastInvoice();
                }
            }
            if (selectedRowCount > 0)
            {
                CdataGridViewHeaders.Refresh();
                MC_PrepareHeaderGrid();
            }
            progressBarMain.Style = ProgressBarStyle.Continuous;
            // Ends with the inquiry button disabled, the progress bar hidden and MC_InquiryRequest
            // cleared, all in one chained assignment.
            btnMCInquiry.Enabled = progressBarMain.Visible = MC_InquiryRequest = false;
        }
        /// <summary>
        /// Ctrl+Shift+Alt+M toggles the manual-functions tab. If the tab is absent, it is appended
        /// as the last tab and its combos are filled; if present, it is removed. The modifiers are
        /// read from the form's ModifierKeys, not from e.
        /// </summary>
        private void MF_FrmGaldaFen_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.M && (ModifierKeys & Keys.Control) == Keys.Control
                && (ModifierKeys & Keys.Shift) == Keys.Shift && (ModifierKeys & Keys.Alt) == Keys.Alt)
            {
                if (!tabControlAllInvoices.TabPages.Contains(tabManualFunctions))
                {
                    var count = tabControlAllInvoices.TabPages.Count;
                    tabControlAllInvoices.TabPages.Insert(count, tabManualFunctions);
                    setFactorFPIdComboListItem();
                    // Lists filled while the tab was detached can show empty, so they are filled again.
                    setFactorTypeComboListItem();
                    setInsComboListItem(cmbIns);
                    setInsChangeInsComboListItem(cmbInsChangeIns);
                }
                else
                {
                    tabControlAllInvoices.TabPages.Remove(tabManualFunctions);
                }
            }
        }
        /// <summary>
        /// Binds a one-entry list of status text to comFactorStatus.
        /// </summary>
        public void SetFactorStatusComboListItem()
        {
            List<string> comFactorStatusList = new List<string>();
            comFactorStatusList.Add("ارسال شده");
            comFactorStatus.DataSource = comFactorStatusList;
            comFactorStatus.DisplayMember = "Name";
        }
        public void setFactorTypeComboListItem()
        {
            // Display names map to factor type codes 1, 3 and 5. Through the BindingSource the
            // combo shows each Key, and its SelectedValue is the int Value, which
            // btnManuallyApply_Click casts with (int).
            Dictionary<string, int> FactorTypeList = new Dictionary<string, int>();
            FactorTypeList.Add("فروش", 1);
            FactorTypeList.Add("یرگشت از فروش", 3);
            FactorTypeList.Add("خدمات", 5);
            cmbFactorType.DataSource = new BindingSource(FactorTypeList, null);
            cmbFactorType.DisplayMember = "Key";
            cmbFactorType.ValueMember = "Value";
        }
        /// <summary>
        /// Fills whichever combo is passed in with ins codes 1 to 4, showing the Key and returning
        /// the Value. Dictionary.Add throws on a repeated key, so each name must stay unique.
        /// </summary>
        public void setInsComboListItem(ComboBox comboBox)
        {
            Dictionary<string, int> insList = new Dictionary<string, int>();
            insList.Add("اصلی", 1);
            insList.Add("اصلاحی", 2);
            insList.Add("ابطالی", 3);
            insList.Add("برگشتی", 4);
            comboBox.ValueMember = "Value";
            comboBox.DisplayMember = "Key";
            comboBox.DataSource = new BindingSource(insList, null);
        }
        /// <summary>
        /// Offers only ins code 4 and disables the combo, so btnChangeIns_Click always reads 4 from
        /// it.
        /// </summary>
        public void setInsChangeInsComboListItem(ComboBox comboBox)
        {
            Dictionary<string, int> insList = new Dictionary<string, int>();

            insList.Add("برگشتی", 4);
            comboBox.ValueMember = "Value";
            comboBox.DisplayMember = "Key";
            comboBox.Enabled = false;
            comboBox.DataSource = new BindingSource(insList, null);
        }
        public void setFactorFPIdComboListItem()
        {
            cmbFpid.DisplayMember = "name";
            cmbFpid.ValueMember = "value";
            // Options come from the database and the last one is selected. An empty list gives
            // index -1, which means no selection.
            cmbFpid.DataSource = dbInt.GetFPIdS();
            cmbFpid.SelectedIndex = (cmbFpid.Items.Count) - 1;

        }
        private void txtTaxId_TextChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Stores by hand a tax id for an existing factor. The checks run in order: date picked,
        /// tax id exactly 22 characters, all fields filled. The factor is then looked up by number,
        /// FPId and type, and the tax id's first six characters must equal the user's memory id.
        /// </summary>
        private void btnManuallyApply_Click(object sender, EventArgs e)
        {
            if (pdpFactorDate.PersianDate.ToString() == "")
            {
                MessageBox.Show("لطفا تاریخ را وارد کنید.");
                return;
            }
            string TaxId = txtTaxId.Text;
            if (TaxId.Length > 22)
            {
                MessageBox.Show("طول فیلد شماره منحصر به فرد مالیاتی بیشتر از 22 رقم میباشد");
                return;
            }
            if (TaxId.Length < 22)
            {
                MessageBox.Show("طول فیلد شماره منحصر به فرد مالیاتی کمتر از 22 رقم میباشد");
                return;
            }
            if (TaxId == "" || (TaxId == null || txtFactorNo.Text == "" || txtFactorNo.Text == null
                || pdpFactorDate.PersianDate.ToString() == "" || cmbFactorType.SelectedValue == null || cmbIns.SelectedValue == null))
            {
                MessageBox.Show("لطفا تمامی خانه هارا پر کنید.");
                return;
            }

            string FactorNo = txtFactorNo.Text;
            // The Persian date string is followed by the UTC time of day, so the parsing below
            // expects ten characters of year/month/day and then hh:mm:ss. For example, a time of
            // 09:15:30.1234567 yields [9, 15, 30] from characters 10 to 17, and the fraction is
            // dropped.
            string FactorDate = pdpFactorDate.PersianDate.ToString() + DateTime.UtcNow.TimeOfDay;
            int FactorType = (int)cmbFactorType.SelectedValue;
            int ins = (int)cmbIns.SelectedValue;

            string MemoryIdFromTaxId = TaxId.Substring(0, 6);
            string UserMemoryId = RunTimeData.MemoryId;
            string _FPId = cmbFpid.SelectedValue.ToString();


            // A factorId of 0 means no factor matched.
            int factorId = dbInt.getFactorIdByNoFPIdType(FactorNo, _FPId, FactorType);
            if (UserMemoryId == MemoryIdFromTaxId && factorId != 0)
            {
                // The status sets are passed as quoted, comma-separated text. An existing SUCCESS
                // record for this tax id and factor ends the handler. With no record in any of the
                // other listed statuses, a new SUCCESS row is inserted; otherwise the existing
                // record is set to SUCCESS.
                if (dbInt.CheckTaxPayerOpsStatus(TaxId, FactorNo, FactorType, factorId, "'SUCCESS'"))
                {
                    MessageBox.Show("شماره منحصر به فرد مالیاتی قبلا ثبت شده است.");
                    return;
                }
                else if (!dbInt.CheckTaxPayerOpsStatus(TaxId, FactorNo, FactorType, factorId, "'PENDING' , 'FAILED' , 'NOT_FOUND' , 'IN_PROGRESS'"))
                {

                    DateTime epochDate = new DateTime(1970, 1, 1, 00, 00, 00, DateTimeKind.Utc);
                    // Year, month and day come from the first ten characters split on '/';
                    // int.Parse throws if the picker text has another form.
                    int[] dateConvertedInt = Array.ConvertAll(FactorDate.Substring(0, 10).Split('/'), int.Parse);
                    int[] timeConvertedInt = Array.ConvertAll(FactorDate.Substring(10, 8).Split(':'), int.Parse);
                    // Converts the Persian date and the UTC time of day into a DateTime, which is
                    // then measured against the Unix epoch as it stands.
                    var convertedFactorDate = new PersianCalendar().ToDateTime(
                                                                  dateConvertedInt[0],
                                                                  dateConvertedInt[1],
                                                                  dateConvertedInt[2],
                                                                  timeConvertedInt[0],
                                                                  timeConvertedInt[1],
                                                                  timeConvertedInt[2],
                                                                  0
                                                                  );

                    // The span from the epoch is stored below as whole seconds, cut by the cast,
                    // unlike the milliseconds the cancel handler sends; for example, 90.7 seconds
                    // is stored as 90.
                    TimeSpan indatim = convertedFactorDate - epochDate;

                    // The new row gets empty Uid and reference number fields and the FPId taken
                    // from the combo.
                    if (dbInt.InsertTaxPayersRepOps(
                        factorId,
                        TaxId,
                        "SUCCESS",
                        "Manual insertion",
                        (long)indatim.TotalSeconds,
                        "", "",
                        Convert.ToInt32(_FPId),
                        ins,
                        ""
                                )
                        )
                    {
                        MessageBox.Show("شماره منحصر به فرد مالیاتی در تدبیر ذخیره شد.");
                        ClearInputs();
                    }
                    else
                    {
                        MessageBox.Show("شماره منحصر به فرد مالیاتی در تدبیر ذخیره نشد.");
                    }
                }
                else
                {
                    if (dbInt.UpdateTaxPayersRepOpsByTaxId(TaxId, "SUCCESS", "", "", "Update via manual insertion"))
                    {
                        MessageBox.Show("وضعیت شماره منحصر به فرد مالیاتی در تدبیر به روزرسانی شد.");
                        ClearInputs();
                    }
                    else
                    {
                        MessageBox.Show("وضعیت شماره منحصر به فرد مالیاتی در تدبیر به روزرسانی نشد.");
                    }
                }
                // Runs after an insert or update attempt, whether it succeeded or not; the
                // already-registered case returned earlier.
                Update_lastInvoice();
                return;
            }
            else if (factorId == 0)
            {
                // When no factor matched, this message is shown even if the memory id also
                // differs.
                MessageBox.Show("فاکتوری با این شماره وجود ندارد");
                return;
            }
            else if (UserMemoryId != MemoryIdFromTaxId)
            {
                MessageBox.Show("شماره محنصر به فرد مالیاتی با شماره یکتا حافظه مالیاتی هم خوانی ندارد");
                return;
            }
        }
        /// <summary>
        /// Resets the date picker to now and empties the factor number and tax id; the type, ins
        /// and FPId combos keep their choices.
        /// </summary>
        private void ClearInputs()
        {
            pdpFactorDate.GeorgianDate = DateTime.Now;
            txtFactorNo.Clear();
            txtTaxId.Clear();
        }

        private void txtTaxId_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Any key press replaces the whole field with the trimmed clipboard text, so the field
            // is filled only by pasting; the key itself is not typed.
            txtTaxId.Text = Clipboard.GetText().Trim();
            e.Handled = true;
        }

        private void txtTaxIdChangeIns_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.V)
            {
                // Ctrl+V puts in the clipboard text untrimmed, in place of the text box's own
                // paste. The length check in btnChangeIns_Click counts any spaces.
                txtTaxIdChangeIns.Text = Clipboard.GetText();
                // SuppressKeyPress also keeps the KeyPress event from firing for this key.
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Sets the ins value stored for a tax id through dbInt.UpdateInsByTaxId. The combo value
        /// is read and cast to int before the length check, and the tax id must be exactly 22
        /// characters long.
        /// </summary>
        private void btnChangeIns_Click(object sender, EventArgs e)
        {
            var taxId = txtTaxIdChangeIns.Text;
            var ins = (int)cmbInsChangeIns.SelectedValue;

            if (taxId.Length > 22 || taxId.Length < 22)
            {
                MessageBox.Show("شماره منحصر به فرد مالیاتی معتبر نمی باشد.", "خطا", MessageBoxButtons.OK,
                MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                return;
            }

            var result = dbInt.UpdateInsByTaxId(taxId, ins);

            if (result)
            {
                MessageBox.Show("موضوع صورت حساب با موفقیت در تدبیر ثبت شد.", "ثبت تغییرات", MessageBoxButtons.OK,
                          MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                // The last-invoice display is refreshed only when the update reports success.
                Update_lastInvoice();
            }
            else
            {
                MessageBox.Show("خطا در ثبت تغییرات موضوع صورت حساب.", "ثبت تغییرات", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            }
        }
    }
}
