/*
 * Defines a TLV data object built from a tag and data, given as byte arrays or strings, with a
 * public way to add more data.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV
{
    public class TLVPrimitiveDataObject : TLVDataObject
    {
        public TLVPrimitiveDataObject(byte[] tag, byte[] data) : base(tag, data)
        { 
        }

        public TLVPrimitiveDataObject(string tag, string data) : base(tag, data)
        {
        }

        /// <summary>
        /// Passes the bytes straight to the base class's AddAdditionalData, which handles the work.
        /// </summary>
        public void AddData(byte[] newData)
        {
            AddAdditionalData(newData);
        }
    }
}
