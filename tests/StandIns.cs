using System.Reflection;
using GaldaFen.Properties;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using TaxCollectData.Library.Business;

namespace GaldaFen.Tests;

[CollectionDefinition("StandIns", DisableParallelization = true)]
public class StandInsCollection
{
}

/// <summary>
/// Does what Program.Main does before the main window opens, against the stand-ins that
/// tests/run.sh starts: the accounting folder, the SQL Server stand-in and the tax stand-in.
/// </summary>
public static class StandIns
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    public static readonly string PrivateKey = MakePrivateKey();
    private static bool started;

    public static void Start()
    {
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }
        if (started)
        {
            return;
        }
        Environment.SetEnvironmentVariable("TAXCOLLECT_STATE", Path.Combine(Path.GetTempPath(), $"taxcollect-{Guid.NewGuid()}.json"));
        Environment.SetEnvironmentVariable("TAXCOLLECT_SETTLE_SECONDS", "2");
        Settings.Default.TadbirPath = Path.Combine(Root, "stubs", "accounting");
        Settings.Default.DataBaseUser = "sa";
        Settings.Default.DataBasePass = "StandIn#2024";
        RunTimeData.SelectedDB = null;
        var companies = new DBInt().getDBList();
        RunTimeData.SelectedDB = companies.Rows[0]["value"].ToString();
        var dbInt = new DBInt();
        dbInt.SetUpDB();
        RunTimeData.MemoryId = dbInt.getMemoryId();
        RunTimeData.CompanyName = dbInt.getCompanyName();
        RunTimeData.ServerUrl = Settings.Default.ServerUrl;
        TaxApiService.Instance.Init(RunTimeData.MemoryId, PrivateKey, RunTimeData.ServerUrl);
        var token = TaxApiService.Instance.TaxApis.RequestToken();
        RunTimeData.TokenExpiresIn = new DateTime(1970, 1, 1).AddMilliseconds(token.ExpiresIn);
        started = true;
    }

    private static string MakePrivateKey()
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var writer = new StringWriter();
        new PemWriter(writer).WriteObject(generator.GenerateKeyPair().Private);
        return writer.ToString();
    }
}

public static class Dialogs
{
    /// <summary>
    /// Runs act and closes each modal dialog or message box that opens meanwhile with answer,
    /// returning the texts they showed.
    /// </summary>
    public static List<string> Capture(Action act, DialogResult answer = DialogResult.OK)
    {
        var texts = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                texts.Add(text != null ? (string)text.GetValue(form) : form.Text);
                form.DialogResult = answer;
            }
        };
        timer.Start();
        try
        {
            act();
        }
        finally
        {
            timer.Stop();
        }
        return texts;
    }

    /// <summary>Runs act as Dialogs.Capture does, filling each dialog of type T once when it opens.</summary>
    public static List<string> Fill<T>(Action<T> fill, Action act, DialogResult answer = DialogResult.OK) where T : Form
    {
        var filled = new HashSet<T>();
        EventHandler idle = (s, e) =>
        {
            foreach (var form in Application.OpenForms.OfType<T>().Where(filled.Add).ToList()) fill(form);
        };
        Application.Idle += idle;
        try { return Capture(act, answer); }
        finally { Application.Idle -= idle; }
    }
}

public static class Forms
{
    /// <summary>Calls a private method of the form as its control would, pumping messages until a returned task ends.</summary>
    public static object Call(object form, string methodName, params object[] args)
    {
        var method = form.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        var result = method.Invoke(method.IsStatic ? null : form, args);
        if (result is Task task)
        {
            WaitUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }
        return result;
    }

    /// <summary>Pumps the message loop until the condition holds, so async handlers run to their end.</summary>
    public static void WaitUntil(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(form);
}
