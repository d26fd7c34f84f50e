/*
 * Holds the connection and terminal options. Wrapper.Initialize fills it from plain values, and
 * Connection reads the network, serial and TransportProtocol values from it. Connection casts
 * Parity and Stopbits to the SerialPort enums.
 */
namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public class Settings
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string ComPort { get; set; }
        public int Baudrate { get; set; }
        public int Parity { get; set; }
        public int Databits { get; set; }
        public int Stopbits { get; set; }
        public int AckTimeout { get; set; }
        public int FrameTimeout { get; set; }
        public string Password { get; set; }
        public string CurrencyCode { get; set; }
        public bool PrintOnPos { get; set; }
        public TransportProtocol TransportProtocol { get; set; }
        public TerminalType TerminalType { get; set; }
    }
}
