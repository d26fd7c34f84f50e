/*
 * Holds one receipt line and the format flags decoded from its attribute byte. System.Text.Json
 * skips public fields unless they are marked, so only Text and Type (JsonInclude) are serialized
 * and the format fields (JsonIgnore) are not. A line is filled either from a PrintLine response
 * APDU or by Receipt through ProcessAttribute.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public class ReceiptLine
    {
        [JsonInclude]
        public string Text = "";

        [JsonIgnore]
        public bool IsLinefeed = false;
        [JsonIgnore]
        public int Linefeed = 0;

        [JsonIgnore]
        public bool Centered = false;
        [JsonIgnore]
        public bool DoubleWidth = false;
        [JsonIgnore]
        public bool DoubleHeight = false;
        [JsonIgnore]
        public bool NormalText = false;
        [JsonIgnore]
        public int Indent = 0;
        [JsonInclude]
        public ReceiptLineType Type = ReceiptLineType.Unknown;

        public ReceiptLine()
        {
        }

        public ReceiptLine(ResponseAPDU apdu)
        {
            // Any other command type is rejected before any field is set.
            if (apdu.CommandType != CommandType.PrintLine)
                throw new Exception("Nur APDUs mit dem CommandType 'PrintLine' können zur Initialisierung genutzt werden");

            ProcessFromAPDU(apdu);
        }

        public void ProcessFromAPDU(ResponseAPDU apdu)
        {
            byte attribute = apdu.PrintLineAttribute;
            List<byte> text = apdu.PrintLineText;

            ProcessAttribute(attribute);

            // For a linefeed the first text byte is the number of lines to feed, and the same
            // bytes are still decoded into Text. Empty text throws here.
            if (IsLinefeed)
                Linefeed = text[0];

            Text = Utilities.CP437BytesToString(text);
        }

        /// <summary>
        /// The upper nibble holds the style flags and the lower nibble holds the indent. For
        /// example, 0x23 gives styleFlags 2 and Indent 3. Flags are only ever set, never cleared,
        /// so a second call on the same instance adds to the earlier flags.
        /// </summary>
        public void ProcessAttribute(byte attribute)
        {
            // 0xFF is handled before the nibbles are split, so a linefeed leaves Indent and the
            // style flags unchanged.
            if (attribute == 0xFF)
            {
                IsLinefeed = true;
                return;
            }

            byte styleFlags = (byte)(attribute >> 4);
            Indent = attribute & 15;

            // NormalText is set only when every style bit is zero; the indent is still kept.
            if (styleFlags == 0)
            {
                NormalText = true;
                return;
            }

            if ((styleFlags & (byte)ReceiptAttribute.Centered) != 0)
                Centered = true;

            if ((styleFlags & (byte)ReceiptAttribute.DoubleWidth) != 0)
                DoubleWidth = true;

            if ((styleFlags & (byte)ReceiptAttribute.DoubleHeight) != 0)
                DoubleHeight = true;
        }
    }
}
