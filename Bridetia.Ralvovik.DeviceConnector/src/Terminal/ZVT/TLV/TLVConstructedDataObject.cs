/*
 * Builds a TLV object whose data is the encodings of nested objects, one after another. Add
 * appends each child's bytes and returns this, so calls can be chained.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV
{
    public class TLVConstructedDataObject : TLVDataObject
    {
        public TLVConstructedDataObject(byte[] tag) : base(tag)
        {
        }

        public TLVConstructedDataObject(string tag) : base(tag)
        {
        }

        public TLVConstructedDataObject Add(TLVDataObject dataObject)
        {
            AddAdditionalData(dataObject.ConvertToBytes());

            return this;
        }
    }
}
