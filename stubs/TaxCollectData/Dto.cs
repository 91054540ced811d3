// Stand-in for the tax system's client library (TaxCollectData): the data it sends and returns.
using System.Collections.Generic;

namespace TaxCollectData.Library.Dto.Content
{
    public class UidAndFiscalId
    {
        public UidAndFiscalId(string uid, string fiscalId)
        {
            Uid = uid;
            FiscalId = fiscalId;
        }

        public string Uid { get; set; }
        public string FiscalId { get; set; }
    }

    public class InquiryResultModel
    {
        public string Status { get; set; }
        public string Uid { get; set; }
        public string ReferenceNumber { get; set; }
        // JSON text: {"success":..,"error":[{"code","message"}],"warning":[...]}
        public object Data { get; set; }
        public string PacketType { get; set; }
    }

    public class InvoiceDto
    {
        public InvoiceHeaderDto Header { get; set; }
        public List<InvoiceBodyDto> Body { get; set; }
    }

    public class InvoiceHeaderDto
    {
        public string Taxid { get; set; }
        public string Inno { get; set; }
        public long Indatim { get; set; }
        public long Indati2m { get; set; }
        public int Inty { get; set; }
        public int Inp { get; set; }
        public int Ins { get; set; }
        public int Tob { get; set; }
        public int Setm { get; set; }
        public decimal Tbill { get; set; }
        public string Irtaxid { get; set; }
    }

    public class InvoiceBodyDto
    {
        public string Sstid { get; set; }
        public string Sstt { get; set; }
        public decimal Am { get; set; }
        public decimal Fee { get; set; }
        public decimal Dis { get; set; }
        public decimal Vra { get; set; }
        public decimal Vam { get; set; }
        public decimal Tsstam { get; set; }
    }
}

namespace TaxCollectData.Library.Dto.Transfer
{
    public class HttpResponse<T>
    {
        public int Status { get; set; }
        public T Body { get; set; }
    }
}

namespace TaxCollectData.Library.Dto.Response
{
    public class AsyncResponseModel
    {
        // Seconds since 1970.
        public long Timestamp { get; set; }
        public List<PacketResponse> Result { get; set; }
    }

    public class PacketResponse
    {
        public string Uid { get; set; }
        public string ReferenceNumber { get; set; }
        public string PacketType { get; set; }
    }

    public class TokenModel
    {
        public string Token { get; set; }
        // Absolute expiry, milliseconds since 1970.
        public long ExpiresIn { get; set; }
    }

    public class StuffIdModel
    {
        public string StuffId { get; set; }
        public string Description { get; set; }
        public decimal VatRate { get; set; }
    }
}
