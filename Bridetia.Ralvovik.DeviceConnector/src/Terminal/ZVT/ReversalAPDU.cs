using System.Collections.Generic;
using System.Text;


namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    /// <summary>
    /// Reversal command (06 30). It carries the password and the receipt number of the transaction
    /// being reversed, and the receipt number is always sent.
    /// </summary>
    class ReversalAPDU : APDU
    {
        private List<byte> Password;
        public Dictionary<string, Bitmap> Bitmaps = new()
        {
            ["AdditionalData"] = new Bitmap(0x3C),    // required to set the POS input mode
            ["TLVContainer"] = new Bitmap(0x06),      // required to add additional TLV values
        };
        /// <summary>
        /// The receipt number is two BCD bytes, so it holds up to four decimal digits.
        /// </summary>
        private Bitmap ReceiptNo = new Bitmap(0x87, 2);

        /// <summary>
        /// Creates APDU for a reversal operation
        /// </summary>
        /// <param name="receiptNo">Receipt number of the Terminal that should be reversed</param>
        /// <param name="password">Password of the Terminal.</param>
        public ReversalAPDU(int receiptNo, string password)
        {
            SetClass(0x06);
            SetInstr(0x30);

            SetReceiptNo(receiptNo);
            SetPassword(password);
        }

        public void SetPassword(string password)
        {
            Password = Utilities.HexStringToBytes(password);
        }

        public void SetReceiptNo(int receipt)
        {
            var receiptBCD = Utilities.IntToBCD(receipt);
            ReceiptNo.SetData(receiptBCD);
        }

        public void SetValue(string key, List<byte> value)
        {
            Bitmaps[key].SetData(value);
        }

        /// <summary>
        /// Password first, then the receipt number, then any optional bitmaps that are set.
        /// </summary>
        protected override bool Build()
        {
            DataBlock.AddRange(Password);
            DataBlock.AddRange(ReceiptNo.GetBytes());

            foreach (var bitmap in Bitmaps)
            {
                if (bitmap.Value.isSet)
                {
                    DataBlock.AddRange(bitmap.Value.GetBytes());
                }
            }

            return base.Build();
        }
    }
}
