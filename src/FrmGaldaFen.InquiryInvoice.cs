/*
 * Asks the tax service for the status of one invoice and writes the reply into local data. For
 * each result, reported errors and warnings are added to messageDataTable tagged with SPID and
 * FPID; an error packet instead adds a single status message. The matching Header row and
 * CurrentedHeader then receive the status, UId and reference number. Finally the first result's
 * status goes to the database through dbInt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Content;

namespace GaldaFen
{
    public partial class FrmGaldaFen : Form
    {
        private void InquiryInvoice(UidAndFiscalId uidAndFiscalId, TaxPayerHeader CurrentedHeader, string UId, string referenceNumber, int SPID, int FPID)
        {
            // The service takes a list, so the single id pair is wrapped in one.
            List<UidAndFiscalId> listUidFisId = new()
            {
                uidAndFiscalId
            };

            var inquiryResultModels = TaxApiService.Instance.TaxApis.InquiryByUidAndFiscalId(listUidFisId);
            // InquiryInvoice runs on a worker thread; the label is written on the UI thread.
            Invoke(new Action(() => lblLog.Text += "\n btnInquiry_Click step 4 : \n "+ inquiryResultModels));
            if (inquiryResultModels != null)
            {
                foreach (var res in inquiryResultModels)
                {
                    Invoke(new Action(() => lblLog.Text += "\n btnInquiry_Click step 5 : \n " + res));
                    if (res != null)
                    {
                        // A non-error result with Data carries JSON whose "error" and "warning"
                        // arrays are both read below.
                        if (res.Data != null && res.PacketType != "error")
                        {
                            Invoke(new Action(() => lblLog.Text += "\n btnInquiry_Click step 6 : \n " + res.Data));

                            var inquiryResults = JObject.Parse(res.Data.ToString() ?? string.Empty);

                            var errors = inquiryResults["error"].ToObject<List<TaxPayerResultMessage>>();
                            // Stamps each message with its kind and the invoice keys, so rows in
                            // messageDataTable can be traced back to this invoice.
                            errors.ToList().ForEach(c => c.Type = TaxPayerResultMessage.messageType.Error);
                            errors.ToList().ForEach(c => c.SPFId = SPID);
                            errors.ToList().ForEach(c => c.FPId = FPID);

                            var warnings = inquiryResults["warning"].ToObject<List<TaxPayerResultMessage>>();
                            warnings.ToList().ForEach(c => c.Type = TaxPayerResultMessage.messageType.Warning);
                            warnings.ToList().ForEach(c => c.SPFId = SPID);
                            warnings.ToList().ForEach(c => c.FPId = FPID);

                            Utils.FillDataTable(messageDataTable, errors);
                            Utils.FillDataTable(messageDataTable, warnings);
                        }
                        else if (res.PacketType == "error")
                        {

                            // An error packet has no message arrays, so its Status text becomes
                            // one error row under code 5200; null Data with a non-error type adds
                            // no rows.
                            List<TaxPayerResultMessage> listmessage = new List<TaxPayerResultMessage>();
                            TaxPayerResultMessage statusMessage = new TaxPayerResultMessage
                            {
                                code = "5200",
                                SPFId = SPID,
                                FPId = FPID,
                                Type = TaxPayerResultMessage.messageType.Error,
                                message = res.Status
                            };
                            listmessage.Add(statusMessage);
                            Utils.FillDataTable(messageDataTable, listmessage);
                        }
                        // Header rows are keyed by SPFId and FPId; First throws if no row matches.
                        var currentRow = RunTimeData.TaxPayerInvoice.Tables["Header"]
                            .Select($"SPFId={SPID} AND FPId={FPID}").First();
                        // Each assignment updates both the row and CurrentedHeader; with several
                        // results, the last one processed decides the in-memory status.
                        currentRow["ReqStatus"] = CurrentedHeader.ReqStatus = res.Status;
                        currentRow["UId"] = CurrentedHeader.UId = UId;
                        currentRow["RefNum"] = CurrentedHeader.RefNum = referenceNumber;
                        // A FAILED status clears Taxid in the row but leaves CurrentedHeader.Taxid
                        // unchanged.
                        if (res.Status != "FAILED")
                        {
                            currentRow["Taxid"] = CurrentedHeader.Taxid;
                        }
                        else
                        {
                            currentRow["Taxid"] = "";
                        }
                        // Commits the edits so the row's state returns to Unchanged.
                        RunTimeData.TaxPayerInvoice.Tables["Header"].AcceptChanges();
                        if (CurrentedHeader.ReqStatus == "SUCCESS")
                        {
                            Utils.logFactor();
                        }
                    }

                }
                // Only the first result's status is sent to the database, even when several
                // results come back; an empty list or a null first result leaves it as it is.
                if (inquiryResultModels.FirstOrDefault() != null)
                    dbInt.UpdateTaxPayersRepOps(inquiryResultModels[0].Status, UId);
            }
        }

    }
}
