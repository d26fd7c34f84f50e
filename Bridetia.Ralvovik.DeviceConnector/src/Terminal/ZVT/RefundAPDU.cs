/*
 * Builds a request with control field 0x06 0x31. Its data is the password bytes from a hex string,
 * then the six-byte amount field, then any set additional-data or TLV fields.
 */
using System.Collections.Generic;
using System.Text;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    class RefundAPDU : APDU
    {
        private List<byte> Password;
        public Dictionary<string, Bitmap> Bitmaps = new()
        {
            ["AdditionalData"] = new Bitmap(0x3C),    // required to set the POS input mode
            ["TLVContainer"] = new Bitmap(0x06),      // required to add additional TLV values
        };
        /// <summary>
        /// Held outside Bitmaps so Build can place it directly after the password, ahead of the
        /// dictionary fields.
        /// </summary>
        private Bitmap Amount = new Bitmap(0x04, 6);

        public RefundAPDU(string password, int amount)
        {
            SetClass(0x06);
            SetInstr(0x31);

            SetPassword(password);
            SetAmount(amount);
        }

        public void SetPassword(string password)
        {
            Password = Utilities.HexStringToBytes(password);
        }

        public void SetAmount(int amount)
        {
            // The amount is converted to BCD before storage.
            var amountBCD = Utilities.IntToBCD(amount);
            Amount.SetData(amountBCD);
        }

        public void SetValue(string key, List<byte> value)
        {
            // Only "AdditionalData" and "TLVContainer" exist here; other keys throw
            // KeyNotFoundException.
            Bitmaps[key].SetData(value);
        }

        protected override bool Build()
        {
            DataBlock.AddRange(Password);

            if (Amount.isSet)
            {
                DataBlock.AddRange(Amount.GetBytes());
            }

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
