/*
 * Shared static helpers for the ZVT code. It defines the control bytes that Connection uses to
 * frame and acknowledge serial messages, and converts between hex, packed BCD, integers and CP437
 * text. It also provides the bit reversal that the CRC code applies to frames, and writes log
 * entries into the ZVT subfolder through the global Logging class. Apart from read-only constants,
 * it keeps no state.
 */
using Bridetia.Ralvovik.DeviceConnector.Global;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public static class Utilities
    {
        #region constants
        private static readonly string LogSubFolder = "ZVT";
        public static readonly byte DLE = 0x10;
        public static readonly byte STX = 0x02;
        public static readonly byte ETX = 0x03;
        public static readonly byte ACK = 0x06;
        public static readonly byte NAK = 0x15;
        /// <summary>
        /// Code page 437 is taken straight from the provider, so this lookup works without
        /// registering the provider with Encoding.
        /// </summary>
        private static readonly Encoding CP437 = CodePagesEncodingProvider.Instance.GetEncoding(437);
        #endregion Constants

        #region converting
        public static string BytesToHexString(byte value)
        {
            return BytesToHexString(new byte[] { value });
        }

        public static string BytesToHexString(List<byte> bytes)
        {
            return BytesToHexString(bytes, null);
        }

        /// <summary>
        /// The delimiter goes only between bytes, because it is added only once hexStr is
        /// non-empty. For example, 0A FF with ',' gives "0A,FF". Empty input gives "".
        /// </summary>
        public static string BytesToHexString(IEnumerable<byte> bytes, char? delim = null)
        {
            string hexStr = string.Empty;
            foreach (byte b in bytes)
            {
                if (delim.HasValue && !string.IsNullOrEmpty(hexStr))
                    hexStr += delim.ToString();

                hexStr += b.ToString("X2");
            }

            return hexStr;
        }

        public static List<byte> HexStringToBytes(string str)
        {
            List<byte> bytes = new List<byte>();
            // A leading zero keeps the hex pairs aligned: "ABC" becomes "0ABC", which gives 0x0A
            // and 0xBC. A character that is not hex makes byte.Parse throw FormatException.
            if (str.Length % 2 != 0) //if odd add zero
                str = str.Insert(0, "0");

            for (int i = 0; i < str.Length; i += 2)
            {
                string x = str.Substring(i, 2);
                bytes.Add(byte.Parse(x, NumberStyles.HexNumber));
            }

            return bytes;
        }

        /// <summary>
        /// Packs two decimal digits per byte, with the most significant byte first. For 1234, the
        /// first pass builds 0x34 and the second builds 0x12, and inserting at the front gives 12
        /// 34. An odd digit count gets a zero high nibble: 123 gives 01 23. Zero or a negative
        /// number gives an empty list.
        /// </summary>
        public static List<byte> IntToBCD(int number)
        {
            List<byte> bytes = new List<byte>();
            while (number > 0)
            {
                byte bcd = new byte();
                bcd += (byte)(number % 10);
                number /= 10;

                bcd += (byte)((number % 10) << 4);
                number /= 10;

                bytes.Insert(0, bcd);
            }

            return bytes;
        }
        #endregion converting

        #region logging
        /// <summary>
        /// With printBoundary set, the entry is framed by separator lines, and the error flag
        /// changes only the header line.
        /// </summary>
        public static void Log(string log, bool error = false, bool printBoundary = true)
        {
            if (printBoundary)
            {
                if (error)
                {
                    Logging.Log(LogSubFolder, $"Fehler ----------------------------------");
                }
                else
                {
                    Logging.Log(LogSubFolder, $"-----------------------------------------");
                }
            }

            Logging.Log(LogSubFolder, log);

            if (printBoundary)
                Logging.Log(LogSubFolder, $"-----------------------------------------");
        }

        public static void Log(Exception exc)
        {
            // Only the type and the message are logged, not the stack trace, and always framed as
            // an error.
            Log($"{exc.GetType().ToString()} - {exc.Message}", true);
        }

        /// <summary>
        /// Bytes are logged as comma-separated hex, marked as received or sent.
        /// </summary>
        public static void LogCommunication(List<byte> bytes, bool received)
        {
            if (received)
                Logging.Log(LogSubFolder, $"Received: {BytesToHexString(bytes, ',')}");
            else
                Logging.Log(LogSubFolder, $"Send: {BytesToHexString(bytes, ',')}");
        }

        public static void LogCommunication(byte[] bytes, bool received)
        {
            LogCommunication(new List<byte>(bytes), received);
        }
        #endregion logging

        #region auxiliary
        /// <summary>
        /// Walks the bytes from last to first, and each byte adds two decimal digits. For example,
        /// 12 34 gives 34×1 + 12×100 = 1234. Nibbles above 9 are not rejected: 0x1A counts as 10×1
        /// + 10 = 20.
        /// </summary>
        public static int BCDToInt(List<byte> bytes)
        {
            if (bytes == null) // failsafe
                return 0;

            int sum = 0;
            int factor = 1;
            for (int i = bytes.Count - 1; i >= 0; i--)
            {
                byte currByte = bytes[i];
                int rightNibble = currByte & 0xF; // ex. 0b0000_1011
                int leftNibble = (currByte & 0xF0) >> 4; // ex. 0b1100_0000; shift because of byte-level calculation

                int value = leftNibble * 10 + rightNibble;
                sum += value * factor;
                factor *= 100;
            }

            return sum;
        }

        /// <summary>
        /// Unlike BCDToInt, leading zeros are kept: 01 23 gives "0123". A nibble above 9 prints as
        /// two digits, so 0x0A gives "010".
        /// </summary>
        public static string BCDBytesToString(List<byte> bytes)
        {
            if (bytes == null) // failsafe
                return string.Empty;

            string str = string.Empty;
            for (int i = bytes.Count - 1; i >= 0; i--)
            {
                byte currByte = bytes[i];
                int rightNibble = currByte & 0xF; // ex. 0b0000_1011
                int leftNibble = (currByte & 0xF0) >> 4; // ex. 0b1100_0000; shift because of byte-level calculation

                str = str.Insert(0, rightNibble.ToString());
                str = str.Insert(0, leftNibble.ToString());
            }

            return str;
        }

        public static List<byte> StringToBytesBCD(string s)
        {
            // Parses through int, so a non-numeric string throws, and leading zeros are lost:
            // "0012" packs like 12, giving 12.
            return IntToBCD(int.Parse(s));
        }

        public static string CP437BytesToString(List<byte> bytes)
        {
            if (bytes != null)
                return CP437.GetString(bytes.ToArray());

            return string.Empty;
        }

        public static string CP437BytesToString(byte[] bytes)
        {
            return CP437BytesToString(new List<byte>(bytes));
        }

        /// <summary>
        /// Returns a new queue and leaves the passed one unchanged. A shorter length drops items
        /// from the end of the dequeue order, and a longer one pads with default(T).
        /// </summary>
        public static Queue<T> CutToLength<T>(Queue<T> collection, int length)
        {
            var newArray = collection.ToArray();
            Array.Resize(ref newArray, length);

            collection = new Queue<T>(newArray);

            return collection;
        }

        /// <summary>
        /// Reverses the bits in the given byte sequence from left to right.
        /// </summary>
        /// <param name="bytes">the byte sequence to revers</param>
        /// <returns></returns>
        public static byte[] ReverseBitwise(byte[] bytes)
        {
            // The byte order is kept and only the bits inside each byte are mirrored. For example,
            // 0x01 becomes 0x80 and 0x10 becomes 0x08.
            List<byte> reversed = new List<byte>();

            foreach (byte b in bytes)
            {
                byte currentByte = b;
                byte result = 0x00;

                for (int i = 0; i < 8; i++)
                {
                    result <<= 1;
                    byte bit = (byte)(currentByte & 1);
                    result |= bit;
                    currentByte >>= 1;
                }

                reversed.Add(result);
            }

            return reversed.ToArray();
        }

        /// <summary>
        /// Reverses the bits in the given byte sequence from left to right.
        /// </summary>
        /// <param name="bytes">the byte sequence to revers</param>
        /// <returns></returns>
        public static byte[] ReverseBitAndBytewise(byte[] bytes)
        {
            List<byte> reversed = new List<byte>();

            foreach (byte b in bytes)
            {
                byte currentByte = b;
                byte result = 0x00;

                for (int i = 0; i < 8; i++)
                {
                    result <<= 1;
                    byte bit = (byte)(currentByte & 1);
                    result |= bit;
                    currentByte >>= 1;
                }

                // Inserting at the front also reverses the byte order: 01 02 becomes 40 80.
                reversed.Insert(0, result);
            }

            return reversed.ToArray();
        }

        /// <summary>
        /// Reverses the bits in the given ushort. Can also be used as Endian-Conversion (little to big).
        /// </summary>
        /// <param name="bytes">the byte sequence to revers</param>
        /// <returns></returns>
        public static ushort ReverseBitwise(ushort number)
        {
            // All 16 bits are mirrored, so whole nibbles move across the byte boundary. For
            // example, 0x0001 becomes 0x8000, and 0x1234 becomes 0x2C48.
            ushort result = 0;

            for (int i = 0; i < 16; i++)
            {
                result <<= 1;
                ushort bit = (ushort)(number & 1);
                result |= bit;
                number >>= 1;
            }

            return result;
        }

        public static byte[] GetBytesLSBFirst(int value)
        {
            // Always gives little-endian order on any platform: 0x01020304 gives 04 03 02 01.
            var bytes = BitConverter.GetBytes(value);

            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return bytes;
        }

        public static byte[] GetBytesLSBLast(int value)
        {
            var bytes = BitConverter.GetBytes(value);

            // Always gives big-endian order: 0x01020304 gives 01 02 03 04.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return bytes;
        }

        public static string ConvertDataUrlToBase64(string data)
        {
            // For "data:image/png;base64,AAAA" only "AAAA" is returned. Null, empty input, input
            // without the "data:" prefix, or input without ";base64," is returned unchanged.
            if (!string.IsNullOrEmpty(data) && data.StartsWith("data:"))
            {
                var dataArray = data.Split(";base64,");

                if (dataArray.Length > 1)
                    data = dataArray[1];
            }

            return data;
        }
        #endregion
    }
}
