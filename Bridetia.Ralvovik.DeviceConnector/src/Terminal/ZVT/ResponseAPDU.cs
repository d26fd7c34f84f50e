/*
 * Turns a received frame into readable fields. The constructor copies the bytes into a queue, and
 * BuildFromBytes reads two control bytes, the length (one byte, or 0xFF plus two bytes low first),
 * then the data. SetCommandType classifies the frame from class and instruction. A few types carry
 * untagged leading bytes (result code, intermediate status and timeout, print attribute and text),
 * which are read before the tagged fields. Each remaining tag byte is matched against Bitmaps,
 * whose fixed length or LLVAR, LLLVAR or TLV prefix decides how many bytes it takes. The TLV
 * container is then parsed into TLVData, and the getters read results back, logging and returning
 * defaults on failure.
 */
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;


namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{


    public class ResponseAPDU : APDU
    {
        /// <summary>
        /// JsonInclude makes Bitmaps serialize even though it is a field, while these
        /// command-specific fields are kept out.
        /// </summary>
        [JsonIgnore]
        public CommandType CommandType;
        [JsonIgnore]
        public byte PrintLineAttribute;
        [JsonIgnore]
        public List<byte> PrintLineText = new();
        [JsonIgnore]
        public byte IntermediateStatusCode;
        [JsonIgnore]
        public byte Timeout;

        /// <summary>
        /// Keys are the names GetResultInt and GetResultString accept. A nonzero fixed length means
        /// the entry takes that many bytes after its tag, while variable entries read a length
        /// prefix first. Encoding decides how the getters turn Data into numbers or text.
        /// </summary>
        [JsonInclude]
        public Dictionary<string, Bitmap> Bitmaps = new()
        {
            ["ResultCode"] = new Bitmap(0x27, 1, VarEncoding.BINARY),
            ["Amount"] = new Bitmap(0x04, 6, VarEncoding.BCD),
            ["Trace"] = new Bitmap(0x0B, 3, VarEncoding.BCD),
            ["OrigTrace"] = new Bitmap(0x37, 3, VarEncoding.BCD),
            ["Time"] = new Bitmap(0x0C, 3, VarEncoding.BCD),
            ["Date"] = new Bitmap(0x0D, 2, VarEncoding.BCD),
            ["DateYYMMDD"] = new Bitmap(0xAA, 3, VarEncoding.BCD),
            ["ExDate"] = new Bitmap(0x0E, 2, VarEncoding.BCD),
            ["SeqNo"] = new Bitmap(0x17, 2, VarEncoding.BCD),
            ["PaymentType"] = new Bitmap(0x19, 1, VarEncoding.BCD),
            ["PAN_EFID"] = new Bitmap(0x22, VarType.LLVAR, VarEncoding.BCD),
            ["TerminalID"] = new Bitmap(0x29, 4, VarEncoding.BCD),
            ["AID"] = new Bitmap(0x3B, 8, VarEncoding.ASCII),
            ["CC"] = new Bitmap(0x49, 2, VarEncoding.BCD),
            ["BlockedGoodsGroups"] = new Bitmap(0x4C, VarType.LLVAR, VarEncoding.BCD),
            ["ReceiptNo"] = new Bitmap(0x87, 2, VarEncoding.BCD),
            ["CardType"] = new Bitmap(0x8A, 1, VarEncoding.BINARY),
            ["CardTypeID"] = new Bitmap(0x8C, 1, VarEncoding.BINARY),
            ["GeldkarteRecords"] = new Bitmap(0x9A, VarType.LLLVAR, VarEncoding.BINARY),
            ["AIDpar"] = new Bitmap(0xBA, 5, VarEncoding.BINARY),

            ["VUNumber"] = new Bitmap(0x2A, 15, VarEncoding.ASCII),
            ["AdditionalText"] = new Bitmap(0x3C, VarType.LLLVAR, VarEncoding.ASCII),
            ["ResultCodeAS"] = new Bitmap(0xA0, 1, VarEncoding.BINARY),
            ["TurnoverNo"] = new Bitmap(0x88, 3, VarEncoding.BCD),
            ["CardName"] = new Bitmap(0x8B, VarType.LLVAR, VarEncoding.ASCII),
            ["SingleAmounts"] = new Bitmap(0x60, VarType.LLLVAR, VarEncoding.ASCII),

            ["Track1"] = new Bitmap(0x2D, VarType.LLVAR),
            ["Track2"] = new Bitmap(0x23, VarType.LLVAR),
            ["Track3"] = new Bitmap(0x24, VarType.LLLVAR),
            ["EF_ID"] = new Bitmap(0xA7, VarType.LLVAR),
            ["ChipData"] = new Bitmap(0x2E, VarType.LLLVAR),

            // Image related bitmaps
            ["ImageId"] = new Bitmap(0x70, 4, VarEncoding.BINARY),
            ["ImageSize"] = new Bitmap(0x71, 4, VarEncoding.BINARY),
            ["ImageMime"] = new Bitmap(0x72, 1, VarEncoding.BINARY),
            ["ImageEncoding"] = new Bitmap(0x73, 1, VarEncoding.BINARY),
            ["ImageCount"] = new Bitmap(0x76, 1, VarEncoding.BINARY),
            ["ChunkCount"] = new Bitmap(0x74, 1, VarEncoding.BINARY),
            ["ChunkIndex"] = new Bitmap(0x75, 1, VarEncoding.BINARY),

            // status information related
            ["DisplayDuration"] = new Bitmap(0xF0, 1, VarEncoding.BINARY),
            ["Confirmation"] = new Bitmap(0xFB, 1, VarEncoding.BINARY),

            // display text related
            ["Text1Line1"] = new Bitmap(0xF1, VarType.LLVAR, VarEncoding.ASCII),
            ["Text2Line1"] = new Bitmap(0xE1, VarType.LLVAR, VarEncoding.ASCII),
            ["BeepTones"] = new Bitmap(0xF9, 1, VarEncoding.BINARY),
            ["InputConfirmation"] = new Bitmap(0x1B, 1, VarEncoding.BINARY),

            ["TLVContainer"] = new Bitmap(0x06, VarType.TLV, VarEncoding.TLV),
        };

        [JsonIgnore]
        public TLVContainerReader TLVData = new();

        public ResponseAPDU(byte[] bytes)
        {
            BuildFromBytes(bytes);
        }

        public ResponseAPDU(List<byte> bytes) : this(bytes.ToArray()) { }


        private void BuildFromBytes(byte[] byteArray)
        {
            /* It shouldn't mutate original array, so modification should applied to copied queue */
            var workingCopy = new Queue<byte>(byteArray);

            // Fewer than two bytes makes Dequeue throw here, and the exception leaves the
            // constructor.
            SetClass(workingCopy.Dequeue());
            SetInstr(workingCopy.Dequeue());

            // A missing or cut-off length is logged and becomes 0.
            ProcessLength(workingCopy);

            SetCommandType();

            workingCopy = Utilities.CutToLength(workingCopy, Length);

            // With no data, only the control field and CommandType are set and every Bitmap stays
            // unset.
            if (this.Length == 0)
            {
                return;
            }

            // Instruction 0x1E, which SetCommandType maps to Abort under class 0x06, carries one
            // untagged result-code byte before any tagged field.
            if (GetInstr() == 0x1E)
            {
                Bitmaps["ResultCode"].SetData(workingCopy.Dequeue());
            }

            if (this.CommandType == CommandType.IntermediateStatusInformation)
            {
                IntermediateStatusCode = workingCopy.Dequeue();
                // The next byte is a timeout unless it is 0x06, the TLVContainer tag. Example:
                // data 17 06 ... gives status 0x17, Timeout 0, and a container parsed below.
                if (workingCopy.Count > 0 && workingCopy.Peek() != 0x06)
                {
                    Timeout = workingCopy.Dequeue();
                }
            }

            if (this.CommandType == CommandType.PrintLine)
            {
                // The attribute byte plus Length - 1 text bytes use up the whole declared data, so
                // no tagged fields follow a print line.
                PrintLineAttribute = workingCopy.Dequeue();
                for (int i = 0; i < Length - 1; i++)
                {
                    PrintLineText.Add(workingCopy.Dequeue());
                }
            }

            /* Separating them to several bitmaps or from one constructed bitmap to arraylist */
            while (workingCopy.Count > 0)
            {
                // Remembering the count shows whether a pass consumed anything. If no entry
                // matches the front byte, the queue is unchanged, the byte is logged and the rest
                // of the frame is dropped.
                int countIteration = workingCopy.Count;
                foreach (var bitmap in Bitmaps)
                {
                    // The first entry whose Number equals the front byte wins; after its data is
                    // read, break restarts matching from the top for the next tag.
                    if (bitmap.Value.Number == workingCopy.Peek())
                    {
                        /* Remove identifier from queue and get data length*/
                        workingCopy.Dequeue();
                        var parseArray = new List<byte>();

                        // Entries with a nonzero Length or FIXED type skip the prefix and take
                        // exactly Length bytes.
                        if (bitmap.Value.Length == 0 && bitmap.Value.Vartype != VarType.FIXED) //for all variable data types
                        {

                            if (bitmap.Value.Vartype == VarType.LLVAR)
                            {
                                // C# evaluates arguments left to right, so the length bytes are
                                // passed in the order they arrived.
                                bitmap.Value.SetLengthFromLLVAR(workingCopy.Dequeue(), workingCopy.Dequeue());
                            }
                            else if (bitmap.Value.Vartype == VarType.LLLVAR)
                            {
                                bitmap.Value.SetLengthFromLLLVAR(workingCopy.Dequeue(), workingCopy.Dequeue(), workingCopy.Dequeue());
                            }

                            /* The TLV length have to be processed separately, else it will parse the length byte which is actually not part of bitmap data */
                            if (bitmap.Value.Vartype == VarType.TLV)
                            {
                                int containerFirstOffset;
                                // GetLength reports in containerFirstOffset how many bytes precede
                                // the container content; the loop below discards them before the
                                // content is copied.
                                bitmap.Value.Length = TLVContainerHelper.GetLength(workingCopy, out containerFirstOffset);

                                while (containerFirstOffset > 0)
                                {
                                    workingCopy.Dequeue();
                                    containerFirstOffset--;
                                }

                            }
                        }

                        /* Append all data separated by declared length to bitmap */
                        for (int i = 0; i < bitmap.Value.Length; i++)
                        {
                            // If the declared length exceeds the bytes left, Dequeue throws and
                            // the exception leaves the constructor.
                            parseArray.Add(workingCopy.Dequeue());
                        }

                        bitmap.Value.SetData(parseArray);

                        break;
                    }
                }
                if (workingCopy.Count == countIteration)
                {
                    Utilities.Log("Es konnte keine passende Bitmap zu Byte " + workingCopy.Peek().ToString() + " gefunden werden.", true, true);
                    break;
                }
            }

            // Only a received container is parsed; otherwise TLVData stays empty and GetTLVResult
            // returns empty arrays.
            if (Bitmaps["TLVContainer"].Data != null)
                TLVData.Read(Bitmaps["TLVContainer"].Data);

            /* Check if the command type is image related */
            if (Commands.GetImageCommandType(this, out var imageCommandType))
            {
                this.CommandType = imageCommandType;
            }
        }

        private void ProcessLength(Queue<byte> bytes)
        {
            try
            {
                var length = 0;
                // Example: FF 2C 01 gives lowByte 0x2C (44) and highByte 0x01 shifted to 256, so
                // Length is 300; any first byte below 0xFF is the length itself.
                if (bytes.Peek() == 0xFF)
                {
                    //discard first byte
                    bytes.Dequeue();

                    // build int from LSB first ( https://me-ecr.atlassian.net/wiki/spaces/ZVT/pages/1212678162/LSB+-+least+significant+bit+first )
                    int lowByte = bytes.Dequeue();
                    int highByte = bytes.Dequeue();
                    highByte <<= 8;
                    length = lowByte | highByte;
                }
                else
                {
                    length = bytes.Dequeue();
                }
                SetLength(length);
            }
            catch
            {
                // Any exception here, such as an empty queue or a 0xFF marker with fewer than two
                // following bytes, ends up as Length 0, and bytes already dequeued are not put
                // back.
                Utilities.Log("Länge konnte nicht gesetzt werden, da die übergebene Queue leer ist", true, true);
                Length = 0;
                return;
            }
        }

        public string GetStatusAsString()
        {
            var status = "";

            // The summary lists the control field and every set Bitmap as dash-separated hex, e.g.
            // "Kontrollfeld: 06-0F | ResultCode: 00 | ".
            status += "Kontrollfeld: " + BitConverter.ToString(ControlField) + " | ";

            foreach (var bitmap in Bitmaps)
            {
                if (bitmap.Value.isSet)
                {
                    status += bitmap.Key + ": " + BitConverter.ToString(bitmap.Value.Data.ToArray()) + " | ";
                }
            }

            // Text longer than 500 characters is cut to 500 and a pointer to the full log is
            // appended, so the result can still exceed 500.
            if (status.Length > 500)
            {
                status = status.Substring(0, 500);
                status += " ... (Die gesamte APDU ist im ZVT_TCPIP_COMMUNICATION Log enthalten)";
            }

            return status;
        }


        void SetCommandType()
        {
            // Classes other than 0x04, 0x06, 0x80 and 0x84 match no case and leave CommandType
            // unchanged.
            switch (GetClass())
            {
                case 0x04:
                    switch (GetInstr())
                    {
                        case 0x0F:
                            CommandType = CommandType.StatusInformation;
                            break;
                        case 0xFF:
                            CommandType = CommandType.IntermediateStatusInformation;
                            break;
                        default:
                            CommandType = CommandType.Unknown;
                            break;
                    }
                    break;
                case 0x06:
                    switch (GetInstr())
                    {
                        case 0x0F:
                            CommandType = CommandType.Completion;
                            break;
                        case 0x1E:
                            CommandType = CommandType.Abort;
                            break;
                        case 0xD1:
                            CommandType = CommandType.PrintLine;
                            break;
                        case 0xD3:
                            CommandType = CommandType.PrintTextblock;
                            break;
                        default:
                            CommandType = CommandType.Unknown;
                            break;
                    }
                    break;
                // Classes 0x80 and 0x84 are treated alike: instruction 0x00 is PositiveACK, any
                // other value NegativeACK.
                case 0x80:
                    if (GetInstr() == 0x00)
                    {
                        CommandType = CommandType.PositiveACK;
                    }
                    else
                    {
                        CommandType = CommandType.NegativeACK;
                    }
                    break;
                case 0x84:
                    if (GetInstr() == 0x00)
                    {
                        CommandType = CommandType.PositiveACK;
                    }
                    else
                    {
                        CommandType = CommandType.NegativeACK;
                    }
                    break;
            }
        }

        public byte[] GetTLVResult(string tag)
        {
            // Returns an empty array rather than null when the tag was not received.
            if (TLVData.HasTag(tag))
                return TLVData.GetTag(tag).Data;
            return new byte[] { };
        }

        public int GetResultInt(string key)
        {
            try
            {
                int value;

                // BCD fields are decoded as decimal digits, and other fields are read with
                // BitConverter in the platform byte order.
                if (Bitmaps[key].Encoding == VarEncoding.BCD)
                {
                    value = Utilities.BCDToInt(Bitmaps[key].Data);
                }
                else if (Bitmaps[key].Data.Count < 4)
                {
                    // Shorter data is zero-padded into four bytes. On a little-endian machine the
                    // first byte is least significant, so {0x05} gives 5 and {0x2C, 0x01} gives
                    // 300.
                    byte[] bytes = new byte[4];
                    for (var i = 0; i < Bitmaps[key].Data.Count; i++)
                    {
                        bytes[i] = Bitmaps[key].Data[i];
                    }
                    value = BitConverter.ToInt32(bytes, 0);
                }
                else
                {
                    // Only the first four bytes of longer data are used.
                    value = BitConverter.ToInt32(Bitmaps[key].Data.ToArray(), 0);
                }
                return value;
            }
            catch
            {
                // Any failure, such as an unknown key or unset Data, is logged and returns -1.
                Utilities.Log("Der Key wurde im Dictionary nicht gefunden", true, true);
                return -1;
            }
        }

        public string GetResultString(string key)
        {
            try
            {
                // Unknown or unset keys yield an empty string instead of throwing.
                if (!Bitmaps.ContainsKey(key) || !Bitmaps[key].isSet)
                {
                    return "";
                }
                var result = "";
                if (Bitmaps[key].Encoding == VarEncoding.BCD)
                {
                    result = Utilities.BCDBytesToString(Bitmaps[key].Data);
                }
                else if (Bitmaps[key].Encoding == VarEncoding.ASCII)
                {
                    // ASCII-tagged fields go through the code page 437 conversion.
                    result = Utilities.CP437BytesToString(Bitmaps[key].Data);
                }
                else if (Bitmaps[key].Encoding == VarEncoding.BINARY)
                {
                    foreach (var b in Bitmaps[key].Data) result = b.ToString();
                }
                else
                {
                    // TLV and any other encoding fall back to dash-separated hex such as "01-A2".
                    result = BitConverter.ToString(Bitmaps[key].Data.ToArray());
                }
                return result;
            }
            catch (Exception e)
            {
                // Exceptions are logged and turned into an empty string.
                Utilities.Log(e.ToString(), true, true);
                return "";
            }
        }
    }
}
