/*
 * Builds a request with control field 0x06 0x50 whose data starts with the password bytes, parsed
 * from the hex string in settings. The TLV container field follows when one has been set.
 */
using System.Collections.Generic;
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    class EndOfDayAPDU : APDU
    {
        private List<byte> Password;
        public Dictionary<string, Bitmap> Bitmaps = new()
        {
            ["TLVContainer"] = new Bitmap(0x06)      // required to add additional TLV values
        };

        public EndOfDayAPDU(Settings settings)
        {
            SetClass(0x06);
            SetInstr(0x50);

            SetPassword(settings.Password);
        }

        public void SetPassword(string password)
        {
            Password = Utilities.HexStringToBytes(password);
        }

        protected override bool Build()
        {
            // The password is always written first, before any tagged field.
            DataBlock.AddRange(Password);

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
