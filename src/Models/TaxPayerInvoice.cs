/*
 * Plain data classes for invoices. Each TaxPayerInvoice holds one header and its lines, and both
 * carry SPFId and FPId to tie them to the accounting program's invoice and fiscal period. Utils
 * copies the lower-case tax fields into the tax library's DTOs, and it uses the property names as
 * grid keys. TaxPayerResultMessage carries one message from the tax system per invoice.
 */
namespace GaldaFen
{
    /// <summary>
    /// One invoice as the accounting program writes it: its header and its lines.
    /// </summary>
    public class TaxPayerInvoice
    {
        public TaxPayerHeader header { get; set; }
        /// <summary>
        /// The list starts empty rather than null, so an invoice with no lines can still be
        /// enumerated or summed.
        /// </summary>
        public List<TaxPayerBody> body { get; set; } = new List<TaxPayerBody>();
    }

    public class TaxPayerHeader
    {
        public int SPFId { get; set; }
        public int FPId { get; set; }
        public string FactorNo { get; set; }
        public string Taxid { get; set; }
        public string inno { get; set; }
        /// <summary>
        /// indatim and indati2m are milliseconds since 1970, which is how Utils.DateText turns them
        /// into display dates.
        /// </summary>
        public long indatim { get; set; }
        public long indati2m { get; set; }
        public int Inty { get; set; }
        public int inp { get; set; }
        public int ins { get; set; }
        public int tob { get; set; }
        public int setm { get; set; }
        public decimal tbill { get; set; }
        public string irtaxid { get; set; }
        /// <summary>
        /// HeaderFormatMapping shows SUCCESS, PENDING and FAILED as texts, and any other value
        /// appears as it is.
        /// </summary>
        public string ReqStatus { get; set; }
        public string UId { get; set; }
        public string RefNum { get; set; }
    }

    public class TaxPayerBody
    {
        public int SPFId { get; set; }
        public int FPId { get; set; }
        public int MerchandiseId { get; set; }
        public string sstid { get; set; }
        public string sstt { get; set; }
        public decimal am { get; set; }
        public decimal fee { get; set; }
        public decimal dis { get; set; }
        public decimal vra { get; set; }
        public decimal vam { get; set; }
        public decimal tsstam { get; set; }
    }

    /// <summary>
    /// An error or warning the tax system returned for an invoice.
    /// </summary>
    public class TaxPayerResultMessage
    {
        /// <summary>
        /// These are the values that the Type property holds.
        /// </summary>
        public static class messageType
        {
            public const int Error = 1;
            public const int Warning = 2;
        }

        public string code { get; set; }
        public string message { get; set; }
        /// <summary>
        /// msg is a read-only second name for message.
        /// </summary>
        public string msg => message;
        public int Type { get; set; }
        public int SPFId { get; set; }
        public int FPId { get; set; }
    }
}
