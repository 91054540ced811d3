/*
 * Helpers shared by the invoice data, the grids and the tax system. The dictionaries map header
 * and body property names to grid titles, and they map header codes and millisecond dates to
 * display text. FillDataTable turns typed lists into DataTable rows by reflection. The two
 * converters copy the tax fields of TaxPayerHeader and TaxPayerBody into the tax library's DTOs.
 * stuffDetails queries the catalog through the TaxApiService instance that Program initializes at
 * start, and logFactor appends a line to a send log.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using CaptorModel.model;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Response;

namespace GaldaFen
{
    internal static class Utils
    {
        /// <summary>
        /// These are per-column options, looked up by property name in HeaderGridInfo and
        /// BodyGridInfo.
        /// </summary>
        public class GridRowOptions
        {
            public string Title { get; set; }
            public bool Isdetail { get; set; }
        }

        // The grids find their columns by these titles, so each title must be distinct.
        public static Dictionary<string, GridRowOptions> HeaderGridInfo = new Dictionary<string, GridRowOptions>
        {
            { "SPFId", new GridRowOptions { Title = "شناسه فاکتور", Isdetail = true } },
            { "FPId", new GridRowOptions { Title = "دوره مالی", Isdetail = true } },
            { "FactorNo", new GridRowOptions { Title = "شماره فاکتور" } },
            { "Taxid", new GridRowOptions { Title = "شماره منحصر به فرد مالیاتی" } },
            { "inno", new GridRowOptions { Title = "سریال صورتحساب", Isdetail = true } },
            { "indatim", new GridRowOptions { Title = "تاریخ صدور" } },
            { "indati2m", new GridRowOptions { Title = "تاریخ ایجاد", Isdetail = true } },
            { "Inty", new GridRowOptions { Title = "نوع صورتحساب", Isdetail = true } },
            { "inp", new GridRowOptions { Title = "الگوی صورتحساب", Isdetail = true } },
            { "ins", new GridRowOptions { Title = "موضوع صورتحساب" } },
            { "tob", new GridRowOptions { Title = "نوع شخص خریدار", Isdetail = true } },
            { "setm", new GridRowOptions { Title = "روش تسویه" } },
            { "tbill", new GridRowOptions { Title = "مبلغ کل" } },
            { "irtaxid", new GridRowOptions { Title = "شماره مالیاتی صورتحساب مرجع" } },
            { "ReqStatus", new GridRowOptions { Title = "وضعیت ارسال" } },
            { "UId", new GridRowOptions { Title = "شناسه ارسال", Isdetail = true } },
            { "RefNum", new GridRowOptions { Title = "شماره پیگیری", Isdetail = true } },
        };

        /// <summary>
        /// The keys are TaxPayerBody's property names, as HeaderGridInfo's keys are
        /// TaxPayerHeader's. These titles are distinct from one another as well.
        /// </summary>
        public static Dictionary<string, GridRowOptions> BodyGridInfo = new Dictionary<string, GridRowOptions>
        {
            { "SPFId", new GridRowOptions { Title = "شناسه فاکتور", Isdetail = true } },
            { "FPId", new GridRowOptions { Title = "دوره مالی", Isdetail = true } },
            { "MerchandiseId", new GridRowOptions { Title = "کد کالا", Isdetail = true } },
            { "sstid", new GridRowOptions { Title = "شناسه کالا/خدمت" } },
            { "sstt", new GridRowOptions { Title = "شرح کالا/خدمت" } },
            { "am", new GridRowOptions { Title = "تعداد/مقدار" } },
            { "fee", new GridRowOptions { Title = "مبلغ واحد" } },
            { "dis", new GridRowOptions { Title = "مبلغ تخفیف" } },
            { "vra", new GridRowOptions { Title = "نرخ مالیات بر ارزش افزوده" } },
            { "vam", new GridRowOptions { Title = "مبلغ مالیات بر ارزش افزوده" } },
            { "tsstam", new GridRowOptions { Title = "مبلغ کل کالا/خدمت" } },
        };

        // Raw header values to the texts of the main grid, the same texts as the manual-cancellation
        // grid's formatting; values without a text (DBNull among them) pass through.
        public static Dictionary<string, Func<object, object>> HeaderFormatMapping = new Dictionary<string, Func<object, object>>
        {
            { "setm", Texts(new Dictionary<string, string> { { "1", "نقدی" }, { "2", "نسیه" }, { "3", "نقدی/نسیه" }, { "-1", "نامشخص" } }) },
            { "ReqStatus", Texts(new Dictionary<string, string> { { "SUCCESS", "فاکتور ارسال شد." }, { "PENDING", "فاکتور در صف انتظار قرار گرفت." }, { "FAILED", "خطا در ارسال - اطلاعات فاکتور صحیح نمی باشد." } }) },
            { "ins", Texts(new Dictionary<string, string> { { "1", "اصلی" }, { "2", "اصلاحی" }, { "3", "ابطالی" }, { "4", "برگشت از فروش" } }) },
            { "Inty", Texts(new Dictionary<string, string> { { "1", "نوع اول" }, { "2", "نوع دوم" }, { "3", "نوع سوم" } }) },
            { "tob", Texts(new Dictionary<string, string> { { "1", "حقیقی" }, { "2", "حقوقی" }, { "3", "مشارکت مدتی" }, { "4", "اتباع غیر ایرانی" } }) },
            { "indatim", DateText },
            { "indati2m", DateText },
        };

        private static Func<object, object> Texts(Dictionary<string, string> texts)
        {
            // The lookup goes through value.ToString(), so an int 2 and a string "2" both give the
            // same text for setm. A null, a DBNull (whose text is empty) or an unknown value such
            // as 5 comes back unchanged.
            return value => value != null && texts.TryGetValue(value.ToString(), out string text) ? text : value;
        }

        // Milliseconds since 1970 shown as in the manual-cancellation grid: local time, fa-IR.
        private static object DateText(object value)
        {
            // Empty cells stay empty instead of becoming a 1970 date.
            if (value == null || value == DBNull.Value)
            {
                return value;
            }
            // The base date has an unspecified Kind, which ToLocalTime treats as UTC, so the
            // stored milliseconds are read as UTC. Convert.ToInt64 takes a long or a numeric
            // string; other text throws.
            return new DateTime(1970, 1, 1).AddMilliseconds(Convert.ToInt64(value)).ToLocalTime()
                .ToString("HH:mm:ss yyyy/MM/dd", new CultureInfo("fa-IR"));
        }

        /// <summary>
        /// Adds a row for each item, adding first the columns of T's public properties that the
        /// table lacks.
        /// </summary>
        public static void FillDataTable<T>(DataTable table, List<T> items)
        {
            // The same property array drives both the column pass and the row pass, so every row
            // fills every column that T contributes.
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo property in properties)
            {
                if (!table.Columns.Contains(property.Name))
                {
                    // DataTable columns cannot be Nullable<T>, so a decimal? property such as
                    // VatRate becomes a decimal column. A column already in the table keeps its
                    // own type, and each value must convert to it.
                    table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                }
            }
            // With an empty list, only the missing columns are added.
            foreach (T item in items)
            {
                DataRow row = table.NewRow();
                foreach (PropertyInfo property in properties)
                {
                    // A null property value is stored as DBNull, which a DataRow uses for an empty
                    // cell.
                    row[property.Name] = property.GetValue(item) ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Only the tax fields are copied. SPFId, FPId, FactorNo, ReqStatus, UId and RefNum stay
        /// with the header.
        /// </summary>
        public static InvoiceHeaderDto convertHeadertoInvoiceHeaderDto(TaxPayerHeader header)
        {
            return new InvoiceHeaderDto
            {
                Taxid = header.Taxid,
                Inno = header.inno,
                Indatim = header.indatim,
                Indati2m = header.indati2m,
                Inty = header.Inty,
                Inp = header.inp,
                Ins = header.ins,
                Tob = header.tob,
                Setm = header.setm,
                Tbill = header.tbill,
                Irtaxid = header.irtaxid,
            };
        }

        /// <summary>
        /// SPFId, FPId and MerchandiseId are not copied; only the line's tax fields go into the
        /// DTO.
        /// </summary>
        public static InvoiceBodyDto convertBodytoInvoiceBodyDto(TaxPayerBody body)
        {
            return new InvoiceBodyDto
            {
                Sstid = body.sstid,
                Sstt = body.sstt,
                Am = body.am,
                Fee = body.fee,
                Dis = body.dis,
                Vra = body.vra,
                Vam = body.vam,
                Tsstam = body.tsstam,
            };
        }

        /// <summary>
        /// The tax system's stuff-id catalog entries for a tax code.
        /// </summary>
        public static async Task<List<StuffDetails>> stuffDetails(string taxCode)
        {
            // The blocking catalog call runs on the thread pool so the UI thread can keep working
            // while it waits. A null result becomes an empty list, and ArticleMerchandiseCode and
            // ArticleMerchandiseName are left null.
            var stuffIds = await Task.Run(() => TaxApiService.Instance.TaxApis.GetStuffIds(taxCode));
            return (stuffIds ?? new List<StuffIdModel>())
                .Select(s => new StuffDetails { StuffId = s.StuffId, Description = s.Description, VatRate = s.VatRate })
                .ToList();
        }

        /// <summary>
        /// Records one successful send in a log file beside the program.
        /// </summary>
        public static void logFactor()
        {
            // AppendAllText creates the file on first use and adds one timestamped line per call.
            // The invariant culture keeps the Gregorian date format whatever the machine's culture
            // is.
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SentFactors.log"),
                DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + " فاکتور ارسال شد." + Environment.NewLine);
        }
    }
}
