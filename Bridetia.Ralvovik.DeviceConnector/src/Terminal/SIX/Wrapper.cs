/*
 * Drives a payment terminal through one tk_eft Driver kept in DriverStorage.EFT and shared by all
 * calls. Login must run first: it replaces any earlier driver, connects and, if that succeeds,
 * sets the terminal parameters and opens it. Transaction and Closing use the stored driver, and
 * Logout closes and releases it. Every method returns its Result as a JSON string.
 */
using System;
using System.Text.Json;
using Bridetia.Ralvovik.DeviceConnector.Global;
using tk_eft;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.SIX
{
    public class Result
    {
        public int Code { get; set; }
        public int Amount { get; set; }
        public string Currency { get; set; }
        public string TID { get; set; }
        public int CardType { get; set; }
        public string RefNo { get; set; }
        public string Time { get; set; }
        public string DealerSlip { get; set; }
        public string CustomerSlip { get; set; }
        public string ClosingSlip { get; set; }

        public Result()
        {
            // A Code of -1 means no driver call set it, as when Transaction or Closing runs with
            // no stored driver.
            Code = -1;
        }
    }

    public class Wrapper
    {
        public string Login(string ecrId, string currency, string language, string tid, int options)
        {
            // An earlier driver is closed and released before a new one replaces it.
            if (DriverStorage.EFT != null)
                Logout();

            // The new driver is stored even if Connect fails, so Logout can still release it.
            DriverStorage.EFT = new Driver();

            Result result = new Result();
            result.Code = DriverStorage.EFT.Connect();

            // Open runs only when Connect returned 0; otherwise Connect's code is returned. The
            // parameters are set before Open.
            if (result.Code == 0)
            {
                DriverStorage.EFT.ECRId = ecrId;
                DriverStorage.EFT.Currency = currency;
                DriverStorage.EFT.Language = language;
                DriverStorage.EFT.DeviceId = tid;
                DriverStorage.EFT.ReceiptOptions = options;

                result.Code = DriverStorage.EFT.Open();
            }

            return JsonSerializer.Serialize(result);
        }

        public string Logout()
        {
            Result result = new Result();

            if (DriverStorage.EFT != null)
            {
                // Close, Disconnect and Dispose run in this order; an exception stops the rest and
                // is ignored, and the stored driver is cleared either way. Code is Disconnect's
                // result, or -1 if Close threw.
                try
                {
                    DriverStorage.EFT.Close();
                    result.Code = DriverStorage.EFT.Disconnect();
                    DriverStorage.EFT.Dispose();
                }
                catch (Exception)
                {
                }

                DriverStorage.EFT = null;
            }

            return JsonSerializer.Serialize(result);
        }

        public string Transaction(string command, int amount, string refNo, int seqNo, int options)
        {
            Result result = new Result();

            if (DriverStorage.EFT != null)
            {
                // An empty refNo leaves the driver's current RefNumber in place.
                if (!String.IsNullOrEmpty(refNo))
                {
                    DriverStorage.EFT.RefNumber = refNo;
                }
                DriverStorage.EFT.EcrSeqCounter = seqNo;

                result.Code = DriverStorage.EFT.Transaction(command, amount, options);
                // The calling thread waits two seconds between the transaction and its commit.
                System.Threading.Thread.Sleep(2000);
                // The transaction is committed only if it returned 0, and rolled back otherwise;
                // Code is replaced by the result of Commit only after a successful transaction.
                int commitCode = DriverStorage.EFT.Commit(result.Code == 0);
                if (result.Code == 0)
                    result.Code = commitCode;
                // For example, a transaction returning 5 is rolled back and Code stays 5; the
                // other fields are still read from the driver.
                result.Amount = DriverStorage.EFT.CommitedAmount;
                result.Currency = DriverStorage.EFT.Currency;
                result.TID = DriverStorage.EFT.TerminalId;
                result.CardType = DriverStorage.EFT.BrandId;
                result.RefNo = DriverStorage.EFT.RefNumber;
                result.Time = DriverStorage.EFT.Time;
                result.DealerSlip = DriverStorage.EFT.m_receiptMerchantText;
                result.CustomerSlip = DriverStorage.EFT.m_receiptText;
            }

            return JsonSerializer.Serialize(result);
        }

        public string Closing()
        {
            Result result = new Result();

            if (DriverStorage.EFT != null)
            {
                result.Code = DriverStorage.EFT.Balance();
                // ClosingSlip takes the merchant receipt text after the balance call.
                result.ClosingSlip = DriverStorage.EFT.m_receiptMerchantText;
            }

            return JsonSerializer.Serialize(result);
        }
    }
}
