/*
 * Encodings a ZVT field value may use; UNKNOWN is the zero value.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public enum VarEncoding
    {
        UNKNOWN,
        BCD,
        BINARY,
        ASCII,
        TLV
    }
}
