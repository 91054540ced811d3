/*
 * Loads the accounting program's JSON invoice file, completes it from the database, shows its
 * headers in a grid and sends the checked invoices to the tax service. LoadInvoices fills
 * RunTimeData.taxPayerData, the headers list and the "Header" and "formattedHeader" tables, which
 * the row click, the send and the filters all read. Both handlers return at once while headers is
 * null. A header click collects that invoice's lines from the same list. The send works through
 * the checked rows on a worker task, then makes sure the one-minute automatic inquiry timer runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaFen.Properties;
using Newtonsoft.Json;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Content;

namespace GaldaFen
{
    public partial class FrmGaldaFen : Form
    {
        private void btnFile_Click(object sender, EventArgs e)
        {
            // The dialog opens in the folder kept in settings; cancelling keeps what was loaded
            // before.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "JSON (*.json)|*.json",
                InitialDirectory = Settings.Default.TadbirPath
            };
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                LoadInvoices(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Reads the accounting program's invoice file, completes it from the database and shows
        /// it in the header grid.
        /// </summary>
        private void LoadInvoices(string path)
        {
            // The whole list is replaced; if reading or parsing throws, the assignment is skipped
            // and the earlier list stays.
            RunTimeData.taxPayerData = JsonConvert.DeserializeObject<List<TaxPayerInvoice>>(File.ReadAllText(path));
            headers = new List<TaxPayerHeader>();
            foreach (TaxPayerInvoice taxPayerInvoice in RunTimeData.taxPayerData)
            {
                foreach (TaxPayerBody taxPayerBody in taxPayerInvoice.body)
                {
                    // Whatever sstt the file held is overwritten with the description the database
                    // has for that fiscal period and merchandise.
                    taxPayerBody.sstt = dbInt.GetMerchandiseDescription(taxPayerBody.FPId, taxPayerBody.MerchandiseId);
                }

                // The latest send that did not fail; "-1" in the first slot means none. The slots
                // follow the columns of __TaxPayersRepOps__: 2 TaxId, 3 Status, 6 UId, 7 RefNum.
                TaxPayerHeader header = taxPayerInvoice.header;
                string[] requestOps = dbInt.GetRequestOps(header.SPFId, header.FPId, header.ins);
                // Without an earlier send, the header keeps the tax fields it came with from the
                // file.
                if (requestOps[0] != "-1")
                {
                    header.Taxid = requestOps[2];
                    header.ReqStatus = requestOps[3];
                    header.UId = requestOps[6];
                    header.RefNum = requestOps[7];
                }
                // The same header object sits in headers and in taxPayerData, so later changes to
                // it show in both.
                headers.Add(header);
            }

            // "Header" keeps the raw values that the filters read; "formattedHeader" has the same
            // columns in the same order, with the texts the grid shows.
            // The grid's old rows go first: dropping its old columns re-measures the rows left.
            if (RunTimeData.TaxPayerInvoice.Tables.Contains("formattedHeader"))
            {
                RunTimeData.TaxPayerInvoice.Tables["formattedHeader"].Clear();
            }
            RunTimeData.TaxPayerInvoice.Tables.Clear();
            DataTable headerTable = new DataTable("Header");
            Utils.FillDataTable(headerTable, headers);
            DataTable formattedHeader = new DataTable("formattedHeader");
            foreach (DataColumn column in headerTable.Columns)
            {
                // A column with a format function becomes text, since the function's result
                // replaces the raw value; every other column keeps its type.
                formattedHeader.Columns.Add(column.ColumnName, Utils.HeaderFormatMapping.ContainsKey(column.ColumnName) ? typeof(string) : column.DataType);
            }
            foreach (DataRow row in headerTable.Rows)
            {
                // Position i in ItemArray matches column i of formattedHeader because its columns
                // were added in headerTable's order above; a format function gets the raw value
                // and its result is stored.
                formattedHeader.Rows.Add(row.ItemArray.Select((value, index) =>
                    Utils.HeaderFormatMapping.TryGetValue(headerTable.Columns[index].ColumnName, out var format) ? format(value) : value).ToArray());
            }
            RunTimeData.TaxPayerInvoice.Tables.Add(headerTable);
            RunTimeData.TaxPayerInvoice.Tables.Add(formattedHeader);
            // Attached only after the rows are in, so filling the table does not raise it.
            headerTable.RowChanged += Header_RowChanged;

            // A new file leaves inquiry mode and clears the lines grid, which belonged to the
            // previous file.
            btnInquiry.Visible = InquiryRequest = false;
            dataGridViewBodys.DataSource = null;
            // The grid binds to the formatted texts, not to the raw "Header" table.
            dataGridViewHeaders.DataSource = formattedHeader.DefaultView;
            PrepareHeaderGrid();

            // Sending is blocked while earlier invoices of the last weeks, before the earliest
            // loaded one, are still unsent.
            TaxPayerHeader earliest = headers.OrderBy(h => h.indatim).FirstOrDefault();
            // indatim is Unix time in milliseconds, as the send reads it, so the smallest value is
            // the earliest invoice; with no invoices, the default ValidationResult decides.
            ValidationResult validation = earliest == null ? new ValidationResult() : DataValidation.InvoicesDate(earliest.SPFId, earliest.FPId, earliest.indatim);
            ValidData = validation.Valid;
            // ValidData is read again when a send finishes, so the button stays off after it too.
            btnSend.Enabled = ValidData;
            if (!ValidData)
            {
                MessageBox.Show(string.Join("\n", validation.Errors), "ترتیب ارسال فاکتورها", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
            }

            MC_FrmGaldaFen_ReadFile();
        }

        private void dataGridViewHeaders_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks (row -1) and clicks before any file is loaded are ignored.
            if (e.RowIndex == -1 || headers == null)
            {
                return;
            }
            var SPFId = Convert.ToInt32(dataGridViewHeaders.Rows[e.RowIndex].Cells["SPFId"].Value);
            var FPId = Convert.ToInt32(dataGridViewHeaders.Rows[e.RowIndex].Cells["FPId"].Value);
            // An invoice is found by its SPFId and FPId pair; every line with both values is
            // gathered from all loaded invoices.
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
            dataGridViewBodys.DataSource = bodys;
            PrepareBodyGrid();
        }

        /// <summary>
        /// Sends the checked invoices one at a time: a new tax id, the send, an inquiry after
        /// sleepTimeBeforeInquery and a record in __TaxPayersRepOps__.
        /// </summary>
        private async void btnSend_Click(object sender, EventArgs e)
        {
            if (headers == null)
            {
                return;
            }

            // Commits a check box still being edited, so the loop sees its value.
            dataGridViewHeaders.EndEdit();
            progressBarMain.Visible = true;
            progressBarMain.Style = ProgressBarStyle.Marquee;
            progressBarMain.MarqueeAnimationSpeed = 20;
            // These stay off while the awaited sends run, since the UI keeps taking clicks during
            // the await.
            btnInquiry.Enabled = btnSend.Enabled = btnFile.Enabled = false;
            foreach (DataGridViewRow row in dataGridViewHeaders.Rows)
            {
                // A check box that was never touched holds null and counts as unchecked.
                if (!(row.Cells["CheckBox"].Value != null ? (bool)row.Cells["CheckBox"].Value : false))
                {
                    continue;
                }
                // Cleared before the send, so rows already tried are not picked again next time.
                row.Cells["CheckBox"].Value = false;
                int SPFId = Convert.ToInt32(row.Cells["SPFId"].Value);
                int FPId = Convert.ToInt32(row.Cells["FPId"].Value);
                TaxPayerInvoice taxPayerInvoice = RunTimeData.taxPayerData.First(t => t.header.SPFId == SPFId && t.header.FPId == FPId);
                TaxPayerHeader header = taxPayerInvoice.header;
                // The subject and the reference tax id go out as they were edited in the "Header" row.
                DataRow headerRow = RunTimeData.TaxPayerInvoice.Tables["Header"].Select($"SPFId={SPFId} AND FPId={FPId}").First();
                header.ins = Convert.ToInt32(headerRow["ins"]);
                header.irtaxid = headerRow["irtaxid"].ToString();

                // An invoice already sent successfully or still pending is skipped with a warning.
                if (dbInt.IsSentSuccessfullyOrPending(SPFId, FPId))
                {
                    MessageBox.Show("فاکتور شماره " + header.FactorNo + " قبلا ارسال شده است.", "ارسال فاکتور", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                    continue;
                }

                ValidationResult validation = DataValidation.InvoiceDate(SPFId, FPId, header.indatim);
                // The reference tax id date check runs only when the invoice's own date passes and
                // irtaxid is filled.
                if (validation.Valid && !string.IsNullOrEmpty(header.irtaxid) && !DataValidation.InvoiceDateByTaxID(header.irtaxid, header.indatim).Valid)
                {
                    validation.Valid = false;
                    validation.Errors.Add("تاریخ فاکتور شماره " + header.FactorNo + " با تاریخ فاکتور مرجع و فاکتور پس از آن همخوانی ندارد.");
                }
                if (!validation.Valid)
                {
                    MessageBox.Show(string.Join("\n", validation.Errors), "ارسال فاکتور", MessageBoxButtons.OK, MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                    continue;
                }

                // Earlier messages of types 1 and 2 for this invoice are deleted, so they do not
                // stand beside the ones this send produces.
                string filter = string.Format("type in (1,2) AND SPFId = {0} AND FPId = {1}", SPFId, FPId);
                foreach (DataRow deleteRow in messageDataTable.Select(filter))
                {
                    deleteRow.Delete();
                }

                // Numbering goes one past the last number the database gives; inno is stored as
                // ten upper-case hex digits, so 255 becomes 00000000FF.
                long inno = dbInt.GetLastInno() + 1;
                // indatim is read as Unix milliseconds, and DateTime takes its UTC clock time.
                header.Taxid = TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(RunTimeData.MemoryId, inno, DateTimeOffset.FromUnixTimeMilliseconds(header.indatim).DateTime);
                header.inno = inno.ToString("X10");
                // One invoice per request, so the first result packet below belongs to it.
                var invoices = new List<InvoiceDto>
                {
                    new InvoiceDto { Header = Utils.convertHeadertoInvoiceHeaderDto(header), Body = taxPayerInvoice.body.Select(Utils.convertBodytoInvoiceBodyDto).ToList() }
                };

                // The send is recorded as PENDING at once; the inquiry then writes its status to
                // the record, the "Header" row and messageDataTable.
                var httpResponse = await Task.Run(() =>
                {
                    // This block runs off the UI thread, so the sleep below holds only the worker;
                    // the database record and the inquiry run there too.
                    var response = TaxApiService.Instance.TaxApis.SendInvoices(invoices);
                    if (response.Status == 200)
                    {
                        var packet = response.Body.Result.First();
                        dbInt.InsertTaxPayersRepOps(SPFId, header.Taxid, "PENDING", "ارسال صورتحساب", response.Body.Timestamp, packet.Uid, packet.ReferenceNumber, FPId, header.ins, header.irtaxid);
                        Thread.Sleep(sleepTimeBeforeInquery);
                        InquiryInvoice(new UidAndFiscalId(packet.Uid, RunTimeData.MemoryId), header, packet.Uid, packet.ReferenceNumber, SPFId, FPId);
                    }
                    return response;
                });
                // A failed send stops the loop: rows not yet reached stay checked and nothing
                // further goes out.
                if (httpResponse.Status != 200)
                {
                    MessageBox.Show(httpResponse.Status == 500 ? "سرور در دسترس نیست." : "ارتباط با سرور سامانه مودیان برقرار نشد.", "خطای سامانه ...", MessageBoxButtons.OK, MessageBoxIcon.Error,
                        MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                    break;
                }
                Update_lastInvoice();
            }
            progressBarMain.Style = ProgressBarStyle.Continuous;
            progressBarMain.Visible = false;
            btnInquiry.Enabled = btnFile.Enabled = true;
            // Send comes back only when the form is not in inquiry mode and the loaded file passed
            // the date check.
            btnSend.Enabled = !InquiryRequest && ValidData;
            // Pending sends are settled by the automatic inquiry, which stops when nothing is left.
            if (!timer.Enabled)
            {
                InitializeAutomaticInquiryTimer();
            }
        }

        /// <summary>
        /// Builds a new timer on each call, which is why the caller first checks that the current
        /// one is off; it ticks every minute, and startTime marks when it began.
        /// </summary>
        private void InitializeAutomaticInquiryTimer()
        {
            timer = new System.Windows.Forms.Timer();
            timer.Tick += new EventHandler(AutomaticInquiry);
            timer.Interval = 60 * 1000;
            startTime = DateTime.Now;
            timer.Start();
            tsslblAllPendingsAndNotFoundCount.Text = $"استعلام خودکار: {dbInt.GetAllPendingAndNotFoundInvoices(100000).Rows.Count} ";
            tsslblAllPendingsAndNotFoundCount.Visible = true;
        }
    }
}
