// Stand-in for the tax system's client library (TaxCollectData): the service, its api calls
// and the tax id generator that the program calls. It does not reach a server: the tax
// system's side is worked out in TaxServer.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Response;
using TaxCollectData.Library.Dto.Transfer;

namespace TaxCollectData.Library.Business
{
    public sealed class TaxApiService
    {
        public static TaxApiService Instance { get; } = new TaxApiService();
        public TaxApis TaxApis { get; private set; }
        public TaxIdGenerator TaxIdGenerator { get; } = new TaxIdGenerator();

        public void Init(string memoryId, string privateKey, string serverUrl)
        {
            TaxApis = new TaxApis(memoryId, privateKey, serverUrl);
        }
    }

    public class TaxApis
    {
        private readonly string memoryId, privateKey, serverUrl;
        private TokenModel token;

        internal TaxApis(string memoryId, string privateKey, string serverUrl)
        {
            this.memoryId = memoryId;
            this.privateKey = privateKey;
            this.serverUrl = serverUrl;
        }

        // The token is the memory id and expiry, signed (SHA256withRSA) with the private key given to Init.
        public TokenModel RequestToken()
        {
            var key = ReadRsaKey(privateKey)
                ?? throw new InvalidOperationException("کلید خصوصی معتبر نیست: یک کلید خصوصی RSA لازم است.");
            long expires = DateTimeOffset.UtcNow.AddHours(TaxServer.Setting("TAXCOLLECT_TOKEN_HOURS", 6)).ToUnixTimeMilliseconds();
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { sub = memoryId, exp = expires, aud = serverUrl }));
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, key);
            signer.BlockUpdate(payload, 0, payload.Length);
            token = new TokenModel { Token = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signer.GenerateSignature()), ExpiresIn = expires };
            return token;
        }

        // PKCS#8 ("BEGIN PRIVATE KEY") or PKCS#1 ("BEGIN RSA PRIVATE KEY"), with or without the armor.
        internal static RsaPrivateCrtKeyParameters ReadRsaKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var body = string.Concat(text.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("-----")));
            byte[] der;
            try { der = Convert.FromBase64String(body); } catch (FormatException) { return null; }
            try { return PrivateKeyFactory.CreateKey(PrivateKeyInfo.GetInstance(der)) as RsaPrivateCrtKeyParameters; } catch (Exception) { }
            try
            {
                var k = RsaPrivateKeyStructure.GetInstance(der);
                return new RsaPrivateCrtKeyParameters(k.Modulus, k.PublicExponent, k.PrivateExponent, k.Prime1, k.Prime2, k.Exponent1, k.Exponent2, k.Coefficient);
            }
            catch (Exception) { return null; }
        }

        public HttpResponse<AsyncResponseModel> SendInvoices(List<InvoiceDto> invoices)
        {
            if (token == null || token.ExpiresIn < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                return new HttpResponse<AsyncResponseModel> { Status = 401 };
            return new HttpResponse<AsyncResponseModel> { Status = 200, Body = TaxServer.Receive(memoryId, invoices) };
        }

        public List<InquiryResultModel> InquiryByUidAndFiscalId(List<UidAndFiscalId> uidAndFiscalIds) =>
            TaxServer.Inquire(uidAndFiscalIds.Select(u => u.Uid));

        // Persian dates yyyyMMdd (or yyyy/MM/dd), both days included, by send time.
        public List<InquiryResultModel> InquiryByTimeRange(string startDate, string endDate) =>
            TaxServer.InquireRange(TaxServer.FromPersian(startDate), TaxServer.FromPersian(endDate).AddDays(1));

        public List<StuffIdModel> GetStuffIds(string stuffId) => TaxServer.StuffIds(stuffId);
    }

    public class TaxIdGenerator
    {
        // Memory id (6), days since 1970-01-01 (5 hex), serial (10 hex), Verhoeff check digit.
        // A local date is taken at its UTC moment; an unspecified one is read as UTC.
        public string GenerateTaxId(string memoryId, long serial, DateTime date)
        {
            if (date.Kind == DateTimeKind.Local) date = date.ToUniversalTime();
            long days = (long)(date.Date - new DateTime(1970, 1, 1)).TotalDays;
            return (memoryId + days.ToString("X5") + serial.ToString("X10")).ToUpperInvariant()
                + Verhoeff.Generate(DecimalForm(memoryId, days, serial));
        }

        // The number the check digit is computed over: each memory id character as is when it is
        // a digit, otherwise its upper-case ASCII code in decimal ('A' -> "65"); then the days as
        // 6 decimal digits and the serial as 12 decimal digits.
        internal static string DecimalForm(string memoryId, long days, long serial) =>
            string.Concat(memoryId.ToUpperInvariant().Select(c => char.IsDigit(c) ? c.ToString() : ((int)c).ToString()))
            + days.ToString("D6") + serial.ToString("D12");
    }

    internal static class Verhoeff
    {
        private static readonly string[] d = { "0123456789", "1234067895", "2340178956", "3401289567", "4012395678",
            "5987604321", "6598710432", "7659821043", "8765932104", "9876543210" };
        private static readonly string[] p = { "0123456789", "1576283094", "5803796142", "8916043527",
            "9453126870", "4286573901", "2793806415", "7046913258" };
        private const string inv = "0432156789";

        private static int Run(string number, int offset)
        {
            int c = 0;
            for (int i = 0; i < number.Length; i++)
                c = d[c][p[(i + offset) % 8][number[number.Length - 1 - i] - '0'] - '0'] - '0';
            return c;
        }

        public static char Generate(string number) => inv[Run(number, 1)];
        public static bool Valid(string numberWithCheck) => Run(numberWithCheck, 0) == 0;
    }
}
