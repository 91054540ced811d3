/*
 * The code polls the tax service for the status of invoices the database still lists as pending or
 * not found, writes each returned status back through dbInt, and keeps the access token renewed on
 * a timer. AutomaticInquiry (a timer tick) and InqueryAll follow one flow: fetch the open rows,
 * pair each UId with RunTimeData.MemoryId, query the service on a worker thread, then map each
 * returned status to a stored one. Statuses that stay PENDING, IN_PROGRESS or NOT_FOUND for too
 * long are stored as FAILED. Other handlers copy edited header rows into a formatted table, let
 * the user change irtaxid or ins in the grid after confirming, and rearrange panels when the tab
 * changes. Shared state lives in RunTimeData (the TaxPayerInvoice dataset, token expiry and
 * timeouts) and in the form's two timers.
 */
namespace GaldaFen;

using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Content;

public partial class FrmGaldaFen : Form
{
    /// <summary>
    /// Tick handler for the inquiry timer, and each tick runs one round. Twelve hours after
    /// startTime, or once the database reports no open rows, the timer is stopped instead. For
    /// example, with startTime at 08:00, a tick at 20:00 gives 12.0 hours and stops the timer,
    /// while a tick at 19:59 still runs a round.
    /// </summary>
    private async void AutomaticInquiry(object sender, EventArgs e)
    {
        if ((DateTime.Now - this.startTime).TotalHours >= 12)
        {
            // Stop sets Enabled to false, so the next line hides the status label as well.
            this.timer.Stop();
            this.tsslblAllPendingsAndNotFoundCount.Visible =
                this.timer.Enabled;
        }
        else
        {
            // These rows are used twice: they build the request list, and later they are the
            // lookup table for CreatDate, FPId and Ins when results come back.
            var AllIPendingAndNotFoundInvoices =
                this.dbInt.GetAllPendingAndNotFoundInvoices(500);

            // One request entry is made per fetched row, each paired with the same
            // RunTimeData.MemoryId.
            var uidAndFiscalIdList = new List<UidAndFiscalId>();
            // The counters are captured by the worker lambda, and each one goes up by one per
            // result of its status.
            var SuccessInvoices = 0;
            var FailedInvoices = 0;
            var PendingInvoices = 0;
            var InProgressInvoices = 0;
            var NouFoundInvoices = 0;
            var AllInvoices = 0;
            if (AllIPendingAndNotFoundInvoices.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in AllIPendingAndNotFoundInvoices.Rows)
                {
                    // The (string) cast throws InvalidCastException if a row's UId is DBNull,
                    // which ends the whole round.
                    var uidAndFiscalId = new UidAndFiscalId((string)row["UId"],
                                                           RunTimeData.MemoryId);
                    uidAndFiscalIdList.Add(uidAndFiscalId);
                }

                // The blocking service call and the database updates run off the UI thread.
                // Awaiting the task means the count label below is only refreshed after every
                // result has been written.
                await Task.Run(async () =>
                               {
                                   var result = TaxApiService.Instance.TaxApis
                                       .InquiryByUidAndFiscalId(uidAndFiscalIdList);

                                   // If the service returns null, no row is updated, but the label
                                   // is still refreshed with the database count.
                                   if (result is not null)
                                   {
                                       foreach (var invoice in result)
                                       {
                                           // The label belongs to the UI thread.
                                           this.Invoke(new Action(() => this.lblLog.Text += invoice));

                                           // Null entries are skipped and not counted in
                                           // AllInvoices.
                                           if (invoice != null)
                                           {
                                               // The switch compares exact upper-case names. A
                                               // status matching no case gets no database update,
                                               // but it is still counted in AllInvoices.
                                               var key =
                                                   invoice.Status.ToString();

                                               // Uid is preferred and ReferenceNumber is the
                                               // fallback. The resulting text is both the Select
                                               // filter value and the key passed to
                                               // UpdateTaxPayersRepOps.
                                               var keyUid = (invoice.Uid ??
                                                   invoice.ReferenceNumber)
                                                   .ToString();
                                               var keyReferenceNumber =
                                                   invoice.ReferenceNumber
                                                       .ToString();

                                               // A result whose key matches no fetched row (its
                                               // Uid is null) has nothing to update, so it is
                                               // skipped and the rest of the batch goes on.
                                               var fetchedRows = AllIPendingAndNotFoundInvoices.Select($"UId = '{keyUid}'");
                                               if (fetchedRows.Length == 0)
                                               {
                                                   continue;
                                               }
                                               // Only the first matching row's CreatDate is used.
                                               // DateTime.Parse reads it with the current culture
                                               // and throws FormatException if the text cannot be
                                               // parsed.
                                               var createDate = DateTime
                                                   .Parse(fetchedRows[0]["CreatDate"]
                                                       .ToString());

                                               // This is the invoice's age in hours. A row created
                                               // three days earlier gives about 72.
                                               var time = (DateTime.UtcNow -
                                                       createDate)
                                                   .TotalHours;
                                               switch (key)
                                               {
                                                   case "SUCCESS":
                                                       // A successful invoice is recorded as CANCEL instead
                                                       // of SUCCESS when a fetched row with this UId has
                                                       // FPId 2000 and Ins 3. Convert.ToInt32 throws if
                                                       // either value is not numeric.
                                                       foreach (System.Data.DataRow row in AllIPendingAndNotFoundInvoices.Rows)
                                                       {
                                                           if ((string)row["UId"] ==
                                                               keyUid &&
                                                               Convert.ToInt32(row["FPId"]) ==
                                                               2000 &&
                                                               Convert.ToInt32(row["Ins"]) == 3)
                                                           {
                                                               key = "CANCEL";
                                                           }
                                                       }

                                                       // The stored status is SUCCESS, or CANCEL when the
                                                       // scan above matched.
                                                       this.dbInt
                                                           .UpdateTaxPayersRepOps(key,
                                                               keyUid);

                                                       // Called once per SUCCESS or CANCEL result, after
                                                       // its status has been stored.
                                                       Utils.logFactor();

                                                       SuccessInvoices++;
                                                       break;
                                                   case "PENDING":
                                                       // The limit is InProgressTimeOutInDays converted to
                                                       // hours. With a setting of 3 the limit is 72 hours,
                                                       // so an 80-hour-old PENDING invoice is stored as
                                                       // FAILED and a 50-hour-old one stays PENDING.
                                                       if (key ==
                                                               "PENDING" &&
                                                           time >
                                                               RunTimeData
                                                                   .InProgressTimeOutInDays *
                                                               24)
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps("FAILED",
                                                                   keyUid);
                                                       }
                                                       else
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps(key,
                                                                   keyUid);
                                                       }

                                                       PendingInvoices++;
                                                       break;
                                                   case "IN_PROGRESS":
                                                       // IN_PROGRESS uses the same configured limit as
                                                       // PENDING. For example, a setting of 2 gives 48
                                                       // hours, so a 49-hour-old invoice becomes FAILED.
                                                       if (key ==
                                                               "IN_PROGRESS" &&
                                                           time >
                                                               RunTimeData
                                                                   .InProgressTimeOutInDays *
                                                               24)
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps("FAILED",
                                                                   keyUid);
                                                       }
                                                       else
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps(key,
                                                                   keyUid);
                                                       }

                                                       InProgressInvoices++;
                                                       break;
                                                   case "FAILED":
                                                       // A FAILED status from the service is stored
                                                       // unchanged, whatever the invoice's age.
                                                       this.dbInt
                                                           .UpdateTaxPayersRepOps(key,
                                                               keyUid);
                                                       FailedInvoices++;
                                                       break;
                                                   case "NOT_FOUND":
                                                       // NOT_FOUND measures the age again from the first
                                                       // row with this UId.
                                                       var creatdate = DateTime
                                                           .Parse(AllIPendingAndNotFoundInvoices.Select($"UId = '{keyUid}'")[0]["CreatDate"]
                                                               .ToString());
                                                       var inqueryTime =
                                                           (DateTime.UtcNow -
                                                                   creatdate)
                                                               .TotalHours;
                                                       // NOT_FOUND uses a fixed 48-hour limit rather than
                                                       // the configured timeout. At 50 hours the invoice is
                                                       // stored as FAILED; at 47 hours it stays NOT_FOUND
                                                       // and is fetched again next round.
                                                       if (key ==
                                                               "NOT_FOUND" &&
                                                           inqueryTime > 48)
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps("FAILED",
                                                                   keyUid);
                                                       }
                                                       else
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps(key,
                                                                   keyUid);
                                                       }

                                                       NouFoundInvoices++;
                                                       break;
                                               }

                                               // Every non-null result that matched a fetched row
                                               // adds one here, including statuses that no case
                                               // handled.
                                               AllInvoices++;
                                           }
                                       }
                                   }
                               });

                // After the await, execution is back on the UI thread, so the label can be set
                // directly. The database is queried again with argument 100000, and the count
                // shown comes from those rows, not from the batch just processed.
                var data = this.dbInt
                    .GetAllPendingAndNotFoundInvoices(100000)
                    .Rows.Count;

                // The label shows the remaining open count behind a fixed prefix.
                this.tsslblAllPendingsAndNotFoundCount.Text =
                    $"استعلام خودکار: {data} ";
            }
            else
            {
                // With no open rows left there is nothing to poll, so the timer stops and the
                // label is hidden until something starts the timer again.
                this.timer.Stop();
                this.tsslblAllPendingsAndNotFoundCount.Visible =
                    this.timer.Enabled;
            }
        }
    }


    /// <summary>
    /// Runs the same inquiry round as AutomaticInquiry, but without the 12-hour cutoff, the timer
    /// handling or the label refresh. It returns a Task so the caller can await completion.
    /// IN_PROGRESS results add to PendingInvoices here, because this method has no separate counter
    /// for them.
    /// </summary>
    private async Task InqueryAll()
    {
        var AllIPendingAndNotFoundInvoices =
            this.dbInt.GetAllPendingAndNotFoundInvoices(500);

        var uidAndFiscalIdList = new List<UidAndFiscalId>();
        var SuccessInvoices = 0;
        var FailedInvoices = 0;
        var PendingInvoices = 0;
        var NouFoundInvoices = 0;
        var AllInvoices = 0;
        // With no open rows the method returns without calling the service.
        if (AllIPendingAndNotFoundInvoices.Rows.Count > 0)
        {
            foreach (System.Data.DataRow row in AllIPendingAndNotFoundInvoices.Rows)
            {
                // As in the timer round, a DBNull UId makes this cast throw and stops the whole
                // batch.
                var uidAndFiscalId = new UidAndFiscalId((string)row["UId"],
                                                       RunTimeData
                                                           .MemoryId);
                uidAndFiscalIdList.Add(uidAndFiscalId);
            }
           // The service call and the status writes run on a worker thread. Only the lblLog append
           // is marshalled back through Invoke.
           await Task.Run(async () =>
                               {
                                   var result = TaxApiService.Instance.TaxApis
                                       .InquiryByUidAndFiscalId(uidAndFiscalIdList);

                                   if (result is not null)
                                   {
                                       foreach (var invoice in result)
                                       {
                                           // The label belongs to the UI thread.
                                           this.Invoke(new Action(() => this.lblLog.Text += invoice));

                                           if (invoice != null)
                                           {
                                               // Status names are matched as exact strings below.
                                               // Any unlisted status leaves the database untouched.
                                               var key =
                                                   invoice.Status.ToString();

                                               var keyUid = (invoice.Uid ??
                                                   invoice.ReferenceNumber)
                                                   .ToString();
                                               var keyReferenceNumber =
                                                   invoice.ReferenceNumber
                                                       .ToString();

                                               // A result is matched to its fetched row by UId
                                               // text. Without a match, neither the age nor the
                                               // FPId and Ins checks are possible, so the result is
                                               // skipped.
                                               var fetchedRows = AllIPendingAndNotFoundInvoices.Select($"UId = '{keyUid}'");
                                               if (fetchedRows.Length == 0)
                                               {
                                                   continue;
                                               }
                                               var createDate = DateTime
                                                   .Parse(fetchedRows[0]["CreatDate"]
                                                       .ToString());

                                               // Age in hours against UtcNow. This drives the
                                               // timeout cases below.
                                               var time = (DateTime.UtcNow -
                                                       createDate)
                                                   .TotalHours;
                                               switch (key)
                                               {
                                                   case "SUCCESS":
                                                       // As in the timer round, a SUCCESS is rewritten to
                                                       // CANCEL when a fetched row with this UId has FPId
                                                       // 2000 and Ins 3.
                                                       foreach (System.Data.DataRow row in AllIPendingAndNotFoundInvoices.Rows)
                                                       {
                                                           if ((string)row["UId"] ==
                                                               keyUid &&
                                                               Convert.ToInt32(row["FPId"]) ==
                                                               2000 &&
                                                               Convert.ToInt32(row["Ins"]) == 3)
                                                           {
                                                               key = "CANCEL";
                                                           }
                                                       }

                                                       this.dbInt
                                                           .UpdateTaxPayersRepOps(key,
                                                               keyUid);

                                                       Utils.logFactor();

                                                       SuccessInvoices++;
                                                       break;
                                                   case "PENDING":
                                                       // For example, with InProgressTimeOutInDays at 5 the
                                                       // limit is 120 hours: a 121-hour-old PENDING invoice
                                                       // becomes FAILED, while a 100-hour-old one keeps
                                                       // PENDING.
                                                       if (key ==
                                                               "PENDING" &&
                                                           time >
                                                               RunTimeData
                                                                   .InProgressTimeOutInDays *
                                                               24)
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps("FAILED",
                                                                   keyUid);
                                                       }
                                                       else
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps(key,
                                                                   keyUid);
                                                       }

                                                       PendingInvoices++;
                                                       break;
                                                   case "IN_PROGRESS":
                                                       // IN_PROGRESS shares the PENDING limit, so both
                                                       // statuses expire after the same number of hours.
                                                       if (key ==
                                                               "IN_PROGRESS" &&
                                                           time >
                                                               RunTimeData
                                                                   .InProgressTimeOutInDays *
                                                               24)
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps("FAILED",
                                                                   keyUid);
                                                       }
                                                       else
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps(key,
                                                                   keyUid);
                                                       }

                                                       PendingInvoices++;
                                                       break;
                                                   case "FAILED":
                                                       this.dbInt
                                                           .UpdateTaxPayersRepOps(key,
                                                               keyUid);
                                                       FailedInvoices++;
                                                       break;
                                                   case "NOT_FOUND":
                                                       var creatdate = DateTime
                                                           .Parse(AllIPendingAndNotFoundInvoices.Select($"UId = '{keyUid}'")[0]["CreatDate"]
                                                               .ToString());
                                                       var inqueryTime =
                                                           (DateTime.UtcNow -
                                                                   creatdate)
                                                               .TotalHours;

                                                       // Fixed 48-hour limit: an invoice the service still
                                                       // cannot find two days after creation is stored as
                                                       // FAILED.
                                                       if (key ==
                                                               "NOT_FOUND" &&
                                                           inqueryTime > 48)
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps("FAILED",
                                                                   keyUid);
                                                       }
                                                       else
                                                       {
                                                           this.dbInt
                                                               .UpdateTaxPayersRepOps(key,
                                                                   keyUid);
                                                       }

                                                       NouFoundInvoices++;
                                                       break;
                                               }

                                               AllInvoices++;
                                           }
                                       }
                                   }
                               });
        }


    }

    /// <summary>
    /// Opens the About form without blocking the main form.
    /// </summary>
    private void tsbAboutUs_Click(object sender, EventArgs e)
    {
        new FrmAboutUs().Show();
    }

    /// <summary>
    /// Creates the token timer so that it fires two minutes before RunTimeData.TokenExpiresIn. For
    /// example, a token expiring in 30 minutes gives an interval of 28 minutes, or 1,680,000 ms. If
    /// expiry is two minutes away or less, the timer is created but never started, so
    /// AutomaticGetToken does not run from it.
    /// </summary>
    private void InitializeAutomaticGetTokenTimer()
    {
        this.GetTokenTtimer = new System.Windows.Forms.Timer();

        var renewalMargin = new TimeSpan(0, 2, 0);

        // TokenExpiresIn is a UTC time, so it is measured from UtcNow.
        var time = RunTimeData.TokenExpiresIn - DateTime.UtcNow - renewalMargin;

        // WinForms Timer.Interval must be positive, so a zero or negative wait returns before
        // Interval is set.
        if ((int)time.TotalMilliseconds <= 0)
            return;

        this.GetTokenTtimer.Interval = (int)time.TotalMilliseconds;
        // AutomaticGetToken renews the token and resets Interval, so one subscription keeps the
        // renewal going.
        this.GetTokenTtimer.Tick +=
            new EventHandler(AutomaticGetToken);
        this.GetTokenTtimer.Start();
    }

    /// <summary>
    /// Tick handler for the token timer. It requests a new token on a worker thread, stores its
    /// expiry, and sets the interval so the next tick again falls two minutes before that expiry.
    /// The timer keeps running, so renewal repeats for as long as the form lives.
    /// </summary>
    private async void AutomaticGetToken(object sender, EventArgs e)
    {
        var getTokenResponseDto = await Task.Run(() =>
                                                 {
                                                     return TaxApiService
                                                         .Instance.TaxApis
                                                         .RequestToken();
                                                 });

        // ExpiresIn is read as milliseconds after the Unix epoch; a value of 3,600,000 places
        // expiry one hour after the epoch. This is the UTC moment that
        // InitializeAutomaticGetTokenTimer and the next line compare with UtcNow.
        var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        RunTimeData.TokenExpiresIn = unixEpoch
            .AddMilliseconds(getTokenResponseDto
                                .ExpiresIn);
        var renewalMargin = new TimeSpan(0, 2, 0);
        var waitTime = RunTimeData.TokenExpiresIn - DateTime.UtcNow - renewalMargin;
        this.GetTokenTtimer.Interval = (int)waitTime.TotalMilliseconds;
    }

    /// <summary>
    /// RowChanged handler that mirrors an edited source row into the matching row of the
    /// formattedHeader table. Columns named in Utils.HeaderFormatMapping go through their mapping
    /// function; all others are copied as they are. Added, deleted and committed rows are ignored.
    /// The copy is positional, so the target row gets values in the source table's column order.
    /// </summary>
    public static void Header_RowChanged(object sender,
        System.Data.DataRowChangeEventArgs e)
    {
        if (e.Action == System.Data.DataRowAction.Change)
        {
            // The match is the formatted row with the same SPFId and FPId, compared as quoted
            // text.
            var dataRow = RunTimeData.TaxPayerInvoice.Tables["formattedHeader"]
                .Select($"SPFId='{e.Row["SPFId"]}' AND FPId='{e.Row["FPId"]}'");

            // If no formatted row matches, nothing is changed.
            if (dataRow.Length != 0)
            {
                var formatMapping = Utils.HeaderFormatMapping;
                // The index from Select gives each value's column position, which is used to look
                // up the column name in the source table. For example, a value at position 3 in a
                // column named in the mapping is replaced by that mapping's function applied to
                // the value.
                var formattedData = e.Row.ItemArray.Select((column, index) =>
                {
                    if (!formatMapping.ContainsKey(e.Row.Table.Columns[index]
                                                       .ColumnName))
                    {
                        return column;
                    }

                    return formatMapping[e.Row.Table.Columns[index]
                                                .ColumnName]
                        .Invoke(column);
                }).ToArray();

                // Only the first matching formatted row is overwritten, and it is overwritten in a
                // single assignment of the whole array.
                dataRow[0].ItemArray = formattedData;
            }
        }
    }

    /// <summary>
    /// Opens the stuff-id form as a modal dialog, so the main form waits until it closes.
    /// </summary>
    private void toolStripButtonCheckstuffIds_Click(object sender,
        EventArgs e)
    {
        new FrmStuffId().ShowDialog();
    }

    /// <summary>
    /// Runs on any cell change. When the matching Edit flag is set, it compares the row's irtaxid
    /// and ins cells with the in-memory Header row and asks before accepting a change. Editing any
    /// other column re-reads these cells too, but they then equal the stored values and nothing
    /// happens. The irtaxid block runs before the ins block.
    /// </summary>
    private void dataGridViewHeaders_CellValueChanged(object sender,
        DataGridViewCellEventArgs e)
    {
        if (EditableIrTaxId && this.dataGridViewHeaders.DataSource != null)
        {
            // Only a grid bound to a DataTable or DataView is handled.
            if (this.dataGridViewHeaders.DataSource is System.Data.DataTable
                    dataTable ||
                this.dataGridViewHeaders.DataSource is System.Data.DataView dataView)
            {
                var newValue = this.dataGridViewHeaders
                    .Rows[e.RowIndex].Cells["irtaxid"]
                    .Value.ToString();

                var spfid = Convert.ToInt32(this.dataGridViewHeaders
                    .Rows[e.RowIndex].Cells["spfid"].Value.ToString());
                var fpid = Convert.ToInt32(this.dataGridViewHeaders
                    .Rows[e.RowIndex].Cells["FPId"].Value.ToString());

                // First throws InvalidOperationException if no Header row has this SPFId and FPId.
                var dataRow = RunTimeData.TaxPayerInvoice.Tables["Header"]
                    .Select($"SPFId={spfid} AND FPId={fpid}")
                    .First();

                if (newValue != dataRow["irtaxid"].ToString())
                {
                    // A Yes/No warning dialog in right-to-left layout, with the second button (No)
                    // as the default, so pressing Enter declines.
                    if (MessageBox.Show("آیا از تغییر اطلاعات فاکتور جهت ارسال مجدد اطمینان دارید؟",
                            "آماده سازی ارسال مجدد",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2,
                            MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.Yes)
                    {
                        var note =
                            $"Changed for resend ( fpid = {fpid} )";
                        // Writes the resend note to the database using the row's current ins and
                        // the constant 2000. The value of ins is read before any local change.
                        this.dbInt
                            .UpdateTaxPayersRepOpsByTaxId(spfid, fpid,
                                Convert.ToInt32(dataRow["ins"]),
                                2000,
                                note);

                        // The new tax id is kept, and the fields from the earlier submission (Uid,
                        // RefNum, ReqStatus, taxid) are cleared to empty strings so the row reads
                        // as not yet sent.
                        dataRow["irtaxid"] = newValue;
                        dataRow["Uid"] = "";
                        dataRow["RefNum"] = "";
                        dataRow["ReqStatus"] = "";
                        dataRow["taxid"] = "";
                        // AcceptChanges marks the edited Header rows as unchanged, so the cleared
                        // values become the row's current baseline.
                        RunTimeData.TaxPayerInvoice.Tables["Header"]
                            .AcceptChanges();
                    }
                    else
                    {
                        // Declining puts the stored value back in the cell. That raises this event
                        // again, but the values then match, so no dialog appears.
                        this.dataGridViewHeaders.Rows[e.RowIndex]
                                .Cells["irtaxid"]
                                .Value =
                            dataRow["irtaxid"];
                    }
                }
            }
        }

        if (EditableIns && this.dataGridViewHeaders.DataSource != null)
        {
            if (this.dataGridViewHeaders.DataSource is System.Data.DataTable
                    dataTable ||
                this.dataGridViewHeaders.DataSource is System.Data.DataView dataView)
            {
                var newValue = this.dataGridViewHeaders
                    .Rows[e.RowIndex].Cells["ins"]
                    .Value.ToString();

                // Only all-digit text is accepted; "3a" returns silently and leaves the typed
                // value in the cell. An empty string passes this test, because All is true when
                // there are no characters.
                if (!newValue.All(
                        char
                            .IsDigit))
                {
                    return;
                }

                var spfid = Convert.ToInt32(this.dataGridViewHeaders
                    .Rows[e.RowIndex].Cells["spfid"].Value.ToString());
                var fpid = Convert.ToInt32(this.dataGridViewHeaders
                    .Rows[e.RowIndex].Cells["FPId"].Value.ToString());

                var dataRow = RunTimeData.TaxPayerInvoice.Tables["Header"]
                    .Select($"SPFId={spfid} AND FPId={fpid}")
                    .First();


                // Unlike the irtaxid path, this path never calls dbInt; only the in-memory Header
                // row changes.
                if (newValue != dataRow["ins"].ToString())
                {
                    if (MessageBox.Show("آیا از تغییر اطلاعات فاکتور با موضوع صورت حساب جدید اطمینان دارید؟",
                            "آماده سازی ارسال",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2,
                            MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.Yes)
                    {
                        // The new ins is stored as the text typed in the cell.
                        dataRow["ins"] = newValue;
                        RunTimeData.TaxPayerInvoice.Tables["Header"]
                            .AcceptChanges();
                    }
                    else
                    {
                        // Declining restores the stored ins to the cell. AcceptChanges follows in
                        // this branch too.
                        this.dataGridViewHeaders.Rows[e.RowIndex].Cells["ins"]
                                .Value =
                            dataRow["ins"];
                        RunTimeData.TaxPayerInvoice.Tables["Header"]
                            .AcceptChanges();
                    }
                }
            }
        }
    }


    /// <summary>
    /// Shows ContainerAllInvoices only on the invoices tab and calls the resize handler with null
    /// arguments to lay the form out again. The other two tabs then prepare their header grid. A
    /// tab with any other name changes nothing.
    /// </summary>
    private void
        tabControlAllInvoices_SelectedIndexChanged(object sender,
        EventArgs e)
    {
        switch (this.tabControlAllInvoices.SelectedTab.Name)
        {
            case "tabPageInvoices":
                this.ContainerAllInvoices.Visible = true;
                this.FrmGaldaFen_Resize(null, null);
                break;
            case "tabPageManualCancellation":
                this.ContainerAllInvoices.Visible = false;
                this.FrmGaldaFen_Resize(null, null);
                // The manual-cancellation tab shows the cancellation grid when
                // ShowManualCancellationTab is set; otherwise it falls back to the status-change
                // grid.
                if (this.ShowManualCancellationTab)
                    this.MC_PrepareHeaderGrid();
                else
                    this.ChangeStatus_PrepareHeaderGrid();
                break;
            case "tabManualFunctions":
                this.ContainerAllInvoices.Visible = false;
                this.FrmGaldaFen_Resize(null, null);
                this.ChangeStatus_PrepareHeaderGrid();
                break;
        }
    }


    /// <summary>
    ///     Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">
    ///     true if managed resources should be disposed; otherwise,
    ///     false.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        // components holds the designer-created components; it is disposed only on an explicit
        // Dispose, not from a finalizer.
        if (disposing && this.components != null)
        {
            this.components.Dispose();
        }

        base.Dispose(disposing);
    }
}
