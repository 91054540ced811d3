using System.ComponentModel;

namespace CaptorModel.model
{
    /// <summary>
    /// One article of an invoice with what the tax system's catalog says of its stuff id; an
    /// article the catalog does not know has a null StuffId.
    /// </summary>
    public class StuffDetails
    {
        [DisplayName("کد کالا")]
        public string ArticleMerchandiseCode { get; set; }

        [DisplayName("نام کالا")]
        public string ArticleMerchandiseName { get; set; }

        [DisplayName("شناسه کالا/خدمت")]
        public string StuffId { get; set; }

        [DisplayName("شرح شناسه کالا/خدمت")]
        public string Description { get; set; }

        [DisplayName("نرخ مالیات بر ارزش افزوده")]
        public decimal? VatRate { get; set; }
    }
}
