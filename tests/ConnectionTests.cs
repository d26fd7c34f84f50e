/*
 * Checks Connection against peers it cannot tell from a terminal. Over TCP, the far end is a
 * loopback socket: the test checks the APDU bytes that are sent, a reply with an extended length,
 * and a reply cut short by a timeout or by a closed socket. Over COM, socat links two
 * pseudo-terminals. Either a second Connection or a raw SerialPort sits on the far side and checks
 * the DLE/ETX/CRC frames and the ACK/NAK exchange, including the limit of three bad frames. xUnit
 * builds one instance per test, and Dispose stops the socat process that PortPair started and
 * removes its link folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT;
using Xunit;

namespace Bridetia.Ralvovik.Tests
{
    /// <summary>
    /// Connection as Commands.Command uses it, over TCP and over a linked pair of pseudo-terminals.
    /// </summary>
    public class ConnectionTests : IDisposable
    {
        /// <summary>
        /// ACK and NAK are the ASCII control bytes the serial link uses to accept or reject a
        /// frame.
        /// </summary>
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        /// <summary>
        /// A status information whose amount (1000, 00 00 00 00 10 00) holds a DLE.
        /// </summary>
        private static readonly byte[] StatusData = { 0x27, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x10, 0x00 };

        /// <summary>
        /// A new GUID per test instance keeps the pseudo-terminal links of different tests apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "zvt-com-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only PortPair sets this, so it stays null in the TCP tests.
        /// </summary>
        private Process _socat;

        public void Dispose()
        {
            if (_socat != null)
            {
                // Killing and waiting first removes socat's pseudo-terminal links before the
                // folder is deleted.
                _socat.Kill();
                _socat.WaitForExit();
            }
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Builds a fresh status APDU (0x04 0x0F) with StatusData as its data, so a sent copy can
        /// be compared with a newly built one.
        /// </summary>
        private static APDU Status()
        {
            var apdu = new APDU(0x04, 0x0F);
            apdu.SetDataBlock(StatusData);
            return apdu;
        }

        [Fact]
        public void TcpSendsTheBytesAndReadsTheReply()
        {
            // Port 0 lets the OS choose a free port, which the settings line reads back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var settings = new Settings { TransportProtocol = TransportProtocol.TcpIp, IpAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };

            var connection = new Connection(settings);
            // AcceptSocket runs after the Connection constructor on the same thread, so the
            // constructor must already have connected, or this call would block.
            using (Socket terminal = listener.AcceptSocket())
            {
                connection.SetTimeout(5000);
                Assert.True(connection.Send(Status()));
                // 3 header bytes plus 9 data bytes make 12. Over TCP, the APDU is expected to
                // arrive unframed, with no DLE, ETX or CRC.
                byte[] sent = new byte[3 + StatusData.Length];
                Assert.Equal(sent.Length, terminal.Receive(sent));
                Assert.Equal(Status().GetBytes(), sent);

                // 300 data bytes: an additional text of 296 characters after its LLL length.
                var reply = new List<byte> { 0x04, 0x0F, 0xFF, 0x2C, 0x01, 0x3C, 0xF2, 0xF9, 0xF6 };
                // The header 0xFF 0x2C 0x01 marks an extended length of 0x012C = 300, low byte
                // first. The tag 0x3C and the LLL bytes F2 F9 F6 (digits 2, 9, 6 in the low
                // nibbles) give 1 + 3 + 296 = 300.
                reply.AddRange(Enumerable.Repeat((byte)'A', 296));
                terminal.Send(reply.ToArray());

                ResponseAPDU response = connection.Receive();
                Assert.Equal(CommandType.StatusInformation, response.CommandType);
                Assert.Equal(new string('A', 296), response.GetResultString("AdditionalText"));
            }
            connection.Close();
            listener.Stop();
        }

        [Fact]
        public async Task TcpReplyCutShortThrowsInsteadOfWaiting()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var settings = new Settings { TransportProtocol = TransportProtocol.TcpIp, IpAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            // Five data bytes announced, two sent.
            byte[] cut = { 0x04, 0x0F, 0x05, 0x27, 0x00 };

            var connection = new Connection(settings);
            using (Socket terminal = listener.AcceptSocket())
            {
                // With 300 ms, Receive gets 2 of the 5 announced bytes and then times out with an
                // IOException.
                connection.SetTimeout(300);
                terminal.Send(cut);
                // WaitAsync bounds the test at 10 s, so a Receive that hangs fails with a
                // TimeoutException instead of blocking the run.
                await Assert.ThrowsAsync<IOException>(() => Task.Run(() => connection.Receive()).WaitAsync(TimeSpan.FromSeconds(10)));
            }

            connection = new Connection(settings);
            using (Socket terminal = listener.AcceptSocket())
            {
                connection.SetTimeout(5000);
                terminal.Send(cut);
                // Closing the socket makes the read return end of stream long before the 5 s
                // timeout, which gives EndOfStreamException instead.
                terminal.Close();
                await Assert.ThrowsAsync<EndOfStreamException>(() => Task.Run(() => connection.Receive()).WaitAsync(TimeSpan.FromSeconds(10)));
            }
            listener.Stop();
        }

        /// <summary>
        /// Starts socat with two linked pseudo-terminals and gives their paths.
        /// </summary>
        private (string, string) PortPair()
        {
            // socat is started with raw mode and echo off, so bytes pass between the two links
            // unchanged and are not echoed back.
            Directory.CreateDirectory(_folder);
            string a = Path.Combine(_folder, "a"), b = Path.Combine(_folder, "b");
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");

            // Polls up to 100 × 50 ms = 5 s for both links to appear, and returns the paths even
            // if they never do.
            for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++)
                Thread.Sleep(50);

            return (a, b);
        }

        private static Settings Com(string port) => new Settings { TransportProtocol = TransportProtocol.Com, ComPort = port, Baudrate = 9600, Parity = 0, Databits = 8, Stopbits = 1 };

        [Fact]
        public async Task ComSendsAFrameThatIsReceivedAndAcknowledged()
        {
            (string a, string b) = PortPair();
            // Both ends run a Connection, so the receiver's acknowledgement is what ends the
            // sender's Send.
            var sender = new Connection(Com(a));
            var receiver = new Connection(Com(b));

            // Send runs on another task because it waits for the acknowledgement that Receive
            // sends on this thread.
            Task<bool> send = Task.Run(() => sender.Send(Status()));
            ResponseAPDU response = receiver.Receive();

            Assert.True(await send);
            Assert.Equal(CommandType.StatusInformation, response.CommandType);
            // Skip(3) drops the result-code tag 0x27, its value 0x00 and the amount tag 0x04,
            // which leaves the six amount bytes. Their 0x10 had to survive DLE handling.
            Assert.Equal(StatusData.Skip(3), response.Bitmaps["Amount"].Data);
            Assert.Equal(0, response.GetResultInt("ResultCode"));
            sender.Close();
            receiver.Close();
        }

        /// <summary>
        /// Reads one frame up to DLE ETX and its two CRC bytes (the data holds no DLE ETX).
        /// </summary>
        private static byte[] ReadFrame(SerialPort port)
        {
            // Reads one byte at a time until the fourth and third bytes from the end are DLE ETX,
            // so the last two are the CRC. The Count < 4 check keeps the index from going
            // negative. The DLE in the amount is not followed by 0x03, so it cannot end the loop
            // early.
            var frame = new List<byte>();
            while (frame.Count < 4 || frame[frame.Count - 4] != 0x10 || frame[frame.Count - 3] != 0x03)
                frame.Add((byte)port.ReadByte());
            return frame.ToArray();
        }

        [Fact]
        public async Task ComAnswersBadFramesWithNakAndGivesUpAfterThree()
        {
            (string a, string b) = PortPair();
            using (var terminal = new SerialPort(a, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 5000 })
            {
                terminal.Open();

                // A good frame, as the connection frames it.
                var connection = new Connection(Com(b));
                Task<bool> send = Task.Run(() => connection.Send(Status()));
                byte[] good = ReadFrame(terminal);
                // Without this ACK, Send would not return true and the frame would not count as
                // delivered.
                terminal.Write(new[] { ACK }, 0, 1);
                Assert.True(await send);

                byte[] bad = (byte[])good.Clone();
                // Inverting every bit of the last CRC byte makes the checksum fail while the frame
                // layout stays intact.
                bad[bad.Length - 1] ^= 0xFF;

                Task<ResponseAPDU> receive = Task.Run(() => connection.Receive());
                terminal.Write(bad, 0, bad.Length);
                // The connection answers the corrupt frame with NAK and keeps waiting inside the
                // same Receive call.
                Assert.Equal(NAK, (byte)terminal.ReadByte());
                // A byte after the frame is trimmed, and the frame keeps both CRC bytes.
                byte[] goodWithTrailer = good.Append((byte)0x00).ToArray();
                terminal.Write(goodWithTrailer, 0, goodWithTrailer.Length);
                Assert.Equal(ACK, (byte)terminal.ReadByte());
                Assert.Equal(StatusData.Skip(3), (await receive).Bitmaps["Amount"].Data);
                connection.Close();

                // A fresh connection starts with no bad frames counted.
                connection = new Connection(Com(b));
                receive = Task.Run(() => connection.Receive());
                for (int i = 0; i < 3; i++)
                {
                    terminal.Write(bad, 0, bad.Length);
                    Assert.Equal(NAK, (byte)terminal.ReadByte());
                }
                // After the third NAK, Receive gives up. Only some exception is required, not a
                // particular type.
                await Assert.ThrowsAnyAsync<Exception>(() => receive);
            }
        }
    }
}
