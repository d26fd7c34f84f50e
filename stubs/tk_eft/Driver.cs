// Stand-in for the SIX EFT driver (tk_eft) and the terminal behind it, which cannot be had here.
// It holds only the members Terminal/SIX/Wrapper.cs calls, and computes each answer from what it
// was given; on a till the real driver's assembly takes its place.
using System;
using System.Globalization;

namespace tk_eft
{
    public class Driver : IDisposable
    {
        /// <summary>
        /// The brand of the one card that the stand-in's terminal reads.
        /// </summary>
        private const int StandInCardBrand = 1;

        private bool _connected;
        private bool _open;
        private string _command;
        private int _amount;
        private bool _transactionApproved;
        private string _refNumber;
        private bool _refNumberGiven;
        private int _bookedCount;
        private int _bookedTotal;

        public string ECRId { get; set; }
        public string Currency { get; set; }
        public string Language { get; set; }
        public string DeviceId { get; set; }
        public int ReceiptOptions { get; set; }
        public int EcrSeqCounter { get; set; }

        /// <summary>
        /// Kept for the next booking when the caller sets it, otherwise the booking gives a new one.
        /// </summary>
        public string RefNumber
        {
            get { return _refNumber; }
            set { _refNumber = value; _refNumberGiven = true; }
        }

        public int CommitedAmount { get; private set; }
        public string TerminalId { get; private set; }
        public int BrandId { get; private set; }
        public string Time { get; private set; }
        public string m_receiptText;
        public string m_receiptMerchantText;

        public int Connect()
        {
            _connected = true;
            return 0;
        }

        public int Open()
        {
            _open = _connected && !string.IsNullOrEmpty(ECRId) && !string.IsNullOrEmpty(DeviceId);

            return _open ? 0 : 1;
        }

        public int Transaction(string command, int amount, int options)
        {
            _command = command;
            _amount = amount;
            _transactionApproved = _open && amount > 0;

            return _transactionApproved ? 0 : 2;
        }

        /// <summary>
        /// Books the last approved transaction when commit is true and the terminal is open; anything
        /// else books nothing, and gives no slip while the terminal is not open. A rollback (commit
        /// false) on an open terminal succeeds.
        /// </summary>
        public int Commit(bool commit)
        {
            bool book = _open && commit && _transactionApproved;
            _transactionApproved = false;

            if (!book)
            {
                CommitedAmount = 0;
                if (!_open)
                    m_receiptText = m_receiptMerchantText = null;
                return _open && !commit ? 0 : 3;
            }

            if (!_refNumberGiven)
                _refNumber = DateTime.Now.ToString("yyMMddHHmmssff", CultureInfo.InvariantCulture);
            _refNumberGiven = false;

            CommitedAmount = _amount;
            TerminalId = DeviceId;
            BrandId = StandInCardBrand;
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            string slip = string.Format("{0}\n{1} {2}\nTerminal {3}\nRef. {4}\n{5}", _command, FormatAmount(_amount), Currency, TerminalId, _refNumber, Time);
            m_receiptText = "Customer copy\n" + slip;
            m_receiptMerchantText = "Merchant copy\n" + slip;

            _bookedCount++;
            _bookedTotal += _amount;

            return 0;
        }

        /// <summary>
        /// The closing slip counts the bookings since the last balance, which then start again; a terminal
        /// that is not open gives no slip.
        /// </summary>
        public int Balance()
        {
            if (!_open)
            {
                m_receiptMerchantText = null;
                return 4;
            }

            m_receiptMerchantText = string.Format("Closing\nTerminal {0}\nTransactions {1}\nTotal {2} {3}", DeviceId, _bookedCount, FormatAmount(_bookedTotal), Currency);
            _bookedCount = 0;
            _bookedTotal = 0;

            return 0;
        }

        public int Close()
        {
            _open = false;
            return 0;
        }

        public int Disconnect()
        {
            _connected = _open = false;
            return 0;
        }

        public void Dispose()
        {
            _connected = _open = false;
        }

        private static string FormatAmount(int amount)
        {
            return (amount / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
