using System;
using System.Collections.Generic;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV
{
    /// <summary>
    /// TLV container
    /// </summary> 
    public class TLVContainer
    {
        /// <summary>
        /// Objects are written out in the order they were added; GetBytes relies on this order.
        /// </summary>
        private List<TLVDataObject> _dataObjects;

        /// <summary>
        /// Create a new TLV container
        /// </summary>
        public TLVContainer()
        {
            _dataObjects = new List<TLVDataObject>();
        }

        /// <summary>
        /// Add a new TLV object
        /// </summary>
        /// <param name="dataObject">TLV data object to add</param>
        /// <returns>TLV container</returns>
        public TLVContainer Add(TLVDataObject dataObject)
        {
            // The tag is checked before the object is stored, so an invalid tag throws and leaves
            // the container unchanged.
            AddTLVDataObject(dataObject);
            return this;
        }

        /// <summary>
        /// Add a new constructed
        /// </summary>
        /// <param name="tag">Tag of the object</param>
        /// <param name="subObjects">Sub objects</param>
        /// <returns>TLV container</returns>
        public TLVContainer AddConstructed(byte[] tag, params TLVDataObject[] subObjects)
        {
            // Sub objects are added in the order given; none at all gives a constructed object
            // with length byte 0x00.
            TLVConstructedDataObject constructedDataObject = new TLVConstructedDataObject(tag);
            foreach (TLVDataObject subObject in subObjects)
            {
                constructedDataObject.Add(subObject);
            }

            AddTLVDataObject(constructedDataObject);
            return this;
        }

        /// <summary>
        /// Add a new constructed
        /// </summary>
        /// <param name="tag">Tag of the object</param>
        /// <param name="subObjects">Sub objects</param>
        /// <returns>TLV container</returns>
        public TLVContainer AddConstructed(string tag, params TLVDataObject[] subObjects)
        {
            // The hex string is turned into tag bytes and then handled like the byte array
            // overload.
            byte[] tagBytes = Utilities.HexStringToBytes(tag).ToArray();
            return AddConstructed(tagBytes, subObjects);
        }

        /// <summary>
        /// Add a new primitive
        /// </summary>
        /// <param name="tag">Tag of the object</param>
        /// <param name="data">Data of the object</param>
        /// <returns>TLV container</returns>
        public TLVContainer AddPrimitive(byte[] tag, byte[] data)
        {
            TLVPrimitiveDataObject primitiveObject = new TLVPrimitiveDataObject(tag, data);
            AddTLVDataObject(primitiveObject);
            return this;
        }

        /// <summary>
        /// Add a new primitive
        /// </summary>
        /// <param name="tag">Tag of the object</param>
        /// <param name="data">Data of the object</param>
        /// <returns>TLV container</returns>
        public TLVContainer AddPrimitive(string tag, string data)
        {
            // Tag and data are both hex strings here, so "C1" with "474C" gives the tag C1 and two
            // data bytes.
            byte[] tagBytes = Utilities.HexStringToBytes(tag).ToArray();
            byte[] dataBytes = Utilities.HexStringToBytes(data).ToArray();

            return AddPrimitive(tagBytes, dataBytes);
        }

        /// <summary>
        /// Get the bytes of the object and all its sub objects
        /// </summary>
        /// <returns>Bytes of the object and all its sub objects</returns>
        public byte[] GetBytes()
        {
            // All objects are wrapped in one outer primitive object with tag 0x06. For example,
            // one object C1 02 47 4C becomes 06 04 C1 02 47 4C.
            List<byte> subObjectBytes = new List<byte>();
            foreach (TLVDataObject dataObject in _dataObjects)
            {
                subObjectBytes.AddRange(dataObject.ConvertToBytes());
            }

            return new TLVPrimitiveDataObject(new byte[] { 0x06 }, subObjectBytes.ToArray()).ConvertToBytes();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // The bytes are shown as hex with commas between them and include the outer 0x06
            // wrapper.
            return Utilities.BytesToHexString(GetBytes(), ',');
        }

        /// <summary>
        /// Add a new TLV object
        /// </summary>
        /// <param name="obj">TLV data object to add</param>
        private void AddTLVDataObject(TLVDataObject obj)
        {
            // Check tag validity
            if (obj.IsTagNumberValid())
            {
                _dataObjects.Add(obj);
            }
            else
            {
                // The object is rejected rather than added, so a caller can never build output
                // with a malformed multi byte tag.
                throw new ArgumentException(String.Format("The tag '{0}' is invalid.", Utilities.BytesToHexString(obj.Tag)));
            }
        }
    }
}
