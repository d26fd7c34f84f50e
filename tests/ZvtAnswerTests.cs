/*
 * Parses terminal replies, written as spaced hex, into ResponseAPDU and checks what the commands
 * read from them: status bitmaps and a TLV tag, the receipt lines in a print text block, and the
 * attribute byte and code page of a print line. Answer strips the spaces before converting, so the
 * hex can be grouped for reading.
 */
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT;
using Xunit;

namespace Bridetia.Ralvovik.Tests
{
    /// <summary>
    /// What the terminal answers, as Commands.Command reads it.
    /// </summary>
    public class ZvtAnswerTests
    {
        private static ResponseAPDU Answer(string hex) => new ResponseAPDU(Utilities.HexStringToBytes(hex.Replace(" ", "")));

        [Fact]
        public void StatusInformationIsParsed()
        {
            // 0x1B = 27 data bytes: result 27 00, amount 04 with BCD 00…12 50 = 1250, trace 0B 00
            // 01 23 → "000123", card name 8B with length F0 F4 = 4 → "VISA", and a TLV container
            // 06 05 holding 1F1F = AB CD.
            ResponseAPDU status = Answer("04 0F 1B 27 00 04 00 00 00 00 12 50 0B 00 01 23 8B F0 F4 56 49 53 41 06 05 1F 1F 02 AB CD");

            Assert.Equal(CommandType.StatusInformation, status.CommandType);
            Assert.Equal(0, status.GetResultInt("ResultCode"));
            Assert.Equal(1250, status.GetResultInt("Amount"));
            Assert.Equal("000123", status.GetResultString("Trace"));
            Assert.Equal("VISA", status.GetResultString("CardName"));
            Assert.Equal(new byte[] { 0xAB, 0xCD }, status.GetTLVResult("1F1F"));
        }

        [Fact]
        public void PrintTextBlockGivesTypedReceiptLines()
        {
            // 0x18 = 24 bytes: container 06 16 (22) = 1F07 (4) + tag 25 of 0x10 = 16 bytes. Those
            // 16 bytes are 09 01 40 (3), then "Hallo" (7) and "Ende" (6) under tag 07. The test
            // expects 1F07 = 02 and 09 = 0x40 to give Customer and Centered for both lines.
            ResponseAPDU block = Answer("06 D3 18 06 16 1F 07 01 02 25 10 09 01 40 07 05 48 61 6C 6C 6F 07 04 45 6E 64 65");
            var receipt = new Receipt();
            receipt.ProcessFromTLVContainer(block.TLVData);

            Assert.Equal(new[] { "Hallo", "Ende" }, receipt.ReceiptLines.ConvertAll(l => l.Text));
            Assert.All(receipt.ReceiptLines, l => Assert.Equal(ReceiptLineType.Customer, l.Type));
            Assert.All(receipt.ReceiptLines, l => Assert.True(l.Centered));
        }

        [Fact]
        public void PrintLineSetsFlagsAndReadsCodePage437()
        {
            // The attribute byte 0x63 is expected to set centred and double width, not double
            // height, with indent 3. 0x84 is "ä" in code page 437, so the text reads "Käse".
            var line = new ReceiptLine(Answer("06 D1 05 63 4B 84 73 65"));

            Assert.Equal("Käse", line.Text);
            Assert.True(line.Centered);
            Assert.True(line.DoubleWidth);
            Assert.False(line.DoubleHeight);
            Assert.Equal(3, line.Indent);
        }
    }
}
