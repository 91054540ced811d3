// Stand-in for the tax system's client library (TaxCollectData): the service, its api calls
// and the tax id generator that the program calls. It does not reach a server: the tax
// system's side is worked out in TaxServer.cs.
using System;
using System.Collections.Generic;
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
            throw new NotImplementedException();
        }
    }

    public class TaxApis
    {
        public TokenModel RequestToken() => throw new NotImplementedException();
        public HttpResponse<AsyncResponseModel> SendInvoices(List<InvoiceDto> invoices) => throw new NotImplementedException();
        public List<InquiryResultModel> InquiryByUidAndFiscalId(List<UidAndFiscalId> uidAndFiscalIds) => throw new NotImplementedException();
        public List<InquiryResultModel> InquiryByTimeRange(string startDate, string endDate) => throw new NotImplementedException();
        public List<StuffIdModel> GetStuffIds(string stuffId) => throw new NotImplementedException();
    }

    public class TaxIdGenerator
    {
        public string GenerateTaxId(string memoryId, long serial, DateTime date) => throw new NotImplementedException();
    }
}
