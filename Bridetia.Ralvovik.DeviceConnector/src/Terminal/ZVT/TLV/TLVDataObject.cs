using System;
using System.Collections.Generic;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV
{
    /// <summary>
    /// TLV class of a data object
    /// </summary>
    public enum TLVDataObjectClass
    {
        /// <summary>
        /// Universal
        /// </summary>
        Unviversal,

        /// <summary>
        /// Application
        /// </summary>
        Application,

        /// <summary>
        /// Context specific
        /// </summary>
        ContextSpecific,

        /// <summary>
        /// Private
        /// </summary>
        Private,
    }

    /// <summary>
    /// TLV type of a data object
    /// </summary>
    public enum TLVDataObjectType
    {
        /// <summary>
        /// Primitive
        /// </summary>
        Primitive,

        /// <summary>
        /// Construced
        /// </summary>
        Constructed,
    }

    /// <summary>
    /// TLV data object
    /// </summary>
    public abstract class TLVDataObject
    {
        /// <summary>
        /// Tag
        /// </summary>
        public byte[] Tag { get; protected set; }

        /// <summary>
        /// Length of data
        /// </summary>
        public byte[] DataLength { get; protected set; }

        /// <summary>
        /// Data that has a length of DataLength
        /// </summary>
        public byte[] Data { get; protected set; }

        /// <summary>
        /// Class of tag
        /// </summary>
        public TLVDataObjectClass Class { get; protected set; }

        /// <summary>
        /// Type of tag
        /// </summary>
        public TLVDataObjectType Type { get; protected set; }

        /// <summary>
        /// Tag number with control bits removed
        /// </summary>
        public byte[] TagNumber { get; protected set; }

        /// <summary>
        /// Create new tag with the given byte array representing the tag
        /// </summary>
        /// <param name="tag">Byte array of data len</param>
        public TLVDataObject(byte[] tag)
        {
            // The tag is copied, so changing the caller's array later does not affect this object.
            Tag = new byte[tag.Length];
            Array.Copy(tag, Tag, tag.Length);
            ReadTagInformation();

            // Without data, the length is a single byte 0x00.
            DataLength = new byte[] { 0x00 };
            Data = new byte[0];
        }

        /// <summary>
        /// Create new tag with the given byte array representing the tag and a data array
        /// </summary>
        /// <param name="tag">Byte array of data len</param>
        /// <param name="data">Byte array representing the data</param>
        public TLVDataObject(byte[] tag, byte[] data) : this(tag)
        {
            Data = new byte[data.Length];
            Array.Copy(data, Data, data.Length);
            // The length bytes are worked out from the copied data.
            ComputeDataLength();
        }

        /// <summary>
        /// Create new tag with the given hex string representing the tag
        /// </summary>
        /// <param name="tag">Hex string of tag</param>
        public TLVDataObject(string tag) : this(Utilities.HexStringToBytes(tag).ToArray())
        {
        }

        /// <summary>
        /// Create new tag with the given hex string representing the tag
        /// </summary>
        /// <param name="tag">Hex string of tag</param>
        /// <param name="data">Hex string of data</param>
        public TLVDataObject(string tag, string data) : this(Utilities.HexStringToBytes(tag).ToArray(), Utilities.HexStringToBytes(data).ToArray())
        {
        }

        /// <summary>
        /// Test whether the tag number of this TLV object is valid
        /// </summary>
        /// <returns>True if tag number is valid</returns>
        public bool IsTagNumberValid()
        {
            bool result = true;

            // A one byte tag always counts as valid.
            if (Tag.Length > 1) //Multi byte tag
            {
                //If first byte of tag number has all bits in bit range 5-1 set to '1', valid
                result = result && ((TagNumber[0] & 0x1F) == 0x1F);

                //Every byte must have bit 8 set to '1' exept the last byte, which must have bit 8 set to '0'
                for (int i = 1; i < TagNumber.Length - 1; i++)
                {
                    // Bit 8 is checked in Tag, since TagNumber drops it from every later byte.
                    result = result && ((Tag[i] & 0x80) == 0x80);
                }

                result = result && ((Tag[Tag.Length - 1] & 0x80) == 0x00);
            }

            return result;
        }

        /// <summary>
        /// Convert tag to byte array
        /// </summary>
        /// <returns>Byte array representing the object</returns>
        public byte[] ConvertToBytes()
        {
            return ConcatByteArrays(new byte[][] { Tag, DataLength, Data });
        }

        /// <summary>
        /// Add additional data
        /// </summary>
        /// <param name="newData">Data to add</param>
        protected void AddAdditionalData(byte[] newData)
        {
            // The data is appended and the length encoding is recomputed.
            Data = ConcatByteArrays(new byte[][] { Data, newData });
            ComputeDataLength();
        }

        /// <summary>
        /// Concat byte arrays
        /// </summary>
        /// <param name="arrays">Byte arrays to concat</param>
        /// <returns>Concated byte arrays</returns>
        protected static byte[] ConcatByteArrays(params byte[][] arrays)
        {
            int concatedArrayLength = 0;

            foreach (byte[] array in arrays)
            {
                concatedArrayLength += array.Length;
            }

            byte[] concatedArray = new byte[concatedArrayLength];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                array.CopyTo(concatedArray, offset);
                offset += array.Length;
            }

            return concatedArray;
        }

        /// <summary>
        /// Read the tag type and class from tag bytes. Method will
        /// crash, if tag is invalid.
        /// </summary>
        protected void ReadTagInformation()
        {
            if (Tag.Length > 0)
            {
                //Read class
                if ((Tag[0] & 0x80) == 0)
                {
                    if ((Tag[0] & 0x40) == 0)
                    {
                        Class = TLVDataObjectClass.Unviversal;
                    }
                    else
                    {
                        Class = TLVDataObjectClass.Application;
                    }
                }
                else
                {
                    // The two top bits of the first tag byte give the class: 00 universal, 01
                    // application, 10 context specific, 11 private.
                    if ((Tag[0] & 0x40) == 0)
                    {
                        Class = TLVDataObjectClass.ContextSpecific;
                    }
                    else
                    {
                        Class = TLVDataObjectClass.Private;
                    }
                }

                //Read type
                if ((Tag[0] & 0x20) == 0)
                {
                    Type = TLVDataObjectType.Primitive;
                }
                else
                {
                    Type = TLVDataObjectType.Constructed;
                }

                //Read tag number
                TagNumber = new byte[Tag.Length];

                // The first byte keeps its low five bits, and each later byte keeps its low seven
                // bits.
                for (int i = 0; i < TagNumber.Length; i++)
                {
                    if (i == 0)
                    {
                        //First byte of tag number
                        TagNumber[i] = (byte)(Tag[i] & 0x1F);
                    }
                    else
                    {
                        //All other bytes of tag number
                        TagNumber[i] = (byte)(Tag[i] & 0x7F);
                    }
                }
            }
        }

        /// <summary>
        /// Compute length of data
        /// </summary>
        protected void ComputeDataLength()
        {
            // Convert.ToUInt16 throws OverflowException when the data is longer than 65535 bytes.
            UInt16 lengthOfData = Convert.ToUInt16(Data.Length);
            if (lengthOfData < 128)
            {
                // Below 128 one byte is used, up to 255 the form is 0x81 plus one byte, otherwise
                // 0x82 plus two bytes. For example, 200 bytes give 81 C8.
                DataLength = new byte[] { (byte)lengthOfData };
            }
            else if (lengthOfData <= 255)
            {
                DataLength = new byte[] { 0x81, (byte)lengthOfData };
            }
            else
            {
                DataLength = new byte[] { 0x82, (byte)(lengthOfData >> 8), (byte)lengthOfData };
            }
        }
    }
}
