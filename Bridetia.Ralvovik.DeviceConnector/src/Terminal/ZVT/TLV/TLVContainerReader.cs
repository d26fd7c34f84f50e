using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV
{
    /// <summary>
    /// TLV contentainer reader
    /// </summary>
    public class TLVContainerReader
    {
        /// <summary>
        /// Only top level objects are kept here; nested objects stay inside their constructed
        /// parent.
        /// </summary>
        private List<TLVDataObject> _tlvData;

        /// <summary>
        /// Create a new reader
        /// </summary>
        public TLVContainerReader()
        {
            _tlvData = new List<TLVDataObject>();
        }

        /// <summary>
        /// Read content from hex coded string
        /// </summary>
        /// <param name="tlv">TLV content</param>
        public void Read(string tlv)
        {
            Read(Utilities.HexStringToBytes(tlv));
        }

        /// <summary>
        /// Read content from bytes
        /// </summary>
        /// <param name="tlv">TLV content</param>
        public void Read(IEnumerable<byte> tlv)
        {
            // Each Read replaces the content of the earlier one, so the reader holds one message
            // at a time.
            _tlvData.Clear();

            List<byte> bytes = new List<byte>(tlv);
            // Every pass consumes bytes from the copy, so the loop ends once all data has been
            // parsed or an exception is thrown.
            while (bytes.Count > 0)
            {
                _tlvData.Add(ReadNextDataObject(bytes));
            }
        }

        /// <summary>
        /// Read next tag data object 
        /// </summary>
        /// <param name="tlv">List of bytes containing the tlv object</param>
        /// <returns>Tag data object</returns>
        private TLVDataObject ReadNextDataObject(List<byte> tlv)
        {
            if (tlv.Count() == 0)
            {
                return null;
            }

            // Bit 0x20 of the first tag byte marks a constructed object; when it is clear the
            // object is primitive.
            bool isPrimitive = ((tlv[0] & 0x20) == 0);
            TLVDataObject retObj;

            int numberOfTagBytes = 1;
            // When the low five bits are all set, the tag goes on while bit 0x80 is set. For
            // example, 9F 8A 01 is a three byte tag.
            if ((tlv[0] & 0x1F) == 0x1F)
            {
                //Long form of tag number
                numberOfTagBytes++;
                for (int i = 1; i < tlv.Count && ((tlv[i] & 0x80) == 0x80); i++)
                {
                    numberOfTagBytes++;
                }
            }

            // Without this check, GetRange below would fail when the data is cut off in the middle
            // of a tag.
            if (numberOfTagBytes > tlv.Count)
            {
                throw new ArgumentException("The TLV data ends within a tag.");
            }

            byte[] tag = tlv.GetRange(0, numberOfTagBytes).ToArray();
            tlv.RemoveRange(0, numberOfTagBytes);

            int dataLengthByteCount;
            // GetLength returns 0 with a byte count of 0 for a length that is cut off or in a form
            // it does not support; that throws here, so it is never read as an empty value.
            int dataLength = TLVContainerHelper.GetLength(tlv, out dataLengthByteCount);
            if (dataLengthByteCount == 0)
            {
                throw new ArgumentException(String.Format("The length of tag '{0}' is missing or in an unsupported form.", Utilities.BytesToHexString(tag)));
            }
            tlv.RemoveRange(0, dataLengthByteCount);

            // A length running past the data throws here, so it never reaches GetRange.
            if (dataLength < 0 || dataLength > tlv.Count)
            {
                throw new ArgumentException(String.Format("The length {0} of tag '{1}' exceeds the remaining TLV data.", dataLength, Utilities.BytesToHexString(tag)));
            }

            if (isPrimitive)
            {
                retObj = new TLVPrimitiveDataObject(tag, tlv.GetRange(0, dataLength).ToArray());
                tlv.RemoveRange(0, dataLength);
            }
            else
            {
                // The value bytes of a constructed object are parsed on their own, so a child can
                // never read past its parent's length.
                List<byte> subObjectBytes = new List<byte>(tlv.GetRange(0, dataLength));
                tlv.RemoveRange(0, dataLength);

                TLVConstructedDataObject constructedObj = new TLVConstructedDataObject(tag);

                while (subObjectBytes.Count > 0)
                {
                    constructedObj.Add(ReadNextDataObject(subObjectBytes));
                }

                retObj = constructedObj;
            }

            return retObj;
        }

        /// <summary>
        /// Test, if a data object with given tag exists
        /// </summary>
        /// <param name="tag">Tag to test</param>
        /// <returns>True if given tag found</returns>
        public bool HasTag(string tag)
        {
            // The tag is compared as a hex string, so the search text must match the exact case
            // and format that BytesToHexString produces.
            foreach (TLVDataObject dataObject in _tlvData)
            {
                if (string.Equals(tag, Utilities.BytesToHexString(dataObject.Tag)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Test, if a data object with given tag exists
        /// </summary>
        /// <param name="tag">Tag to test</param>
        /// <returns>True if given tag found</returns>
        public bool HasTag(byte[] tag)
        {
            return HasTag(Utilities.BytesToHexString(tag));
        }

        /// <summary>
        /// Get top level data object with given tag.
        /// </summary>
        /// <param name="tag">Tag to search for</param>
        /// <returns>Data object or null</returns>
        public TLVDataObject GetTag(string tag)
        {
            // Only the first top level match is returned; nested tags are not searched.
            TLVDataObject result = null;

            foreach (TLVDataObject dataObject in _tlvData)
            {
                if (string.Equals(tag, Utilities.BytesToHexString(dataObject.Tag)))
                {
                    result = dataObject;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Get top level data object with given tag.
        /// </summary>
        /// <param name="tag">Tag to search for</param>
        /// <returns>Data object or null</returns>
        public TLVDataObject GetTag(byte[] tag)
        {
            return GetTag(Utilities.BytesToHexString(tag));
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (TLVDataObject dataObject in _tlvData)
            {
                sb.AppendFormat(" [{0} [{1}] [{2}]]", dataObject.Type, Utilities.BytesToHexString(dataObject.Tag, ','), Utilities.BytesToHexString(dataObject.Data, ','));
            }

            return sb.ToString().TrimStart();
        }
    }
}
