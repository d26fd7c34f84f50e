using System;
using System.Linq;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV
{
    /// <summary>
    /// Container helper class that generates often used TLV objects
    /// </summary>
    public class TLVContainerHelper
    {
        /// <summary>
        /// Get the length of content. The return value is the length of data
        /// in bytes. Furthermore the length in byte is a out parameter
        /// </summary>
        /// <param name="tlv">Container to parse</param>
        /// <param name="lengthByteCount">Length in bytes</param>
        /// <returns>Length of data</returns>
        public static int GetLength(System.Collections.Generic.IEnumerable<byte> tlv, out int lengthByteCount)
        {
            // Only the first three bytes are ever looked at.
            var tlvBytes = tlv.ToArray();

            int dataLength = 0;
            lengthByteCount = 0; //Set as out parameter, number of bytes needed to store the length

            if (tlvBytes.Length > 0)
            {
                // 0x81 means one length byte follows, and 0x82 means two big endian bytes follow.
                // For example, 82 01 2C gives 300.
                if (tlvBytes[0] == 0x81 && tlvBytes.Length >= 2)
                {
                    dataLength = tlvBytes[1];
                    lengthByteCount = 2;
                }
                else if (tlvBytes[0] == 0x82 && tlvBytes.Length >= 3)
                {
                    dataLength = (tlvBytes[1] << 8) | tlvBytes[2];
                    lengthByteCount = 3;
                }
                else if ((tlvBytes[0] & 0x80) == 0)
                {
                    dataLength = tlvBytes[0];
                    lengthByteCount = 1;
                }
            }

            return dataLength;
        }

        /// <summary>
        /// Append flag for card top up
        /// </summary>
        /// <param name="tlv">Tlv to append</param>
        public static void AppendCardTopUp(ref TLVContainer tlv)
        {
            // A null container is replaced by a new one, and the caller's variable is updated
            // through ref.
            if (tlv == null)
            {
                tlv = new TLVContainer();
            }

            // Each helper adds an E1 object that holds a single C1 value; only the C1 data differs
            // between the helpers.
            tlv.AddConstructed("E1",
                new TLVPrimitiveDataObject("C1", "474C"));
        }

        /// <summary>
        /// Append flag for collect bonus points
        /// </summary>
        /// <param name="tlv">Tlv to append</param>
        public static void AppendCollectBonusPoints(ref TLVContainer tlv)
        {
            if (tlv == null)
            {
                tlv = new TLVContainer();
            }

            tlv.AddConstructed("E1",
                new TLVPrimitiveDataObject("C1", "4D45"));
        }

        /// <summary>
        /// Append flag for redeem bonus points
        /// </summary>
        /// <param name="tlv">Tlv to append</param>
        public static void AppendRedeemBonusPoints(ref TLVContainer tlv)
        {
            if (tlv == null)
            {
                tlv = new TLVContainer();
            }

            tlv.AddConstructed("E1",
                new TLVPrimitiveDataObject("C1", "4D53"));
        }

        /// <summary>
        /// Append flag for enquire bonus points
        /// </summary>
        /// <param name="tlv">Tlv to append</param>
        public static void AppendEnquireBonusPoints(ref TLVContainer tlv)
        {
            if (tlv == null)
            {
                tlv = new TLVContainer();
            }

            tlv.AddConstructed("E1",
                new TLVPrimitiveDataObject("C1", "4D55"));
        }

        /// <summary>
        /// Append flag for credit bonus points
        /// </summary>
        /// <param name="tlv">Tlv to append</param>
        public static void AppendCreditBonusPointsTopUp(ref TLVContainer tlv)
        {
            if (tlv == null)
            {
                tlv = new TLVContainer();
            }

            tlv.AddConstructed("E1",
                new TLVPrimitiveDataObject("C1", "4D57"));
        }
    }
}
