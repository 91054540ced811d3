/*
 * Runs the program's start-up and its database set-up against the shared fixtures that
 * StandIns.Start prepares before each test. The first test invokes the private static Program.Main
 * by reflection and fills in the database login form when it appears. An Application.Idle handler
 * reads the main window's status strip and then closes that window, and the window's two timers
 * are stopped afterwards. The other two tests read the company list from the system database and
 * run the set-up routine again after a failed statement.
 */
using System.Reflection;
using GaldaFen.Properties;

namespace GaldaFen.Tests;

/// <summary>The start: login, company, token and the main window.</summary>
[Collection("StandIns")]
public class StartTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one; the collection
    /// attribute keeps these tests from running in parallel with other tests in the same
    /// collection.
    /// </summary>
    public StartTests() => StandIns.Start();

    [Fact]
    public void TheStartAsksForTheLoginAgainThenOpensTheMainWindowOfTheChosenCompany()
    {
        string keyFile = Path.GetTempFileName();
        File.WriteAllText(keyFile, StandIns.PrivateKey);
        Settings.Default.PrivateKeyPath = keyFile;
        // A wrong saved password makes the first login fail, and that failure is what brings up
        // the login form the test fills.
        Settings.Default.DataBasePass = "wrong";
        FrmGaldaFen main = null;
        var statusBar = new List<string>();
        // Idle fires again and again while the message loop runs. The check on an empty statusBar
        // makes the handler read the status texts and call Close only once.
        EventHandler close = (s, e) =>
        {
            main = Application.OpenForms.OfType<FrmGaldaFen>().FirstOrDefault();
            if (main != null && statusBar.Count == 0)
            {
                statusBar.AddRange(Forms.Field<StatusStrip>(main, "statusStripMain").Items.Cast<ToolStripItem>().Select(i => i.Text));
                main.Close();
            }
        };
        int asked = 0;
        Application.Idle += close;
        try
        {
            // The saved login fails once: the login form is filled as a user would; the chooser keeps the first company.
            Dialogs.Fill<FrmDataBaseInfo>(f =>
            {
                asked++;
                Forms.Field<TextBox>(f, "txtPass").Text = "StandIn#2024";
                Forms.Field<Button>(f, "btnOK").PerformClick();
            }, () => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
        }
        finally
        {
            Application.Idle -= close;
            // main is set only by the Idle handler. Stopping both timers keeps them from firing
            // after the test ends.
            Forms.Field<System.Windows.Forms.Timer>(main, "timer").Stop();
            Forms.Field<System.Windows.Forms.Timer>(main, "GetTokenTtimer").Stop();
        }
        // asked counts the login forms shown: exactly one means the retried login worked. The
        // password typed in it must then have been saved back to settings.
        Assert.Equal(1, asked);
        Assert.Equal("StandIn#2024", Settings.Default.DataBasePass);
        Assert.Equal("company1", RunTimeData.SelectedDB.ToLower());
        Assert.Contains("شناسه یکتای حافظه : A1B2C3", statusBar);
        Assert.Contains(RunTimeData.CompanyName, statusBar);
        Assert.Contains("سرور آزمایشی", statusBar);
        Assert.True(RunTimeData.TokenExpiresIn > DateTime.UtcNow);
    }

    [Fact]
    public void TheCompanyListHoldsOnlyTheTaxPayers()
    {
        var companies = new DBInt(RunTimeData.SysDBName).getDBList();
        Assert.Equal(new[] { "Company1", "Company2" }, companies.Rows.Cast<DataRow>().Select(r => r["value"].ToString()));
    }

    [Fact]
    public void SetUpRunsAgainWithoutErrorAndKeepsTheInnoColumnAndItsIndex()
    {
        var db = new DBInt();
        // A statement that fails leaves the connection closed for the next one.
        Assert.ThrowsAny<Exception>(() => db.RunQuery("SELECT * FROM __NoSuchTable__"));
        // SetUpDB must return true on a database that is already set up. The two checks then show
        // that the inno column and the named index are still there.
        Assert.True(db.SetUpDB());
        Assert.True(db.ExistColumn("__TaxPayersRepOps__", "inno"));
        Assert.True(db.ExistIndex("__TaxPayersRepOps__", "PK__taxpayersrepops__FPId_Status_Taxid_SPId"));
    }
}
