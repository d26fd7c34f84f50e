/*
 * Transport used to reach a ZVT terminal: TCP/IP or COM.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public enum TransportProtocol
    {
        TcpIp,
        Com
    }   
}
