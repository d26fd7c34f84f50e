/*
 * Builds a request with control field 0x06 0x01 whose data is a sequence of tagged fields held in
 * Bitmaps. The constructors chain: the settings one sets the control field and the currency code,
 * the amount one adds the BCD amount, and the third adds the payment type. Callers can set further
 * fields through SetValue before GetBytes. Build appends every set entry's bytes in the
 * dictionary's enumeration order and then lets APDU.Build prepend the header.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    class AuthorizationAPDU : APDU
    {

        /// <summary>
        /// Keys are the names SetValue accepts. Entries never given data are left out of the frame,
        /// and an unknown key in SetValue throws KeyNotFoundException rather than adding a field.
        /// </summary>
        public Dictionary<string, Bitmap> Bitmaps = new()
        {
            // required for authorization message
            ["Amount"] = new Bitmap(0x04, 6),       // required
            ["CC"] = new Bitmap(0x49, 2),           // required
            ["PaymentType"] = new Bitmap(0x19, 1),  // required

            // Optional parameters. The above three are also just optional, but provide good defaults
            ["TrackData"] = new Bitmap(0x2D),       // Track data is a combination of Track1 Track2 Track3 data: https://me-ecr.atlassian.net/wiki/spaces/ZVT/pages/1065493824/Card+data+specific+input
            ["ExpiryDate"] = new Bitmap(0x0E, 2),   // Format MMYY
            ["CardNumber"] = new Bitmap(0x22),      // Format LLVAR (no default bounds-checks)
            ["Track2Data"] = new Bitmap(0x23),      // Format LLVAR
            ["Track3Data"] = new Bitmap(0x24),      // Format LLLVAR
            ["Timeout"] = new Bitmap(0x01, 1),      // In seconds
            ["MaxStatusInfos"] = new Bitmap(0x02, 1),
            ["PumpNo"] = new Bitmap(0x05, 1),
            ["CVVCVC"] = new Bitmap(0x3A, 2),
            ["AdditionalData"] = new Bitmap(0x3C),  // required to set the POS input mode
            ["CardType"] = new Bitmap(0x8A, 1),
            ["TLVContainer"] = new Bitmap(0x06),    // TLV container: https://me-ecr.atlassian.net/wiki/spaces/ZVT/pages/441942155/TLV+-+tag+length+value
        };

        public AuthorizationAPDU(Settings settings)
        {
            SetControlField();
            // The settings string is converted to BCD bytes before storage, so CC is present in
            // every frame built through these constructors.
            SetValue("CC", Utilities.StringToBytesBCD(settings.CurrencyCode));
        }

        public AuthorizationAPDU(Int32 amount, Settings settings) : this(settings)
        {
            SetAmount(amount);
        }

        public AuthorizationAPDU(Int32 amount, PaymentType paymenttype, Settings settings) : this(amount, settings)
        {
            SetPaymentType(paymenttype);
        }

        void SetControlField()
        {
            SetClass(0x06);
            SetInstr(0x01);
        }

        public void SetAmount(Int32 amount)
        {
            var amountBCD = Utilities.IntToBCD(amount);
            Bitmaps["Amount"].SetData(amountBCD);
        }

        public void SetPaymentType(PaymentType paymenttype)
        {
            // Each listed type stores one byte with its pattern in the upper four bits; values not
            // listed fall into default and leave the PaymentType field as it was.
            switch (paymenttype)
            {
                default:
                    break;
                case PaymentType.ELV:
                    Bitmaps["PaymentType"].SetData(0b00000000);
                    break;
                case PaymentType.GELDKARTE:
                    Bitmaps["PaymentType"].SetData(0b00010000);
                    break;
                case PaymentType.ONLINEOPIN:
                    Bitmaps["PaymentType"].SetData(0b00100000);
                    break;
                case PaymentType.ONLINEWPIN:
                    Bitmaps["PaymentType"].SetData(0b00110000);
                    break;
                case PaymentType.BZTLIMIT:
                    Bitmaps["PaymentType"].SetData(0b01000000);
                    break;
            }
        }

        public void SetValue(string key, List<byte> value)
        {
            Bitmaps[key].SetData(value);
        }

        protected override bool Build()
        {

            foreach (var bitmap in Bitmaps)
            {
                if (bitmap.Value.isSet)
                {
                    DataBlock.AddRange(bitmap.Value.GetBytes());
                }
            }

            // Called after the fields are in DataBlock so the computed length covers them.
            base.Build();

            return true;
        }
    }
}
