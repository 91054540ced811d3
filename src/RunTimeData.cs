using System.Data;
using System.Reflection;

namespace GaldaFen
{
    /// <summary>
    /// Values shared by the forms while the program runs: the chosen company, the tax system's
    /// address and token, and the loaded invoices.
    /// </summary>
    internal static class RunTimeData
    {
        public static string SelectedDB;
        public static string SysDBName;
        public static string ServerUrl = "";
        public static string MemoryId = "";
        public static string CompanyName = "";
        public static bool ShowDetails;
        public static List<TaxPayerInvoice> taxPayerData = new List<TaxPayerInvoice>();
        public static DataSet TaxPayerInvoice = new DataSet();
        public static int InProgressTimeOutInDays = 3;
        public static DateTime TokenExpiresIn;
        // No update source exists, so the running version is the latest one.
        public static string latestVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
