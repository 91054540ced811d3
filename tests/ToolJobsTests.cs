/*
 * Exercises the tool-strip jobs of the main window and of its companion forms against the shared
 * fixtures, mostly by calling handlers through Forms.Call and reading controls through
 * Forms.Field. Most tests build the window with NewMain, which shows it and loads the first
 * invoice JSON file. They then pick grid rows by FactorNo with Row. Results are checked in three
 * ways: by message texts captured through Dialogs, by grid and form state, and by direct SQL
 * through Scalar against the selected company database. The two hidden tabs are opened with Press,
 * which makes the form see Ctrl, Shift and Alt as held.
 */
using System.Data.SqlClient;
using System.Reflection;
using ClosedXML.Excel;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using TaxCollectData.Library.Business;

namespace GaldaFen.Tests;

/// <summary>The tool-strip jobs and the two hidden tabs.</summary>
[Collection("StandIns")]
public class ToolJobsTests
{
    public ToolJobsTests() => StandIns.Start();

    /// <summary>
    /// Sorting by path makes the choice repeatable: the alphabetically first JSON file under the
    /// accounting folder, searched recursively. First throws if there is none.
    /// </summary>
    private static string InvoiceFile => Directory.GetFiles(Path.Combine(StandIns.Root, "stubs", "accounting"), "*.json", SearchOption.AllDirectories)
        .OrderBy(p => p).First();

    private static FrmGaldaFen NewMain()
    {
        var form = new FrmGaldaFen();
        // The Show and the invoice load both run inside Capture, so messages raised while the form
        // opens are gathered too.
        Dialogs.Capture(() => { form.Show(); Forms.Call(form, "LoadInvoices", InvoiceFile); });
        return form;
    }

    /// <summary>
    /// Compares cell text, so an int such as 104 matches a cell whose value prints as "104". First
    /// throws when no row has that number.
    /// </summary>
    private static DataGridViewRow Row(DataGridView grid, object factorNo) =>
        grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["FactorNo"].Value.ToString() == factorNo.ToString());

    private static T C<T>(object form, string name) => Forms.Field<T>(form, name);

    private static object Scalar(string sql)
    {
        // Takes the first ';'-separated part of __Sys__.cfg and uses everything after its first
        // seven characters as the server name.
        string server = File.ReadAllText(Path.Combine(StandIns.Root, "stubs", "accounting", "system", "__Sys__.cfg")).Split(';')[0].Substring(7);
        // Uses the company database chosen at start-up, so the queries see the rows the forms
        // under test wrote.
        using var connection = new SqlConnection($"Data Source={server};Initial Catalog={RunTimeData.SelectedDB};User ID=sa;Password=StandIn#2024");
        connection.Open();
        // ExecuteScalar returns the first column of the first row, or null when no row matches.
        return new SqlCommand(sql, connection).ExecuteScalar();
    }

    /// <summary>Presses Ctrl+Shift+Alt+key on the form: Mono reads ModifierKeys from its X11 key table.</summary>
    private static void Press(Form form, Keys key)
    {
        // XplatUIX11 exists only in Mono's WinForms assembly. Elsewhere GetType returns null and
        // the next call throws.
        var keyboard = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var table = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keyboard);
        // 0x10, 0x11 and 0x12 are the Shift, Control and Alt key codes (Keys.ShiftKey, ControlKey,
        // Menu). Each is given 0x80 so that all three read as held down.
        table[0x10] = table[0x11] = table[0x12] = 0x80;
        try { Forms.Call(form, "OnKeyDown", new KeyEventArgs(key | Keys.Control | Keys.Shift | Keys.Alt)); }
        finally { table[0x10] = table[0x11] = table[0x12] = 0; }
    }

    /// <summary>
    /// The library builds the id from RunTimeData.MemoryId, the given serial and the time one day
    /// before now in UTC.
    /// </summary>
    private static string TaxId(long serial) => TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(RunTimeData.MemoryId, serial, DateTime.UtcNow.AddDays(-1));

    [Fact]
    public void Search_SelectsTheInvoiceAndShowsItsLines_AndSaysWhenNotLoaded()
    {
        var form = NewMain();
        var grid = C<DataGridView>(form, "dataGridViewHeaders");
        // Fill types the search text into the FrmSearch dialog that the click handler opens. The
        // returned texts are the messages shown, and none of them may carry the not-found wording
        // that is checked below for 999.
        var texts = Dialogs.Fill<FrmSearch>(f => f.txtSearch.Text = "107", () => Forms.Call(form, "toolStripButtonSearch_Click", null, EventArgs.Empty));
        Assert.DoesNotContain(texts, t => t.Contains("نیست"));
        Assert.Equal("107", grid.CurrentRow.Cells["FactorNo"].Value.ToString());
        Assert.True(grid.CurrentRow.Selected);
        // Finding 107 selects its row and loads its lines into the body grid, which holds two of
        // them.
        Assert.Equal(2, C<DataGridView>(form, "dataGridViewBodys").Rows.Count);

        texts = Dialogs.Fill<FrmSearch>(f => f.txtSearch.Text = "999", () => Forms.Call(form, "toolStripButtonSearch_Click", null, EventArgs.Empty));
        Assert.Contains(texts, t => t.Contains("999") && t.Contains("نیست"));
        form.Close();
    }

    [Theory]
    [InlineData("pair", "مطابقت دارند")]
    [InlineData("other", "مطابقت ندارد")]
    [InlineData("malformed", "ساختار کلید عمومی معتبر نمی باشد")]
    [InlineData("pkcs1", "مطابقت دارند")]
    public void KeyCheck_GivesItsThreeOutcomes(string publicKey, string expected)
    {
        // Every run makes a fresh 1024-bit RSA pair. The "other" case makes a second pair, so its
        // public key does not belong to the private key.
        AsymmetricCipherKeyPair MakePair()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return generator.GenerateKeyPair();
        }
        // PemWriter turns a key, or the Pkcs8Generator wrapper around one, into PEM text for the
        // text boxes.
        string Pem(object o) { var w = new StringWriter(); new PemWriter(w).WriteObject(o); return w.ToString(); }
        var pair = MakePair();
        var form = new FrmVerifyKeys();
        // "pkcs1": the private key in the traditional "RSA PRIVATE KEY" form.
        C<TextBox>(form, "txtPrivateKey").Text = publicKey == "pkcs1" ? Pem(pair.Private) : Pem(new Pkcs8Generator(pair.Private));
        // The "malformed" case keeps the public-key PEM markers around text that is not key data,
        // and the form's message about an invalid public key structure is expected.
        C<TextBox>(form, "txtPublicKey").Text = publicKey == "pair" || publicKey == "pkcs1" ? Pem(pair.Public)
            : publicKey == "other" ? Pem(MakePair().Public) : "-----BEGIN PUBLIC KEY-----\nnot a key\n-----END PUBLIC KEY-----";
        // Each case is judged only by whether some captured message contains the expected text.
        var texts = Dialogs.Capture(() => Forms.Call(form, "btnVerify_Click", null, EventArgs.Empty));
        Assert.Contains(texts, t => t.Contains(expected));
    }

    [Fact]
    public void StuffIdCheck_ShowsTheArticles_UnknownInRed_EmptyNumberRefused()
    {
        var form = new FrmStuffId();
        form.Show();
        var grid = C<DataGridView>(form, "dgvStuffDetails");
        form.txtFactorNo.Text = "108";
        Forms.Call(form, "btnCheckStuffIds_Click", null, EventArgs.Empty);
        // The number box being enabled again is the sign that the check is done. Refresh then
        // applies the row colours before they are read.
        Forms.WaitUntil(() => form.txtFactorNo.Enabled);
        grid.Refresh();
        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => ((CaptorModel.model.StuffDetails)r.DataBoundItem).ArticleMerchandiseCode == "1003");
        // Article 9001 must appear exactly once and carry the pale violet-red background; article
        // 1003 only has to be present.
        var unknown = grid.Rows.Cast<DataGridViewRow>().Single(r => ((CaptorModel.model.StuffDetails)r.DataBoundItem).ArticleMerchandiseCode == "9001");
        Assert.Equal(System.Drawing.Color.PaleVioletRed, unknown.DefaultCellStyle.BackColor);

        // A number made only of a space is refused with the message asking for the invoice number.
        form.txtFactorNo.Text = " ";
        var texts = Dialogs.Capture(() => Forms.Call(form, "btnCheckStuffIds_Click", null, EventArgs.Empty));
        Assert.Contains("شماره فاکتور را وارد کنید!", texts);

        // No fiscal period chosen: said, and the inputs are open again.
        form.txtFactorNo.Text = "108";
        var periods = C<ComboBox>(form, "cmbFpid");
        // Clone copies the table's columns but none of its rows, so the fiscal period combo has
        // nothing selected.
        periods.DataSource = ((DataTable)periods.DataSource).Clone();
        texts = Dialogs.Capture(() => Forms.Call(form, "btnCheckStuffIds_Click", null, EventArgs.Empty));
        Assert.Contains(texts, t => t.Contains("دوره مالی"));
        Assert.True(form.txtFactorNo.Enabled);
        form.Close();
    }

    [Fact]
    public void EditIrTaxIdAndSubject_AskNoteTheDatabaseAndSendTheEditedValues()
    {
        // 104 was sent before as a return (subject 4) and failed; its later sends by other tests go first.
        new DBInt().RunQuery("DELETE FROM __TaxPayersRepOps__ WHERE SPId = 4 AND id > 4");
        string irtaxid = TaxId(9104);
        // Adds a FAILED record that carries this irtaxid, giving invoice 104 a failed send to
        // edit.
        new DBInt().InsertTaxPayersRepOps(4, irtaxid, "FAILED", "ارسال صورتحساب", 0, "", "", 2, 4);
        var form = NewMain();
        var grid = C<DataGridView>(form, "dataGridViewHeaders");
        var header = RunTimeData.TaxPayerInvoice.Tables["Header"];
        var row = Row(grid, 104);
        // The first click turns subject editing on and makes the ins cell editable; the same click
        // further on turns it off again.
        Forms.Call(form, "toolStripButtonEditIns_Click", null, EventArgs.Empty);
        Assert.True(C<ToolStripButton>(form, "toolStripButtonEditIns").Checked);
        Assert.False(row.Cells["ins"].ReadOnly);
        // Setting the cell raises a confirmation that is answered Yes, after which the header
        // table holds subject 4.
        var texts = Dialogs.Capture(() => row.Cells["ins"].Value = "4", DialogResult.Yes);
        Assert.Contains(texts, t => t.Contains("موضوع صورت حساب جدید"));
        Assert.Equal("4", header.Select("FactorNo = 104")[0]["ins"].ToString());
        Forms.Call(form, "toolStripButtonEditIns_Click", null, EventArgs.Empty);

        // After irtaxid is edited and confirmed, ReqStatus and taxid are cleared in the header,
        // and a record with FPId 2000 whose SDesc notes the change is written.
        Forms.Call(form, "toolStripButtonEditIrTaxId_Click", null, EventArgs.Empty);
        grid.Refresh();
        Assert.False(row.Cells["irtaxid"].ReadOnly);
        texts = Dialogs.Capture(() => row.Cells["irtaxid"].Value = irtaxid, DialogResult.Yes);
        Assert.Contains(texts, t => t.Contains("ارسال مجدد"));
        var changed = header.Select("FactorNo = 104")[0];
        Assert.Equal(irtaxid, changed["irtaxid"]);
        Assert.Equal("", changed["ReqStatus"]);
        Assert.Equal("", changed["taxid"]);
        Assert.Equal(2000, Convert.ToInt32(Scalar("SELECT FPId FROM __TaxPayersRepOps__ WHERE SPId = 4 AND SDesc LIKE '%Changed for resend%'")));

        // The send carries the edited subject and irtaxid to the tax system and to the new record.
        row.Cells["CheckBox"].Value = true;
        // The send runs in the background; waiting for the file button to be enabled again marks
        // its end.
        Dialogs.Capture(() => Forms.Call(form, "btnSend_Click", null, EventArgs.Empty));
        Forms.WaitUntil(() => C<Button>(form, "btnFile").Enabled);
        Assert.Equal(4, Convert.ToInt32(Scalar($"SELECT Ins FROM __TaxPayersRepOps__ WHERE SPId = 4 AND FPId = 2 AND IrTaxId = '{irtaxid}'")));
        // TAXCOLLECT_STATE names the JSON state file of the tax service the tests talk to. The
        // header of the last invoice received there must carry subject 4 and the edited irtaxid.
        var received = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("TAXCOLLECT_STATE")))["Invoices"].Last["Invoice"]["Header"];
        Assert.Equal((4, irtaxid), ((int)received["Ins"], (string)received["Irtaxid"]));
        form.Close();
    }

    [Fact]
    public void ManualCancellation_PasswordThenCancelAnInvoiceWithTwoTaxIds()
    {
        var form = NewMain();
        var tabs = C<TabControl>(form, "tabControlAllInvoices");
        // Ctrl+Shift+Alt+C asks for a password. A wrong one is reported and the cancellation tab
        // stays out of the tab control.
        var texts = Dialogs.Fill<FrmGetPassword>(f => f.txtMCPassword.Text = "123", () => Press(form, Keys.C));
        Assert.Contains("رمز عبور صحیح نمی باشد.", texts);
        Assert.DoesNotContain(C<TabPage>(form, "tabPageManualCancellation"), tabs.TabPages.Cast<TabPage>());

        // Invoice 104 (failed before) sent again by the program, then a second tax id recorded for it by hand.
        var grid = C<DataGridView>(form, "dataGridViewHeaders");
        Row(grid, 104).Cells["CheckBox"].Value = true;
        Dialogs.Capture(() => Forms.Call(form, "btnSend_Click", null, EventArgs.Empty));
        Forms.WaitUntil(() => C<Button>(form, "btnFile").Enabled);
        // The tax id from the program's own send, read as the first SPId 4 record whose status is
        // not FAILED.
        var sent = Scalar("SELECT TaxId FROM __TaxPayersRepOps__ WHERE SPId = 4 AND Status <> 'FAILED'").ToString();
        // Adds a second, successful record by hand, so invoice 104 has two tax ids to choose from.
        new DBInt().InsertTaxPayersRepOps(4, TaxId(9004), "SUCCESS", "Manual insertion", 0, "", "", 2, 1);
        Thread.Sleep(2500);
        // The invoices are read again before the tab is shown, as a user does.
        Dialogs.Capture(() => Forms.Call(form, "LoadInvoices", InvoiceFile));
        // The accepted password puts the cancellation tab at index 1, right after the invoices
        // tab.
        Dialogs.Fill<FrmGetPassword>(f => f.txtMCPassword.Text = "938452", () => Press(form, Keys.C));
        Assert.Equal(1, tabs.TabPages.IndexOf(C<TabPage>(form, "tabPageManualCancellation")));
        tabs.SelectedIndex = 1;
        Application.DoEvents();
        var mc = C<DataGridView>(form, "CdataGridViewHeaders");
        var row = Row(mc, 104);
        mc.CurrentCell = row.Cells["FactorNo"];
        // Clicking the row's content fills groupBoxIrTaxIdList with radio buttons labelled by tax
        // id. Single picks the one from the program's send and throws if it is missing or doubled.
        Forms.Call(form, "CdataGridViewHeaders_CellContentClick", null, new DataGridViewCellEventArgs(0, row.Index));
        C<GroupBox>(form, "groupBoxIrTaxIdList").Controls.OfType<RadioButton>().Single(b => b.Text == sent).PerformClick();
        C<PersianDatePicker.DatePicker>(form, "pdpManualCancel").GeorgianDate = DateTime.Today;
        // Setting the private wait before the inquiry to zero keeps the cancel run short;
        // WaitUntil is given 30 instead of its default.
        form.GetType().GetField("sleepTimeBeforeInquery", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, 0);
        Dialogs.Capture(() => Forms.Call(form, "btnManualCancel_Click", null, EventArgs.Empty));
        Forms.WaitUntil(() => C<Button>(form, "btnManualCancel").Enabled, 30);
        // The chosen send's record turns CANCEL. A new record, found by its SDesc, stays PENDING
        // until it is inquired.
        Assert.Equal("CANCEL", Scalar($"SELECT Status FROM __TaxPayersRepOps__ WHERE TaxId = '{sent}'"));
        Assert.Equal("PENDING", Scalar("SELECT Status FROM __TaxPayersRepOps__ WHERE SDesc = 'ابطال دستی'"));

        // The pending cancellation, still checked, is inquired once the tax system has settled it.
        Thread.Sleep(2500);
        Forms.Call(form, "btnMCInquiry_Click", null, EventArgs.Empty);
        Forms.WaitUntil(() => !C<ProgressBar>(form, "progressBarMain").Visible, 30);
        Assert.Equal("SUCCESS", Scalar("SELECT Status FROM __TaxPayersRepOps__ WHERE SDesc = 'ابطال دستی'"));

        // Back on the invoices tab the file is read again while the cancellation tab stays open.
        tabs.SelectedIndex = 0;
        Application.DoEvents();
        Dialogs.Capture(() => Forms.Call(form, "LoadInvoices", InvoiceFile));
        // Reading the file again must leave the cancellation grid filled, because Row throws if
        // 104 is gone.
        Assert.Equal(104, Convert.ToInt32(Row(mc, 104).Cells["FactorNo"].Value));
        form.Close();
    }

    /// <summary>
    /// Opens the manual-functions tab with Ctrl+Shift+Alt+M and checks that fiscal period 2 is
    /// preselected. It then sets the invoice date to three days back and fills in the caller's tax
    /// id and invoice number.
    /// </summary>
    private static FrmGaldaFen ManualFunctions(string taxId, string factorNo)
    {
        var form = NewMain();
        Press(form, Keys.M);
        C<TabControl>(form, "tabControlAllInvoices").SelectedTab = C<TabPage>(form, "tabManualFunctions");
        Application.DoEvents();
        Assert.Equal(2, Convert.ToInt32(C<ComboBox>(form, "cmbFpid").SelectedValue));
        C<PersianDatePicker.DatePicker>(form, "pdpFactorDate").GeorgianDate = DateTime.Today.AddDays(-3);
        C<TextBox>(form, "txtTaxId").Text = taxId;
        C<TextBox>(form, "txtFactorNo").Text = factorNo;
        return form;
    }

    [Fact]
    public void ManualFunctions_RecordATaxIdByHand_ThenChangeItsSubject()
    {
        string taxId = TaxId(9107);
        var form = ManualFunctions("", "107");
        // The tax id fields are filled by pasting; the key itself adds nothing.
        Clipboard.SetText(taxId);
        var press = new KeyPressEventArgs('v');
        // Handled being true means the typed 'v' is swallowed. The apply that follows succeeds, so
        // the box holds the clipboard's tax id, which is then stored as a SUCCESS record with SPId
        // 7.
        Forms.Call(form, "txtTaxId_KeyPress", null, press);
        Assert.True(press.Handled);
        var texts = Dialogs.Capture(() => Forms.Call(form, "btnManuallyApply_Click", null, EventArgs.Empty));
        Assert.Contains("شماره منحصر به فرد مالیاتی در تدبیر ذخیره شد.", texts);
        Assert.Equal("SUCCESS", Scalar($"SELECT Status FROM __TaxPayersRepOps__ WHERE TaxId = '{taxId}' AND SPId = 7"));

        // Ctrl+V in the change-subject box is suppressed as a key press. The change then records
        // subject 4 for that tax id.
        var paste = new KeyEventArgs(Keys.Control | Keys.V);
        Forms.Call(form, "txtTaxIdChangeIns_KeyDown", null, paste);
        Assert.True(paste.SuppressKeyPress);
        texts = Dialogs.Capture(() => Forms.Call(form, "btnChangeIns_Click", null, EventArgs.Empty));
        Assert.Contains("موضوع صورت حساب با موفقیت در تدبیر ثبت شد.", texts);
        Assert.Equal(4, Convert.ToInt32(Scalar($"SELECT Ins FROM __TaxPayersRepOps__ WHERE TaxId = '{taxId}'")));
        form.Close();
    }

    [Theory]
    [InlineData("A1B2C30000000000000000X", "107", "بیشتر از 22")]
    [InlineData("A1B2C3000000000000000", "107", "کمتر از 22")]
    [InlineData("ZZZZZZ0000000000000000", "107", "هم خوانی ندارد")]
    [InlineData("memory", "999", "فاکتوری با این شماره وجود ندارد")]
    public void ManuallyApply_RefusesABadTaxIdOrInvoiceNumber(string taxId, string factorNo, string expected)
    {
        // "memory" builds a well-formed id for this memory id, so the missing invoice 999 is the
        // only fault. The other ids are 23 characters, 21 characters, and 22 characters with a
        // prefix other than the memory id.
        var form = ManualFunctions(taxId == "memory" ? TaxId(9999) : taxId, factorNo);
        var texts = Dialogs.Capture(() => Forms.Call(form, "btnManuallyApply_Click", null, EventArgs.Empty));
        Assert.Contains(texts, t => t.Contains(expected));
        form.Close();
    }

    [Fact]
    public void ChangeIns_RefusesATaxIdThatIsNot22Long()
    {
        var form = ManualFunctions("", "");
        // A 22-character id plus a trailing space makes 23 characters, and the change is refused,
        // so the length is checked without trimming.
        C<TextBox>(form, "txtTaxIdChangeIns").Text = TaxId(1) + " ";
        var texts = Dialogs.Capture(() => Forms.Call(form, "btnChangeIns_Click", null, EventArgs.Empty));
        Assert.Contains("شماره منحصر به فرد مالیاتی معتبر نمی باشد.", texts);
        form.Close();
    }

    [Fact]
    public void Export_WritesTheRangeToAnXlsxFile()
    {
        var form = new FrmExport();
        Dialogs.Capture(() => form.Show());
        Assert.StartsWith("دوره مالی جاری", C<Label>(form, "lblFiscalPeriod").Text);
        string file = Path.Combine(Path.GetTempPath(), $"export-{Guid.NewGuid()}.xlsx");
        int count = 0;
        // SaveExport writes the current range to the path and returns the number of rows written.
        // The sheet must hold a header row plus that many rows, with invoice 102 in the first
        // column.
        Dialogs.Capture(() => count = form.SaveExport(file));
        Assert.True(count >= 3);
        using (var workbook = new XLWorkbook(file))
        {
            var sheet = workbook.Worksheet(1);
            Assert.Equal("شماره فاکتور", sheet.Cell(1, 1).GetString());
            Assert.Equal(count + 1, sheet.RangeUsed().RowCount());
            Assert.Contains(sheet.Column(1).CellsUsed(), c => c.GetString() == "102");
        }
        File.Delete(file);
        form.Close();
    }

    [Fact]
    public void PendingInvoices_ListedWithTheirLines_ThenMarkedFailed()
    {
        var form = new FrmPendingFactors();
        form.Show();
        var list = form.dgvPendingFactors;
        int before = list.Rows.Count;
        // Column 1 holds the invoice number, and invoice 101 must be listed.
        var row = list.Rows.Cast<DataGridViewRow>().First(r => r.Cells[1].Value.ToString() == "101");
        Forms.Call(form, "dgvPendingFactors_CellClick", null, new DataGridViewCellEventArgs(0, row.Index));
        Assert.Equal(1, form.dgvPendingFactorDetails.Rows.Count);
        // Its one line's first cell must hold only Arabic-script letters (U+0600 to U+06FF) and
        // spaces.
        Assert.Matches("^[\u0600-\u06FF ]+$", form.dgvPendingFactorDetails.Rows[0].Cells[0].Value.ToString());
        list.CurrentCell = row.Cells[1];
        // Marking the invoice failed shows no message, removes its row from the list and sets the
        // SPId 1 record's status to Failed.
        Assert.Empty(Dialogs.Capture(() => Forms.Call(form, "btnSetFailed_Click", null, EventArgs.Empty)));
        Assert.Equal(before - 1, list.Rows.Count);
        Assert.Equal("Failed", Scalar("SELECT Status FROM __TaxPayersRepOps__ WHERE SPId = 1"));
        form.Close();
    }

    [Fact]
    public void About_ShowsTheProgramAndItsVersion()
    {
        var form = NewMain();
        Forms.Call(form, "tsbAboutUs_Click", null, EventArgs.Empty);
        var about = Application.OpenForms.OfType<FrmAboutUs>().Single();
        // Some top-level control of the About form must show the program assembly's version.
        Assert.Contains(about.Controls.Cast<Control>(), c => c.Text.Contains(typeof(FrmAboutUs).Assembly.GetName().Version.ToString()));
        about.Close();
        form.Close();
    }
}
