/*
 * Payment kinds for ZVT terminals; NONE is the zero value.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public enum PaymentType
    {
        NONE,
        ELV,
        GELDKARTE,
        ONLINEOPIN,
        ONLINEWPIN,
        BZTLIMIT
    }
}
