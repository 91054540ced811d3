/*
 * Checks an invoice's date against the database before sending and returns the outcome as a
 * ValidationResult. InvoiceDate and InvoicesDate ask DBInt for earlier invoices that have not been
 * sent. If any exist, they fail with a message that lists up to 50 of those FactorNo values and
 * gives the smallest date. InvoiceDateByTaxID instead requires a date to fall strictly between the
 * previous and next invoice dates stored for a tax id.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace GaldaFen
{
    internal static class DataValidation
    {
        public static ValidationResult InvoiceDate(int spid,int fpid,long DateUnix)
        {
            ValidationResult result = new ValidationResult();
            // Counts failed checks; only the unsent-invoice check increments it, so Valid ends
            // false exactly when that query returns rows.
            int i = 0;

            DBInt dbInt = new DBInt("");
            DataTable unsentInvoices = dbInt.PreviousInvoicehasNotBeenSent(spid, 21, fpid);
            int unsentCount = unsentInvoices.Rows.Count;
            if (unsentCount > 0)
            {
                string unsentNumbers = "\n تعداد فاکتورهای جا مانده : " + unsentCount.ToString();
                unsentNumbers += "\n\n شماره فاکتورهای جامانده:\n";
                // Lists at most 50 numbers joined by " - "; with 80 rows only the first 50 appear,
                // while the count line still shows 80.
                for (int j = 0; j < 50 && j < unsentCount; j++)
                {
                    if (j != 0)
                        unsentNumbers += " - ";
                    unsentNumbers += unsentInvoices.Rows[j]["FactorNo"]?.ToString();
                }
                i++;

                // DateUnix is read as milliseconds since 1970-01-01 with no time zone conversion;
                // 86,400,000 gives 1970-01-02 00:00:00 before fa-IR formatting.
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                var dateText = epoch.AddMilliseconds(DateUnix)
                    .ToString("HH:mm:ss yyyy/MM/dd", new System.Globalization.CultureInfo("fa-IR"));
                var message = string.Format("کوچکترین تاریخ فاکتور بارگذاری شده، {0} می باشد." +
                                      " جهت رعایت ترتیب توالی سریال ها و تاریخ فاکتورها، ابتدا فاکتورهای " +
                                      "یک ماه گذشته با تاریخ کمتر از {0} را به ترتیب ارسال کنید.", dateText);
                result.Errors.Add(message + "\n" + unsentNumbers);
            }
            result.Valid = i == 0;


            return result;
        }

        public static ValidationResult InvoicesDate(int spid, int fpid, long minDateUnix)
        {

            ValidationResult result = new ValidationResult();
            int i = 0;

            DBInt dbInt = new DBInt("");
            DataTable unsentInvoices = dbInt.PreviousInvoicehasNotBeenSent(spid, 21, fpid);
            int unsentCount = unsentInvoices.Rows.Count;
            if (unsentCount > 0)
            {
                // Unlike InvoiceDate, the count sits inline in the list header rather than on its
                // own line.
                string unsentNumbers = $"\n شماره فاکتورهای جامانده ( تعداد: {unsentCount.ToString()} ) :\n";
                for (int j = 0; j < 50 && j < unsentCount; j++)
                {
                    if (j != 0)
                        unsentNumbers += " - ";
                    unsentNumbers += unsentInvoices.Rows[j]["FactorNo"]?.ToString();
                }
                i++;

                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                var dateText = epoch.AddMilliseconds(minDateUnix)
                    .ToString("HH:mm:ss yyyy/MM/dd", new System.Globalization.CultureInfo("fa-IR"));
                var message = string.Format("کوچکترین تاریخ فاکتور بارگذاری شده، {0} می باشد." +
                                      " جهت رعایت ترتیب توالی سریال ها و تاریخ فاکتورها، ابتدا فاکتورهای " +
                                      "یک ماه گذشته با تاریخ کمتر از {0} را به ترتیب ارسال کنید.", dateText);
                result.Errors.Add(message + "\n" + unsentNumbers);
            }
            result.Valid = i == 0;
            return result;
        }

        public static ValidationResult InvoiceDateByTaxID(string taxId, long currentDateUnix)
        {
            ValidationResult valRes = new ValidationResult();
            valRes.Valid = false;
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime currDate = epoch.AddMilliseconds(currentDateUnix);
            DBInt dbInt = new DBInt("");
            List<string>  Factors = dbInt.getNextFactorByTaxId(taxId);
            // An empty lookup result means there is no later invoice, so there is no upper bound
            // and any date passes.
            string nextFactor = Factors.Count > 0 ? Factors[0] : "";
            if (nextFactor == "")
            {
                valRes.Valid = true;
            }
            else
            {
                // Both dates are parsed with the current culture; this branch needs the
                // previous-invoice lookup to return at least one entry.
                DateTime prevFactor = DateTime.Parse( dbInt.getPreviousFactorByTaxId(taxId)[0] );
                DateTime nextFactorx = DateTime.Parse(nextFactor);
                // Bounds are exclusive, so a date equal to either neighbour fails; Errors stays
                // empty and callers see only Valid.
                if (prevFactor < currDate && currDate < nextFactorx)
                {
                    valRes.Valid = true;
                }
            }

            return valRes;
        }

    }
    /// <summary>
    /// Starts valid with no errors; the checks above set Valid and append messages.
    /// </summary>
    internal class ValidationResult
    {
        public bool Valid = true;
        public List<string> Errors = new List<string>();
    }
}
