/*
 * Builds ZVT command APDUs and compares their exact bytes, written as spaced hex, so any change in
 * a field, length or tag shows up. Each expected string starts with class, instruction and a
 * one-byte length that counts the bytes after it. TransactionId builds the tag 1F1F that debit and
 * end-of-day carry. One test checks that Wrapper.Initialize stores its arguments in the static
 * Commands.settings, which later commands read. That includes how the protocol and terminal names
 * map, with unknown names falling back to defaults.
 */
using System.Collections.Generic;
using System.Linq;
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT;
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV;
using Xunit;

namespace Bridetia.Ralvovik.Tests
{
    /// <summary>
    /// The bytes that the ZVT commands send, built as Commands builds them.
    /// </summary>
    public class ZvtCommandTests
    {
        /// <summary>
        /// The password "000000" shows up as 00 00 00 and the currency "978" as 49 09 78 in the
        /// expected bytes.
        /// </summary>
        private static readonly Settings Terminal = new Settings { Password = "000000", CurrencyCode = "978" };

        private static string Hex(byte[] bytes) => Utilities.BytesToHexString(bytes, ' ');

        private static List<byte> TransactionId(string id)
        {
            var container = new TLVContainer();
            container.AddPrimitive("1F1F", id);
            // Drops the first byte of the container's bytes, because the TLVContainer bitmap
            // writes the 06 itself and it should appear only once.
            return container.GetBytes().Skip(1).ToList();
        }

        [Fact]
        public void InitializeStoresTheSettings()
        {
            new Wrapper().Initialize("127.0.0.1", 20007, "COM3", 9600, 2, 8, 1, 3000, 60000, "123456", "0978", true, "com", "INGENICO");

            // Commands.settings is static, so this test replaces settings that the other tests do
            // not use.
            Settings settings = Commands.settings;
            Assert.Equal(("127.0.0.1", 20007, "COM3", 9600, 2, 8, 1), (settings.IpAddress, settings.Port, settings.ComPort, settings.Baudrate, settings.Parity, settings.Databits, settings.Stopbits));
            Assert.Equal((3000, 60000, "123456", "0978", true), (settings.AckTimeout, settings.FrameTimeout, settings.Password, settings.CurrencyCode, settings.PrintOnPos));
            Assert.Equal(TransportProtocol.Com, settings.TransportProtocol);
            Assert.Equal(TerminalType.Ingenico, settings.TerminalType);

            // Lower-case "com" and upper-case "INGENICO" both mapped above, while "Serial" falls
            // back to TcpIp and an empty name to Default.
            new Wrapper().Initialize("127.0.0.1", 20007, "", 0, 0, 0, 0, 0, 0, "000000", "978", false, "Serial", "");
            Assert.Equal(TransportProtocol.TcpIp, Commands.settings.TransportProtocol);
            Assert.Equal(TerminalType.Default, Commands.settings.TerminalType);
        }

        [Fact]
        public void DebitSendsAmountCurrencyAndTransactionId()
        {
            var apdu = new AuthorizationAPDU(1999, PaymentType.NONE, Terminal);
            apdu.Bitmaps["TLVContainer"].SetData(TransactionId("0102"));

            // 0x11 = 17 bytes: amount 04 + 6 BCD bytes (1999), currency 49 09 78 (3) and the
            // transaction ID 06 05 1F 1F 02 01 02 (7). PaymentType.NONE adds no field.
            Assert.Equal("06 01 11 04 00 00 00 00 19 99 49 09 78 06 05 1F 1F 02 01 02", Hex(apdu.GetBytes()));
        }

        [Fact]
        public void CreditSendsPasswordAndAmount()
        {
            // 0x0A = 10 bytes: the BCD password 00 00 00 (3), then amount tag 04 with 500 as six
            // BCD bytes (7).
            Assert.Equal("06 31 0A 00 00 00 04 00 00 00 00 05 00", Hex(new RefundAPDU("000000", 500).GetBytes()));
        }

        [Fact]
        public void ReversalSendsPasswordAndReceiptNumber()
        {
            // Six bytes: the password (3), then tag 87 with receipt number 12 as the two BCD bytes
            // 00 12.
            Assert.Equal("06 30 06 00 00 00 87 00 12", Hex(new ReversalAPDU(12, "000000").GetBytes()));
        }

        [Fact]
        public void EndOfDaySendsPasswordAndTransactionId()
        {
            var apdu = new EndOfDayAPDU(Terminal);
            apdu.Bitmaps["TLVContainer"].SetData(TransactionId("0A0B"));

            // 0x0A = 10 bytes: the password (3) and the 7-byte transaction ID container. End of
            // day sends no amount.
            Assert.Equal("06 50 0A 00 00 00 06 05 1F 1F 02 0A 0B", Hex(apdu.GetBytes()));
        }

        [Fact]
        public void ShowImageSendsTheImageInTag1C()
        {
            var apdu = new DisplayImageAPDU(false);
            apdu.SetImageId(0);
            apdu.SetImageSize(4);
            apdu.SetDisplayDuration(5);
            apdu.SetImageMime(1);
            apdu.SetImageEncoding(2);
            apdu.SetImageData("AQID");

            // 0x18 = 24 bytes. The values 0, 5, 1, 2 and 4 follow the tags 70, F0, 72, 73 and 71,
            // and the image text goes after tag 1C as its four ASCII bytes, unconverted.
            Assert.Equal("06 F0 18 70 00 00 00 00 F0 05 72 01 73 02 71 00 00 00 04 06 06 1C 04 41 51 49 44", Hex(apdu.GetBytes()));
        }
    }
}
