// Stand-in for the tax system's server: receives the sent invoices, keeps them in a JSON state
// file, checks each one when it settles and answers the inquiries and the stuff-id catalog.
// Settings (environment variables): TAXCOLLECT_STATE, the state file (default
// <LocalApplicationData>/TaxCollectData/state.json, i.e. %LOCALAPPDATA% on Windows and
// ~/.local/share under Mono on Linux); TAXCOLLECT_SETTLE_SECONDS, how long a sent invoice stays
// PENDING (default 20); TAXCOLLECT_TOKEN_HOURS, the token lifetime (default 6).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Response;

namespace TaxCollectData.Library.Business
{
    internal static class TaxServer
    {
        private const string PacketType = "receive_invoice_confirm";
        private static readonly object gate = new object();
        private static List<StuffIdModel> catalog;

        internal class Message { public string code { get; set; } public string message { get; set; } }

        internal class Sent
        {
            public string Uid, ReferenceNumber, MemoryId, Status; // Status: null until settled, then SUCCESS or FAILED
            public long SentMs;
            public InvoiceDto Invoice;
            public List<Message> Errors = new List<Message>(), Warnings = new List<Message>();
        }

        internal class State { public List<Sent> Invoices = new List<Sent>(); }

        internal static double Setting(string name, double fallback) =>
            double.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        private static string StatePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("TAXCOLLECT_STATE");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaxCollectData", "state.json")
                    : path;
            }
        }

        private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Reads the state, lets fn work on it and writes it back.
        private static T WithState<T>(Func<State, T> fn)
        {
            lock (gate)
            {
                var path = StatePath;
                var state = File.Exists(path) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(path)) ?? new State() : new State();
                var result = fn(state);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, JsonConvert.SerializeObject(state, Formatting.Indented));
                return result;
            }
        }

        internal static AsyncResponseModel Receive(string memoryId, List<InvoiceDto> invoices) => WithState(state =>
        {
            var result = new List<PacketResponse>();
            foreach (var invoice in invoices)
            {
                var sent = new Sent { Uid = Guid.NewGuid().ToString(), ReferenceNumber = Guid.NewGuid().ToString("N"), MemoryId = memoryId, SentMs = NowMs, Invoice = invoice };
                state.Invoices.Add(sent);
                result.Add(new PacketResponse { Uid = sent.Uid, ReferenceNumber = sent.ReferenceNumber, PacketType = PacketType });
            }
            return new AsyncResponseModel { Timestamp = NowMs / 1000, Result = result };
        });

        internal static List<InquiryResultModel> Inquire(IEnumerable<string> uids) => WithState(state =>
        {
            SettleDue(state);
            return uids.Select(uid => state.Invoices.FirstOrDefault(s => s.Uid == uid) is Sent s ? Answer(s)
                : new InquiryResultModel { Status = "NOT_FOUND", Uid = uid, ReferenceNumber = "" }).ToList();
        });

        internal static List<InquiryResultModel> InquireRange(DateTime from, DateTime to) => WithState(state =>
        {
            SettleDue(state);
            return state.Invoices.Where(s =>
            {
                var sent = DateTimeOffset.FromUnixTimeMilliseconds(s.SentMs).LocalDateTime;
                return sent >= from && sent < to;
            }).Select(Answer).ToList();
        });

        internal static DateTime FromPersian(string date)
        {
            var d = date.Replace("/", "").Trim();
            return new PersianCalendar().ToDateTime(int.Parse(d.Substring(0, 4)), int.Parse(d.Substring(4, 2)), int.Parse(d.Substring(6, 2)), 0, 0, 0, 0);
        }

        private static InquiryResultModel Answer(Sent s) => new InquiryResultModel
        {
            Status = s.Status ?? "PENDING",
            Uid = s.Uid,
            ReferenceNumber = s.ReferenceNumber,
            PacketType = PacketType,
            Data = s.Status == null ? null : JsonConvert.SerializeObject(new { success = s.Status == "SUCCESS", error = s.Errors, warning = s.Warnings }),
        };

        // Settles, in send order, every invoice whose settle time has passed.
        private static void SettleDue(State state)
        {
            long due = NowMs - (long)(Setting("TAXCOLLECT_SETTLE_SECONDS", 20) * 1000);
            // Invoices settle only inside an inquiry, unlike the real service, which processes
            // them on its own; one stays PENDING until an inquiry runs after its settle time.
            foreach (var s in state.Invoices.Where(s => s.Status == null && s.SentMs <= due).OrderBy(s => s.SentMs))
            {
                Check(s, state);
                s.Status = s.Errors.Count == 0 ? "SUCCESS" : "FAILED";
            }
        }

        private static void Check(Sent s, State state)
        {
            void Error(string code, string message) => s.Errors.Add(new Message { code = code, message = message });
            var h = s.Invoice?.Header ?? new InvoiceHeaderDto();
            var lines = s.Invoice?.Body ?? new List<InvoiceBodyDto>();
            var taxId = h.Taxid ?? "";

            if (!Regex.IsMatch(taxId, "^[0-9A-Z]{6}[0-9A-F]{15}[0-9]$"))
                Error("1001", "شماره منحصر به فرد مالیاتی نامعتبر است.");
            else
            {
                var memoryId = taxId.Substring(0, 6);
                long days = Convert.ToInt64(taxId.Substring(6, 5), 16), serial = Convert.ToInt64(taxId.Substring(11, 10), 16);
                if (!Verhoeff.Valid(TaxIdGenerator.DecimalForm(memoryId, days, serial) + taxId[21]))
                    Error("1002", "رقم کنترلی شماره مالیاتی نادرست است.");
                if (!string.Equals(memoryId, s.MemoryId, StringComparison.OrdinalIgnoreCase))
                    Error("1003", "شناسه یکتای حافظه با شماره مالیاتی همخوانی ندارد.");
                if (!string.Equals(h.Inno, taxId.Substring(11, 10), StringComparison.OrdinalIgnoreCase))
                    Error("1004", "سریال صورتحساب با شماره مالیاتی همخوانی ندارد.");
                if (days != Math.Floor(h.Indatim / 86400000.0))
                    Error("1005", "تاریخ صورتحساب با شماره مالیاتی همخوانی ندارد.");
            }
            if (h.Indatim > NowMs + 60000)
                Error("1006", "تاریخ صورتحساب در آینده است.");
            if (lines.Count == 0)
                Error("1007", "صورتحساب هیچ قلمی ندارد.");
            foreach (var line in lines)
            {
                var known = Catalog().FirstOrDefault(c => c.StuffId == line.Sstid);
                if (known == null)
                    Error("1008", $"شناسه کالا/خدمت {line.Sstid} در فهرست شناسه‌ها نیست.");
                else if (known.VatRate != line.Vra)
                    s.Warnings.Add(new Message { code = "2001", message = $"نرخ مالیات قلم {line.Sstid} با نرخ فهرست ({known.VatRate}) یکی نیست." });
            }
            if (lines.Sum(l => l.Tsstam) != h.Tbill)
                Error("1009", "مبلغ کل صورتحساب با جمع اقلام برابر نیست.");
            if (h.Ins >= 2 && h.Ins <= 4 && !state.Invoices.Any(o => o != s && o.Status == "SUCCESS" && o.Invoice?.Header?.Taxid == h.Irtaxid))
                Error("1010", "صورتحساب مرجع (irtaxid) یافت نشد یا موفق نبوده است.");
        }

        // The catalog: stuffids.json, embedded in this library.
        private static List<StuffIdModel> Catalog()
        {
            if (catalog == null)
                using (var reader = new StreamReader(typeof(TaxServer).Assembly.GetManifestResourceStream("stuffids.json")))
                    catalog = JsonConvert.DeserializeObject<List<StuffIdModel>>(reader.ReadToEnd());
            return catalog;
        }

        internal static List<StuffIdModel> StuffIds(string stuffId) => string.IsNullOrWhiteSpace(stuffId) ? new List<StuffIdModel>()
            : Catalog().Where(c => c.StuffId.StartsWith(stuffId.Trim(), StringComparison.Ordinal))
                .Select(c => new StuffIdModel { StuffId = c.StuffId, Description = c.Description, VatRate = c.VatRate }).ToList();
    }
}
