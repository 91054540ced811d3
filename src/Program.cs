/*
 * Runs startup before the main window opens. It settles the accounting program's folder and gets
 * the company list from the first DBInt. It picks a company, asking the user only when there are
 * several, and loads that company's memory id and name into RunTimeData. It then reads the private
 * key and requests a tax-system token. Folder and key paths picked in dialogs are saved at once,
 * so later starts skip those dialogs. A cancelled step or an empty company list ends the program
 * silently, and any exception shows its message and ends it, so FrmGaldaFen opens only after every
 * step succeeds.
 */
using System.Data;
using System.IO;
using GaldaFen.Properties;
using TaxCollectData.Library.Business;

namespace GaldaFen
{
    static class Program
    {
        /// <summary>
        /// The start: the accounting program's folder, the database login, the company, the tax
        /// system's token, then the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // DBInt reads the server from this file, joined the same way.
                while (string.IsNullOrEmpty(Settings.Default.TadbirPath) || !File.Exists(Settings.Default.TadbirPath + "\\system\\__Sys__.cfg"))
                {
                    using (var folderDialog = new FolderBrowserDialog { Description = "پوشه برنامه حسابداری را انتخاب کنید" })
                    {
                        if (folderDialog.ShowDialog() != DialogResult.OK)
                        {
                            // Cancelling the folder dialog quits the program. Otherwise the loop
                            // repeats until the chosen folder contains system\__Sys__.cfg.
                            return;
                        }
                        Settings.Default.TadbirPath = folderDialog.SelectedPath;
                        // The path is saved before the loop re-checks it, so a folder without the
                        // file is still stored, and the user is asked again.
                        Settings.Default.Save();
                    }
                }

                // DBInt asks for the login until it connects; a cancel clears TadbirPath.
                DBInt sysDB = new DBInt();
                if (Settings.Default.TadbirPath == "")
                {
                    return;
                }
                DataTable companies = sysDB.getDBList();
                if (companies.Rows.Count == 0)
                {
                    ShowError("هیچ شرکتی برای ارسال صورتحساب به سامانه مودیان یافت نشد.");
                    return;
                }
                // With exactly one company, this first row's value is used as is, and no dialog
                // appears.
                string selectedDB = companies.Rows[0]["value"].ToString();
                if (companies.Rows.Count > 1)
                {
                    using (var frmSelectCompany = new FrmSelectCompany(companies))
                    {
                        // A null SelectedDB after OK counts as a cancel too.
                        if (frmSelectCompany.ShowDialog() != DialogResult.OK || frmSelectCompany.SelectedDB == null)
                        {
                            return;
                        }
                        selectedDB = frmSelectCompany.SelectedDB;
                    }
                }
                RunTimeData.SelectedDB = selectedDB;

                DBInt companyDB = new DBInt();
                // This repeats the cancel check, because the second DBInt can also end with
                // TadbirPath cleared.
                if (Settings.Default.TadbirPath == "")
                {
                    return;
                }
                companyDB.SetUpDB();
                RunTimeData.MemoryId = companyDB.getMemoryId();
                RunTimeData.CompanyName = companyDB.getCompanyName();
                RunTimeData.ServerUrl = Settings.Default.ServerUrl;

                // The key file is asked for only when no path is stored or the stored file no
                // longer exists.
                if (string.IsNullOrEmpty(Settings.Default.PrivateKeyPath) || !File.Exists(Settings.Default.PrivateKeyPath))
                {
                    using (var fileDialog = new OpenFileDialog { Title = "فایل کلید خصوصی را انتخاب کنید" })
                    {
                        if (fileDialog.ShowDialog() != DialogResult.OK)
                        {
                            return;
                        }
                        Settings.Default.PrivateKeyPath = fileDialog.FileName;
                        Settings.Default.Save();
                    }
                }
                // The file's whole text is passed to Init as the key.
                string privateKey = File.ReadAllText(Settings.Default.PrivateKeyPath);

                // Init must run before RequestToken, which goes through the same singleton's
                // TaxApis.
                TaxApiService.Instance.Init(RunTimeData.MemoryId, privateKey, RunTimeData.ServerUrl);
                var token = TaxApiService.Instance.TaxApis.RequestToken();
                // ExpiresIn is the expiry itself, in milliseconds since 1970.
                RunTimeData.TokenExpiresIn = new DateTime(1970, 1, 1).AddMilliseconds(token.ExpiresIn);
            }
            catch (Exception ex)
            {
                // This catch covers every setup step, including file reads, database calls and the
                // token request.
                ShowError("برنامه اجرا نشد: " + ex.Message);
                return;
            }

            Application.Run(new FrmGaldaFen());
        }

        private static void ShowError(string text)
        {
            // RtlReading and RightAlign lay out the Persian text from right to left.
            MessageBox.Show(text, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        }
    }
}
