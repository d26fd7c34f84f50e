/*
 * Turns the receipt data of a TLV container into ReceiptLine objects. ProcessFromTLVContainer
 * first takes the receipt type from tag 1F07. It then reads the data of tag 25 as a byte stream of
 * small sub-tags: 0x09 sets an attribute byte that applies to every later print line, and 0x07
 * reads a length-prefixed CP437 text and appends a line. Lines build up in ReceiptLines across
 * calls, since nothing in this class clears the list.
 */
using System;
using System.Collections.Generic;
using Bridetia.Ralvovik.DeviceConnector.Global;
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public class Receipt
    {
        public List<ReceiptLine> ReceiptLines = new List<ReceiptLine>();

        public void Add(ReceiptLine receiptLine)
        {
            ReceiptLines.Add(receiptLine);
        }

        public void ProcessFromTLVContainer(TLVContainerReader tlvReader)
        {
            ReceiptLineType receiptType = ProcessReceiptType(tlvReader);

            Queue<byte> bytes = new Queue<byte>();
            // Without tag 25 the queue stays empty, the loop never runs and no lines are added.
            if (tlvReader.HasTag("25"))
                bytes = new Queue<byte>(tlvReader.GetTag("25").Data);

            // Attribute 0 decodes to normal text with no indent. Each 0x09 tag replaces it for all
            // later lines, not just the next one.
            byte currentAttribute = 0;
            while (bytes.Count > 0)
            {
                switch (bytes.Dequeue())
                {
                    case 0x07: //Printline
                        ReceiptLine receiptLine = new ReceiptLine();
                        receiptLine.Text = ProcessLineTag(bytes);
                        receiptLine.Type = receiptType;
                        receiptLine.ProcessAttribute(currentAttribute);
                        ReceiptLines.Add(receiptLine);
                        break;
                    case 0x09: //Attribute
                        // Of the two bytes after 0x09, the first is dropped and the second is the
                        // attribute. If fewer than two bytes are left, Dequeue throws
                        // InvalidOperationException.
                        bytes.Dequeue();
                        currentAttribute = bytes.Dequeue();
                        break;
                    // Any other byte is dropped by itself, so the next byte is read as a sub-tag.
                    default: break;
                }

                if (bytes.Count <= 0)
                    break;
            }
        }

        private string ProcessLineTag(Queue<byte> bytes)
        {
            // The length is a single byte, 0 to 255. For example, 07 03 41 42 43 yields the line
            // "ABC". A length longer than the bytes left makes Dequeue throw.
            int textLength = bytes.Dequeue();

            List<byte> cp437Bytes = new List<byte>();
            for (int i = 0; i < textLength; i++)
            {
                cp437Bytes.Add(bytes.Dequeue());
            }

            return Utilities.CP437BytesToString(cp437Bytes);
        }

        public ReceiptLineType ProcessReceiptType(TLVContainerReader tlvReader)
        {
            if (tlvReader.HasTag("1F07"))
            {
                // Only the first data byte is read. Values other than 1 to 3 fall through to
                // Unknown, and empty data throws IndexOutOfRangeException.
                switch (tlvReader.GetTag("1F07").Data[0])
                {
                    case 1:
                        return ReceiptLineType.Dealer;
                    case 2:
                        return ReceiptLineType.Customer;
                    case 3:
                        return ReceiptLineType.Administration;
                }
            }

            return ReceiptLineType.Unknown;
        }
    }
}
