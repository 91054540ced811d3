using Newtonsoft.Json.Linq;

namespace GaldaFen.Tests;

/// <summary>Loading, showing, sending and inquiring invoices on the main tab.</summary>
[Collection("StandIns")]
public class InvoiceJobsTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so the lambda makes StandIns.Start and Reset
    /// run before FrmGaldaFen is built.
    /// </summary>
    private readonly FrmGaldaFen form = new Func<FrmGaldaFen>(() => { StandIns.Start(); Reset(); return new FrmGaldaFen(); })();
    private readonly DBInt db = new DBInt();
    private static readonly string File1 = Path.Combine(StandIns.Root, "stubs", "accounting", "invoices", "Company1.json");

    public InvoiceJobsTests() => form.Show();

    public void Dispose()
    {
        Forms.Field<System.Windows.Forms.Timer>(form, "timer").Stop();
        Forms.Field<System.Windows.Forms.Timer>(form, "GetTokenTtimer").Stop();
        form.Dispose();
        Reset();
    }

    // The seed's records of the first company: 101 PENDING, 102 and 103 SUCCESS, 104 FAILED.
    private static void Reset() => new DBInt().RunQuery("DELETE FROM __TaxPayersRepOps__ WHERE id > 4; UPDATE __TaxPayersRepOps__ SET Status = 'PENDING' WHERE id = 1");

    private DataGridView Grid => Forms.Field<DataGridView>(form, "dataGridViewHeaders");
    private static DataTable Header => RunTimeData.TaxPayerInvoice.Tables["Header"];
    private static string Status(int spfId) => Header.Select($"SPFId={spfId}")[0]["ReqStatus"].ToString();
    /// <summary>
    /// Reads the record kept under FPId 2 and Ins 1; as the assertions read it, index 2 is the tax
    /// id and index 3 the status.
    /// </summary>
    private string Record(int spfId, int index = 3) => db.getTaxPayersRepOps(spfId, 2, 1)[index];

    private List<string> Load(string path) => Dialogs.Capture(() => Forms.Call(form, "LoadInvoices", path));

    // Company1.json with edit applied to its invoices, written to a temporary file.
    private static string Edited(Action<JArray> edit)
    {
        var invoices = JArray.Parse(File.ReadAllText(File1));
        edit(invoices);
        var path = Path.GetTempFileName();
        File.WriteAllText(path, invoices.ToString());
        return path;
    }

    // Ticks row indexes (SPFId - 1) as the check-box clicks do.
    private void Check(params int[] rows)
    {
        foreach (int row in rows)
        {
            Forms.Call(form, "dataGridViewHeaders_CellContentClick", Grid, new DataGridViewCellEventArgs(0, row));
        }
    }

    /// <summary>
    /// Forms.Call waits only for a returned Task and a void click handler returns none, so btnFile
    /// being enabled again marks the end; if it stays disabled, WaitUntil fails after 60 seconds.
    /// </summary>
    private List<string> Run(string handler) => Dialogs.Capture(() =>
    {
        Forms.Call(form, handler, null, EventArgs.Empty);
        Forms.WaitUntil(() => Forms.Field<Button>(form, "btnFile").Enabled);
    });

    // Runs one tick of the automatic inquiry to its end, when it writes the count label.
    private void AutomaticInquiry()
    {
        var label = Forms.Field<ToolStripStatusLabel>(form, "tsslblAllPendingsAndNotFoundCount");
        label.Text = "";
        Forms.Call(form, "AutomaticInquiry", null, EventArgs.Empty);
        Forms.WaitUntil(() => label.Text != "");
    }

    private void SendPending(int row)
    {
        typeof(FrmGaldaFen).GetField("sleepTimeBeforeInquery", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, 0);
        Load(File1);
        Check(row);
        Run("btnSend_Click");
    }

    [Fact]
    public void LoadingAFileShowsEachStateAndBlocksSendingBehindUnsentInvoices()
    {
        Assert.Empty(Load(File1));
        Assert.Equal(8, Grid.RowCount);
        // SPFId 1 to 5 are 101 to 105; 104's FAILED record leaves its ReqStatus null, so it shows
        // as unsent like 105.
        Assert.Equal(new[] { "PENDING", "SUCCESS", "SUCCESS", "", "" }, Enumerable.Range(1, 5).Select(Status));
        Assert.True(Header.Rows[3].IsNull("ReqStatus"));
        Assert.Equal("فاکتور ارسال شد.", Grid.Rows[1].Cells["ReqStatus"].Value);
        Assert.True(Forms.Field<Button>(form, "btnSend").Enabled);

        // Dropping the first four invoices leaves the unsent 104 out of the file, and the one
        // message names it; the new second row, the file's sixth invoice, gets the unknown
        // settlement -1.
        var texts = Load(Edited(invoices => { for (int i = 0; i < 4; i++) invoices.RemoveAt(0); invoices[1]["header"]["setm"] = -1; }));
        Assert.Contains("104", Assert.Single(texts));
        // An unknown settlement keeps the check cell locked after the status column is formatted.
        _ = Grid.Rows[1].Cells["setm"].FormattedValue;
        // Reading FormattedValue raises CellFormatting for the cell, so setm and then ReqStatus
        // are formatted without painting.
        _ = Grid.Rows[1].Cells["ReqStatus"].FormattedValue;
        Assert.True(Grid.Rows[1].Cells[0].ReadOnly);
        Assert.False(Forms.Field<bool>(form, "ValidData"));
        Assert.False(Forms.Field<Button>(form, "btnSend").Enabled);
    }

    [Fact]
    public void ClickingARowShowsItsLinesWithTheirConvertedNames()
    {
        Load(File1);
        Forms.Call(form, "dataGridViewHeaders_CellClick", Grid, new DataGridViewCellEventArgs(2, 1));
        var lines = Forms.Field<DataGridView>(form, "dataGridViewBodys").Rows.Cast<DataGridViewRow>();
        Assert.Equal(new[] { "ماوس بي سيم", "صفحه کليد" }, lines.Select(r => r.Cells["sstt"].Value));
    }

    [Fact]
    public void SendingTwoGivesEachATaxIdARecordAndTheLastSentBox()
    {
        Load(File1);
        Check(3, 4);
        Assert.Empty(Run("btnSend_Click"));
        var taxIds = new[] { 4, 5 }.Select(id => Header.Select($"SPFId={id}")[0]["Taxid"].ToString()).ToList();
        Assert.All(taxIds, t => Assert.Matches("^A1B2C3[0-9A-F]{15}[0-9]$", t));
        Assert.Equal(Convert.ToInt64(taxIds[0].Substring(11, 10), 16) + 1, Convert.ToInt64(taxIds[1].Substring(11, 10), 16));
        Assert.Equal(new[] { "SUCCESS", "SUCCESS" }, new[] { Status(4), Status(5) });
        Assert.Equal(new[] { taxIds[1], "SUCCESS" }, new[] { Record(5, 2), Record(5) });
        Assert.Contains("105", Forms.Field<Label>(form, "LastSentInvoiceLbl").Text);
    }

    [Fact]
    public void ABadInvoiceEndsFailedAndItsStatusShowsTheMessages()
    {
        Load(Edited(invoices => invoices[3]["body"][0]["sstid"] = "2990000000000"));
        Check(3);
        Run("btnSend_Click");
        Assert.Equal(new[] { "FAILED", "FAILED", "" }, new[] { Status(4), Record(4, 3), Header.Select("SPFId=4")[0]["Taxid"] });
        var texts = Dialogs.Capture(() => Forms.Call(form, "dataGridViewHeaders_CellContentClick", Grid,
            new DataGridViewCellEventArgs(Grid.Columns["ReqStatus"].Index, 3)));
        Assert.Contains("2990000000000", Assert.Single(texts));
    }

    [Fact]
    public void SendingASentInvoiceAgainIsRefused()
    {
        Load(File1);
        Check(3);
        Run("btnSend_Click");
        // Setting the value ticks the row without the CellContentClick handler that Check goes
        // through.
        Grid.Rows[3].Cells[0].Value = true;
        Assert.Contains("قبلا ارسال شده", Assert.Single(Run("btnSend_Click")));
        Assert.Equal(1, db.TaxPayersRepOpsRowCount(4, 2));
    }

    [Fact]
    public void APendingInvoiceIsRecordedAndItsInquiryTurnsItSuccess()
    {
        SendPending(3);
        Assert.Equal(new[] { "PENDING", "PENDING" }, new[] { Status(4), Record(4) });
        Thread.Sleep(2500);
        Check(3);
        Assert.True(Forms.Field<Button>(form, "btnInquiry").Visible);
        Run("btnInquiry_Click");
        Assert.Equal(new[] { "SUCCESS", "SUCCESS" }, new[] { Status(4), Record(4) });
    }

    [Fact]
    public void TheAutomaticInquirySettlesPendingSends()
    {
        SendPending(3);
        Assert.True(Forms.Field<System.Windows.Forms.Timer>(form, "timer").Enabled);
        Thread.Sleep(2500);
        AutomaticInquiry();
        Assert.Equal("SUCCESS", Record(4));
    }

    [Fact]
    public void SelectAllChecksEveryUnsentInvoiceAndThenNone()
    {
        Load(File1);
        int Checked() => Grid.Rows.Cast<DataGridViewRow>().Count(r => (bool?)r.Cells[0].Value == true);
        Forms.Call(form, "toolStripButtonSellectAll_Click", null, EventArgs.Empty);
        // Of the 8 rows, 101 is PENDING and 102 and 103 SUCCESS, leaving 5 to tick.
        Assert.Equal(5, Checked());
        Forms.Call(form, "toolStripButtonSellectAll_Click", null, EventArgs.Empty);
        Assert.Equal(0, Checked());
    }

    [Fact]
    public void HideSentHidesTheSuccessfulInvoicesAndShowsThemAgain()
    {
        Load(File1);
        Forms.Call(form, "toolStripButtonHideSent_Click", null, EventArgs.Empty);
        Assert.Equal(6, Grid.RowCount);
        Forms.Call(form, "toolStripButtonHideSent_Click", null, EventArgs.Empty);
        Assert.Equal(8, Grid.RowCount);
    }

    [Fact]
    public void DetailsShowsAndHidesTheDetailColumns()
    {
        Load(File1);
        Forms.Call(form, "toolStripButtonDetails_Click", null, EventArgs.Empty);
        Assert.True(Grid.Columns["UId"].Visible);
        Forms.Call(form, "toolStripButtonDetails_Click", null, EventArgs.Empty);
        Assert.False(Grid.Columns["UId"].Visible);
    }

    // On a machine in Tehran's time zone, as the program's users are.
    [Fact]
    public void TheTokenRenewalReArmsItsTimer()
    {
        var tokenTimer = Forms.Field<System.Windows.Forms.Timer>(form, "GetTokenTtimer");
        // An interval of 1 marks the timer as not re-armed; the wait ends once the handler sets a
        // real one.
        tokenTimer.Interval = 1;
        // Where the runtime reads TZ for the local zone, ClearCachedData makes it take the new
        // zone; the finally block restores both for later tests.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tehran");
        TimeZoneInfo.ClearCachedData();
        try
        {
            Forms.Call(form, "AutomaticGetToken", null, EventArgs.Empty);
            Forms.WaitUntil(() => tokenTimer.Interval > 1);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }
        // TokenExpiresIn holds UTC; the interval should reach two minutes before expiry, within a
        // minute, e.g. about 21,480,000 ms when the token expires six hours from now.
        Assert.InRange((RunTimeData.TokenExpiresIn.AddMinutes(-2) - DateTime.UtcNow).TotalMilliseconds - tokenTimer.Interval, -60000, 60000);
    }

    // AutomaticInquiry: PENDING past InProgressTimeOutInDays and NOT_FOUND past 48 hours become
    // FAILED; a newer NOT_FOUND stays; a SUCCESS of an FPId 2000 / Ins 3 record becomes CANCEL, and
    // one of an FPId past a short's range is recorded.
    [Fact]
    public void AutomaticInquiryAppliesItsStatusRules()
    {
        Environment.SetEnvironmentVariable("TAXCOLLECT_SETTLE_SECONDS", "600");
        try
        {
            SendPending(3);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            db.InsertTaxPayersRepOps(6, "A1B2C3000000000000FF10", "NOT_FOUND", "", now - 3600, "unknown-new", "", 2, 1);
            db.InsertTaxPayersRepOps(7, "A1B2C3000000000000FF20", "NOT_FOUND", "", now - 3 * 86400, "unknown-old", "", 2, 1);
            // Reset removes every record above the seed's four, so id > 4 picks only this test's
            // send, and the old CreatDate places it past InProgressTimeOutInDays.
            db.RunQuery("UPDATE __TaxPayersRepOps__ SET CreatDate = '2000-01-01 00:00:00' WHERE SPId = 4 AND id > 4");
            AutomaticInquiry();
            Assert.Equal(new[] { "FAILED", "NOT_FOUND", "FAILED" }, new[] { Record(4), Record(6), Record(7) });
        }
        finally
        {
            Environment.SetEnvironmentVariable("TAXCOLLECT_SETTLE_SECONDS", "2");
        }

        void SendSettleAndInquire(string update)
        {
            // sleepTimeBeforeInquery is still 0 from SendPending and the update forces PENDING, so
            // the automatic inquiry decides the status under the new FPId and Ins.
            Reset();
            Load(File1);
            Check(3);
            Run("btnSend_Click");
            Thread.Sleep(2500);
            db.RunQuery(update);
            AutomaticInquiry();
        }
        SendSettleAndInquire("UPDATE __TaxPayersRepOps__ SET Status = 'PENDING', FPId = 2000, Ins = 3 WHERE SPId = 4 AND id > 4");
        Assert.Equal("CANCEL", db.getTaxPayersRepOps(4, 2000, 3)[3]);
        // A fiscal period id past the range of a short.
        SendSettleAndInquire("UPDATE __TaxPayersRepOps__ SET Status = 'PENDING', FPId = 40000 WHERE SPId = 4 AND id > 4");
        // 40000 is above 32767, the largest short.
        Assert.Equal("SUCCESS", db.getTaxPayersRepOps(4, 40000, 1)[3]);
    }

    // Valid with no later record after the tax id's, else only strictly between the dates of the
    // records before and after it (102's record lies between 101's, 25 days ago, and 103's, 15).
    [Fact]
    public void InvoiceDateByTaxIdAcceptsOnlyDatesInsideItsWindow()
    {
        long DaysAgo(int days) => DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeMilliseconds();
        string taxId102 = Record(2, 2);
        // 20 days ago lies between 101's 25 and 103's 15, so it is valid; 10 days ago falls after
        // 103's; 104's record has nothing later, so even 30 days ago passes.
        Assert.True(DataValidation.InvoiceDateByTaxID(taxId102, DaysAgo(20)).Valid);
        Assert.False(DataValidation.InvoiceDateByTaxID(taxId102, DaysAgo(10)).Valid);
        Assert.True(DataValidation.InvoiceDateByTaxID(Record(4, 2), DaysAgo(30)).Valid);
    }
}
