/*
 * Terminal kinds the ZVT code distinguishes; Default is the zero value.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public enum TerminalType
    {
        Default,
        Ingenico,
        Pritator
    }
}
