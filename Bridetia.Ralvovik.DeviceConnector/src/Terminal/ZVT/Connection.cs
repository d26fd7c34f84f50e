using Bridetia.Ralvovik.DeviceConnector.Global;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    /// <summary>
    /// Talks to the terminal over one TCP socket or over the serial DLE/STX/ETX framing, chosen
    /// once from the settings.
    /// </summary>
    public class Connection
    {
        private Settings _settings;
        private Socket Socket;
        private SerialPort Port;
        /// <summary>
        /// Bytes from the serial port that no reader has taken yet.
        /// </summary>
        private List<byte> PortData = new List<byte>();
        private ManualResetEvent PortDataAvailable = new ManualResetEvent(false);
        private int PortTimeout = 5000;

        public Connection(Settings settings)
        {
            _settings = settings;

            // The socket or port is opened here, so constructing a Connection fails with the
            // connect or open exception when the terminal is unreachable.
            if (_settings.TransportProtocol == TransportProtocol.TcpIp)
                Socket = ConnectSocket();
            else if (_settings.TransportProtocol == TransportProtocol.Com)
                Port = OpenPort();
        }

        private SerialPort OpenPort()
        {
            SerialPort port = new SerialPort(_settings.ComPort, _settings.Baudrate, (Parity)_settings.Parity, _settings.Databits, (StopBits)_settings.Stopbits);
            port.DataReceived += Port_DataReceived;
            port.Open();

            return port;
        }

        /// <summary>
        /// Keeps the bytes that came in for the reader and signals them.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] buffer = new byte[Port.BytesToRead];
            int count = Port.Read(buffer, 0, buffer.Length);

            lock (PortData)
            {
                PortData.AddRange(buffer.Take(count));
                PortDataAvailable.Set();
            }
        }

        /// <summary>
        /// Connects over IPv4 only; a malformed address or a refused connection is logged and
        /// rethrown to the caller.
        /// </summary>
        public Socket ConnectSocket()
        {
            Socket s = null;
            try
            {
                IPAddress ipAddress = IPAddress.Parse(_settings.IpAddress);
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(ipAddress, _settings.Port);

                return s;
            }
            catch
            {
                s?.Close();
                Utilities.Log($"Verbindung zum Terminal konnte nicht hergestellt werden.", true, true);
                throw;
            }
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, and closes the connection first, so
        /// the caller must not reuse this instance after a false result.
        /// </summary>
        public bool Send(APDU apdu)
        {
            try {
                LinkedList<byte> byteMessage = new LinkedList<byte>(apdu.GetBytes());
                
                // Serial frames need DLE STX, escaped data, DLE ETX and a CRC; TCP sends the APDU
                // bytes unchanged.
                if (_settings.TransportProtocol == TransportProtocol.Com)
                    byteMessage = BuildMessage(byteMessage);

                byte[] sendBytesToTerminal = byteMessage.ToArray();
                
                //send to terminal
                if (_settings.TransportProtocol == TransportProtocol.TcpIp)
                {
                    Socket.Send(sendBytesToTerminal);
                    Utilities.LogCommunication(sendBytesToTerminal, false);
                }

                if (_settings.TransportProtocol == TransportProtocol.Com)
                {
                    int tries = 0;
                    bool acknowledged;
                    // The frame goes out at most three times: the loop ends on ACK or after the
                    // third attempt.
                    do
                    {
                        //write
                        Port.Write(sendBytesToTerminal, 0, sendBytesToTerminal.Length);
                        Utilities.LogCommunication(sendBytesToTerminal, false);
                        tries++;
                        acknowledged = WaitForACK();
                    }
                    //while not ack and not tried for 3 times
                    while (!acknowledged && tries < 3);
                    
                    // Only a frame that got no ACK on any of the tries is a send failure.
                    if (!acknowledged)
                        throw new Exception("Senden über COM nicht erfolgreich");
                }

                return true;
            }
            catch (Exception e) {
                Close();
                Utilities.Log($"APDU konnte nicht an das Terminal gesendet werden: {e.ToString()}", true, true);

                return false;
            }
        }

        /// <summary>
        /// Any receive error closes the connection before rethrowing, so a timeout here ends the
        /// session.
        /// </summary>
        public ResponseAPDU Receive()
        {
            try
            {
                List<byte> receivedBytes = new List<byte>();

                if (_settings.TransportProtocol == TransportProtocol.TcpIp)
                    receivedBytes = ReceiveFromSocket();
                else if (_settings.TransportProtocol == TransportProtocol.Com)
                    receivedBytes = ReceiveFromCOM();

                return new ResponseAPDU(receivedBytes);
            }
            catch (Exception e)
            {
                Close();
                Utilities.Log($"APDU konnte nicht empfangen werden: {e.ToString()}", true, true);
                throw;
            }
        }

        /// <summary>
        /// For TCP the value is the socket receive timeout in milliseconds; for serial it is how
        /// long ReceiveFromCOM waits for each chunk. Errors, such as a closed socket, are ignored.
        /// </summary>
        public void SetTimeout(int timeout)
        {
            try {
                if (_settings.TransportProtocol == TransportProtocol.TcpIp)
                    Socket.ReceiveTimeout = timeout;
                else if (_settings.TransportProtocol == TransportProtocol.Com)
                    PortTimeout = timeout;
            }
            catch { }
        }

        /// <summary>
        /// Closes the TCP socket or the serial port.
        /// </summary>
        public void Close()
        {
            if (_settings.TransportProtocol == TransportProtocol.TcpIp)
                Socket.Close();
            else if (_settings.TransportProtocol == TransportProtocol.Com)
                Port.Close();
        }

        /// <summary>
        /// Reads one APDU: two command bytes and a length byte, then the data. For example, 80 00
        /// 00 is a complete reply with no data. Each part is read in full; a read that waits longer
        /// than the receive timeout, or a connection that ends first, throws.
        /// </summary>
        private List<byte> ReceiveFromSocket()
        {
            //receive and build answer
            List<byte> answer = new List<byte>();
            NetworkStream stream = new NetworkStream(Socket);

            //receive first 3 bytes
            byte[] firstBytes = new byte[3];
            stream.ReadExactly(firstBytes);
            answer.AddRange(firstBytes);

            //if >255 extra bytes for length
            ushort dataLength;
            // A length byte of 0xFF means the real length follows as two bytes, low byte first;
            // for example, FF 2C 01 announces 300 data bytes.
            if (firstBytes[2] == 0xFF)
            {
                byte[] extraBytes = new byte[2];
                stream.ReadExactly(extraBytes);
                answer.AddRange(extraBytes);

                dataLength = BitConverter.ToUInt16(extraBytes, 0);
            }
            else
            {
                dataLength = firstBytes[2];
            }

            //get rest bytes
            if (dataLength != 0)
            {
                byte[] rest = new byte[dataLength];
                stream.ReadExactly(rest);
                answer.AddRange(rest);
            }

            Utilities.LogCommunication(answer, true);

            return answer;

        }

        /// <summary>
        /// Reads until a complete frame with a valid CRC is found, then strips the framing and
        /// returns only the APDU bytes.
        /// </summary>
        private List<byte> ReceiveFromCOM()
        {

            bool endRead = false;
            int validateCounter = 0;
            List<byte> message = new List<byte>();

            //get messages until STX and ETX and CRCs
            while (!endRead)
            {
                //wait
                if (!PortDataAvailable.WaitOne(PortTimeout))
                {
                    throw new Exception($"ReceiveFromCOM Timeout: Das Terminal antwortete nicht innerhalb des Timeouts");
                }

                //take what came and reset to wait
                lock (PortData)
                {
                    message.AddRange(PortData);
                    PortData.Clear();
                    PortDataAvailable.Reset();
                }

                //validate
                bool structureComplete;
                // ValidateMessage can trim bytes before DLE STX and after the CRC from the buffer,
                // so the buffer holds just one frame afterwards.
                if (ValidateMessage(message, out structureComplete))
                {
                    //log and valid
                    Utilities.LogCommunication(message, true);
                    // Log, ACK and unframing happen only after the CRC checks out, and in this
                    // order, so the log shows the raw frame.
                    endRead = true;

                    // write ACK
                    WriteACK();

                    //remove structure
                    UnbuildMessage(message);
                }
                else if (structureComplete)
                {
                    //log and invalid
                    Utilities.LogCommunication(message, true);

                    //send NAK and wait for the resent frame
                    WriteNAK();
                    message.Clear();
                    // The counter is checked before it is incremented, so up to three NAKs are
                    // sent before this throws.
                    if (validateCounter > 1)
                        throw new Exception("Message konnte nicht validiert werden! Fehler beim Aufbau der Nachricht oder bei der CRC-Checksumme.");

                    validateCounter++;
                }
            }
            return message;
        }
        
        /// <summary>
        /// The CRC covers the unescaped data plus ETX, so it is computed before DLE doubling. The
        /// closing DLE is added after the escaping so it is not doubled itself.
        /// </summary>
        private LinkedList<byte> BuildMessage(LinkedList<byte> bytes)
        {
            //add ETX
            bytes.AddLast(Utilities.ETX);

            //calculate CRC
            byte[] crc = CalculateCRC(bytes);

            //mask DLEs
            MaskDLE(bytes);

            //add STX
            bytes.AddFirst(Utilities.STX);

            //add start DLE
            bytes.AddFirst(Utilities.DLE);

            //add ending DLE
            bytes.AddBefore(bytes.FindLast(Utilities.ETX), Utilities.DLE);

            //add CRC last
            bytes.AddLast(crc[1]);
            // The two CRC bytes are appended low byte first: crc[1] is the low byte and crc[0] the
            // high byte.
            bytes.AddLast(crc[0]);

            return bytes;
        }

        private byte[] CalculateCRC(LinkedList<byte> bytesRef)
        {
            // The bits of each byte are reversed so this MSB-first CRC loop works on the line's
            // LSB-first bit order; the result is reversed back below.
            List<byte> bytes = new List<byte>(Utilities.ReverseBitwise(bytesRef.ToArray()));

            //add length zero beyond (not supported for apdu...)
            bytes.Add(0);
            // Sixteen zero bits push the remainder all the way through the register, so the result
            // is the full CRC.
            bytes.Add(0);

            //CRC-Berechnung Norm CCITT 16 - Terminal has different rules... so we take the above norm and reverse with our functions
            ushort crc = 0x0000; /* initial value */
            ushort polynomial = 0x1021; /* 0001 0000 0010 0001  (0, 5, 12)*/
            foreach (byte b in bytes)
            {
                byte currByte = b;
                for (int i = 0; i < 8; i++)
                {
                    ushort carry = 0;
                    if ((currByte & 0b10000000) != 0)
                        carry = 0b0000000000000001;

                    if ((crc & 0b1000000000000000) != 0)
                    {
                        // The next data bit enters at the bottom, and the polynomial is applied
                        // when the bit shifted out at the top was 1.
                        crc = (ushort)((crc << 1) | carry);
                        crc = (ushort)(crc ^ polynomial);
                    }
                    else
                    {
                        crc = (ushort)((crc << 1) | carry);
                    }

                    currByte = (byte)(currByte << 1);
                }
            }

            // Reversing the 16 bits turns the register back into the reflected CCITT value that
            // the terminal expects.
            crc = Utilities.ReverseBitwise(crc);

            return new byte[] { (byte)(crc / 256), (byte)(crc % 256) };
        }

        /// <summary>
        /// Every DLE in the data is doubled so the receiver does not read it as a frame marker; for
        /// example, 10 becomes 10 10. The added node is skipped so it is not doubled again.
        /// </summary>
        private LinkedList<byte> MaskDLE(LinkedList<byte> bytes)
        {
            for (LinkedListNode<byte> node = bytes.First; node != null; node = node.Next)
            {
                //add doppeltes DLE
                if (node.Value == Utilities.DLE)
                {
                    bytes.AddAfter(node, Utilities.DLE);
                    node = node.Next;
                }
            }

            return bytes;
        }

        /// <summary>
        /// structureComplete reports whether a full frame was found, which lets the caller tell
        /// "wait for more bytes" apart from "frame is corrupt".
        /// </summary>
        private bool ValidateMessage(List<byte> message, out bool structureComplete)
        {
            structureComplete = UnbuildBlockstructure(message);

            if (structureComplete == false)
                return false;

            List<byte> validationList = new List<byte>(message);
            //remove start DLE and STX
            validationList.RemoveRange(0, 2);
            //remove ending DLE
            validationList.RemoveAt(validationList.Count - 4);

            //remove mask DLEs
            RemoveMaskDLEs(validationList);

            validationList=new List<byte>(Utilities.ReverseBitwise(validationList.ToArray()));

            //check messages data CRC rest is zero
            ushort crc = 0;
            ushort polynomial = 0x1021; /* 0001 0000 0010 0001  (0, 5, 12)*/
            // The CRC bytes are included in the division, so a frame that arrived intact leaves a
            // remainder of zero.
            foreach (byte b in validationList)
            {
                byte currByte = b;
                for (int i = 0; i < 8; i++)
                {
                    ushort carry = 0;
                    if ((currByte & 0b10000000) != 0)
                        carry = 0b0000000000000001;

                    if ((crc & 0b1000000000000000) != 0)
                    {
                        crc = (ushort)((crc << 1) | carry);
                        crc = (ushort)(crc ^ polynomial);
                    }
                    else
                    {
                        crc = (ushort)((crc << 1) | carry);
                    }

                    currByte = (byte)(currByte << 1);
                }
            }

            return crc == 0;
        }
        
        private void RemoveMaskDLEs(LinkedList<byte> bytes)
        {
            var node = bytes.First;
            for (int i = 0; i < bytes.Count; i++)
            {
                if (node.Value == Utilities.DLE && node.Next.Value == Utilities.DLE)
                    bytes.Remove(node.Next);

                node = node.Next;
            }
        }

        /// <summary>
        /// The last two positions are never examined because they hold the CRC bytes in the
        /// validation list.
        /// </summary>
        private void RemoveMaskDLEs(List<byte> bytes)
        {
            for (int i = 0; i < bytes.Count - 2; i++)
            {
                if (bytes[i] == Utilities.DLE && bytes[i + 1] == Utilities.DLE)
                    bytes.RemoveAt(i + 1);
            }
        }

        /// <summary>
        /// Removes DLE STX from the front, undoes the DLE doubling while the CRC bytes still hold
        /// the last two positions, then removes DLE ETX and the two CRC bytes from the end.
        /// </summary>
        private void UnbuildMessage(List<byte> message)
        {
            //remove start DLE and STX
            message.RemoveRange(0, 2);
            
            //remove mask DLEs
            RemoveMaskDLEs(message);
            
            //remove ending DLE, ETX and CRC
            message.RemoveRange(message.Count - 4, 4);
        }

        /// <summary>
        /// Searches for DLE STX ... DLE ETX plus two CRC bytes. A DLE ETX that comes right after a
        /// single escaping DLE is skipped, because it is data and not the frame end.
        /// </summary>
        private bool UnbuildBlockstructure(List<byte> message)
        {
            if (message.Count < 6)
                return false;

            for (int i = 0; i + 1 < message.Count; i++)
            {
                if (message[i] == Utilities.DLE && message[i + 1] == Utilities.STX)
                {
                    for (int i2 = i + 2; i2 + 1 < message.Count; i2++)
                    {
                        if (message[i2 - 1] != Utilities.DLE || (message[i2 - 1] == Utilities.DLE && message[i2 - 2] == Utilities.DLE))
                        {
                            if (message[i2] == Utilities.DLE && message[i2 + 1] == Utilities.ETX && i2 + 3 < message.Count)
                            {
                                // Trims trailing bytes before leading ones, so the index i2 is
                                // still valid while it is used.
                                message.RemoveRange(i2 + 4, message.Count - i2 - 4);
                                message.RemoveRange(0, i);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Waits up to five seconds for data and throws on timeout. It takes the first byte that
        /// came and reports whether it was ACK; bytes after it stay for the reader.
        /// </summary>
        private bool WaitForACK()
        {
            //wait for ACK (5s timeout)
            if (!PortDataAvailable.WaitOne(5000))
            {
                throw new Exception($"WaitForACK Timeout: Das Terminal sendete kein ACK in der vorgegebenen Zeit");
            }

            lock (PortData)
            {
                byte answer = PortData[0];
                PortData.RemoveAt(0);

                if (PortData.Count == 0)
                    PortDataAvailable.Reset();

                Utilities.LogCommunication(new byte[] { answer }, true);

                return answer == Utilities.ACK;
            }
        }

        private void WriteACK()
        {
            Port.Write(new byte[] { Utilities.ACK }, 0, 1);
            Utilities.LogCommunication(new byte[] { Utilities.ACK }, false);
        }

        private void WriteNAK()
        {
            Port.Write(new byte[] { Utilities.NAK }, 0, 1);
            Utilities.LogCommunication(new byte[] { Utilities.NAK }, false);
        }
    }
}
