/*
 * Kinds of ZVT receipt lines; Unknown is the zero value.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public enum ReceiptLineType
    {
        Unknown,
        Dealer,
        Customer,
        Administration
    }
}
