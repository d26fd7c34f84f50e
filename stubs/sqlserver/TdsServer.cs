// Stand-in for SQL Server, which these machines lack: it speaks as much TDS 7.4 on a loopback port
// as System.Data.SqlClient needs for SQL.Executer.RunQuery. It accepts one user and password,
// answers each PRINT '...' of a batch with an INFO message and executes no SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        private const byte PacketSqlBatch = 0x01;
        private const byte PacketReply = 0x04;
        private const byte PacketLogin7 = 0x10;
        private const byte PacketPreLogin = 0x12;
        private const byte StatusEndOfMessage = 0x01;
        private const int HeaderSize = 8;
        private const int MaxPacketSize = 4096;

        private const byte TokenError = 0xAA;
        private const byte TokenInfo = 0xAB;
        private const byte TokenLoginAck = 0xAD;
        private const byte TokenDone = 0xFD;
        private const ushort DoneError = 0x0002;
        private const string ServerName = "sqlserver-stand-in";

        private static readonly Regex PrintStatement = new Regex(@"\bPRINT\s+N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);

        private readonly TcpListener _listener;
        private readonly string _user;
        private readonly string _password;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Port 0 takes a free one.
        /// </summary>
        public TdsServer(int port, string user, string password)
        {
            _user = user;
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (ReadMessage(stream, out byte type, out byte[] data))
                    {
                        // Only prelogin, login and SQL batch messages get an answer; any other
                        // packet type, such as an RPC request or an attention, is read and left
                        // unanswered, whereas SQL Server replies to both.
                        switch (type)
                        {
                            case PacketPreLogin:
                                WriteMessage(stream, PreLoginResponse());
                                break;
                            case PacketLogin7:
                                WriteMessage(stream, LoginResponse(data));
                                break;
                            case PacketSqlBatch:
                                WriteMessage(stream, BatchResponse(data));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Reads packets up to the one marked end of message and joins their data.
        /// </summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] data)
        {
            var message = new List<byte>();
            byte[] header = new byte[HeaderSize];
            type = 0;

            do
            {
                if (!ReadExactly(stream, header))
                {
                    data = null;
                    return false;
                }

                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - HeaderSize];
                if (!ReadExactly(stream, body))
                {
                    data = null;
                    return false;
                }

                message.AddRange(body);
            }
            while ((header[1] & StatusEndOfMessage) == 0);

            data = message.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                    return false;
                read += count;
            }

            return true;
        }

        private static void WriteMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;

            do
            {
                int size = Math.Min(MaxPacketSize - HeaderSize, data.Length - offset);
                bool last = offset + size == data.Length;
                int length = size + HeaderSize;

                var packet = new List<byte> { PacketReply, (byte)(last ? StatusEndOfMessage : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 };
                packet.AddRange(new ArraySegment<byte>(data, offset, size));
                stream.Write(packet.ToArray(), 0, packet.Count);

                offset += size;
            }
            while (offset < data.Length);

            stream.Flush();
        }

        /// <summary>
        /// VERSION, ENCRYPTION (not supported), INSTOPT and MARS, each as token, offset and length.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            var options = new (byte Token, byte[] Value)[]
            {
                (0x00, new byte[] { 16, 0, 0, 0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x04, new byte[] { 0x00 })
            };

            var head = new List<byte>();
            var values = new List<byte>();
            int offset = options.Length * 5 + 1;

            foreach (var option in options)
            {
                head.Add(option.Token);
                head.Add((byte)((offset + values.Count) >> 8));
                head.Add((byte)(offset + values.Count));
                head.Add(0);
                head.Add((byte)option.Value.Length);
                values.AddRange(option.Value);
            }

            head.Add(0xFF);
            head.AddRange(values);
            return head.ToArray();
        }

        private byte[] LoginResponse(byte[] login)
        {
            string user = ReadLoginText(login, 40, false);
            string password = ReadLoginText(login, 44, true);
            var reply = new TokenWriter();

            // Only the user name and password are compared; the database named in the login is
            // neither checked nor switched to, and no ENVCHANGE tokens follow, while SQL Server
            // reports the database, language and packet size it settles on.
            if (user != _user || password != _password)
            {
                reply.Message(TokenError, 18456, 14, "Login failed for user '" + user + "'.");
                reply.Done(DoneError);
                return reply.ToArray();
            }

            var ack = new TokenWriter();
            ack.Byte(1);
            ack.Bytes(0x74, 0x00, 0x00, 0x04);
            ack.BVarChar(ServerName);
            ack.Bytes(16, 0, 0, 0);

            reply.Byte(TokenLoginAck);
            reply.UShort(ack.Length);
            reply.Bytes(ack.ToArray());
            reply.Done(0);
            return reply.ToArray();
        }

        /// <summary>
        /// The offset and length in characters of a LOGIN7 text field; a password's bytes have
        /// their nibbles swapped and are XORed with A5, which is undone here.
        /// </summary>
        private static string ReadLoginText(byte[] login, int field, bool obfuscated)
        {
            int offset = login[field] | login[field + 1] << 8;
            int length = (login[field + 2] | login[field + 3] << 8) * 2;
            byte[] text = new byte[length];

            for (int i = 0; i < length; i++)
            {
                byte b = login[offset + i];
                if (obfuscated)
                {
                    b ^= 0xA5;
                    b = (byte)(b << 4 | b >> 4);
                }
                text[i] = b;
            }

            return Encoding.Unicode.GetString(text);
        }

        /// <summary>
        /// One INFO message for each PRINT '...' of the batch text, which follows ALL_HEADERS.
        /// </summary>
        private static byte[] BatchResponse(byte[] batch)
        {
            int headersLength = BitConverter.ToInt32(batch, 0);
            string text = Encoding.Unicode.GetString(batch, headersLength, batch.Length - headersLength);
            var reply = new TokenWriter();

            foreach (Match print in PrintStatement.Matches(text))
                reply.Message(TokenInfo, 0, 0, print.Groups[1].Value.Replace("''", "'"));

            // Every batch ends with a DONE of status 0 and no row count, so even invalid SQL
            // succeeds here, where SQL Server would answer with an ERROR token and an error
            // status.
            reply.Done(0);
            return reply.ToArray();
        }

        /// <summary>
        /// Token stream bytes, little endian as TDS has them.
        /// </summary>
        private class TokenWriter
        {
            private readonly List<byte> _bytes = new List<byte>();

            public int Length => _bytes.Count;

            public byte[] ToArray() => _bytes.ToArray();

            public void Byte(byte value) => _bytes.Add(value);

            public void Bytes(params byte[] values) => _bytes.AddRange(values);

            public void UShort(int value) => _bytes.AddRange(BitConverter.GetBytes((ushort)value));

            public void Int(int value) => _bytes.AddRange(BitConverter.GetBytes(value));

            public void BVarChar(string text)
            {
                Byte((byte)text.Length);
                Bytes(Encoding.Unicode.GetBytes(text));
            }

            /// <summary>
            /// An ERROR or INFO token: number, state, class, text, server, procedure, line.
            /// </summary>
            public void Message(byte token, int number, byte severity, string text)
            {
                var body = new TokenWriter();
                body.Int(number);
                body.Byte(1);
                body.Byte(severity);
                body.UShort(text.Length);
                body.Bytes(Encoding.Unicode.GetBytes(text));
                body.BVarChar(ServerName);
                body.BVarChar(string.Empty);
                body.Int(1);

                Byte(token);
                UShort(body.Length);
                Bytes(body.ToArray());
            }

            public void Done(ushort status)
            {
                Byte(TokenDone);
                UShort(status);
                UShort(0);
                Bytes(new byte[8]);
            }
        }
    }
}
