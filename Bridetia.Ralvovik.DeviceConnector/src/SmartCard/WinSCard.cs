/*
 * Reads a card number from a smart card reader through the Windows smart card API in WinScard.dll.
 * GetCardNo opens a system-scope context, connects to the named reader in shared mode, sends one
 * fixed command and turns the reply, less its last two bytes, into an uppercase hex string. The
 * card is disconnected only if it was connected, and the context is released only if it was
 * established. Null is returned when any of the three API calls does not return 0.
 */
using System;
using System.Runtime.InteropServices;

namespace Bridetia.Ralvovik.DeviceConnector.SmartCard
{
    public class WinSCard
    {
        /// <summary>
        /// Of these values GetCardNo passes only SCARD_SCOPE_SYSTEM, SCARD_SHARE_SHARED,
        /// SCARD_PROTOCOL_T1 and SCARD_EJECT_CARD to the API.
        /// </summary>
        public const uint SCARD_SCOPE_USER = 0;
        public const uint SCARD_SCOPE_TERMINAL = 1;
        public const uint SCARD_SCOPE_SYSTEM = 2;
        public const uint SCARD_SHARE_EXCLUSIVE = 0x0001;
        public const uint SCARD_SHARE_SHARED = 0x0002;
        public const uint SCARD_SHARE_DIRECT = 0x0003;
        public const uint SCARD_PROTOCOL_T0 = 0x0001;
        public const uint SCARD_PROTOCOL_T1 = 0x0002;
        public const int SCARD_LEAVE_CARD = 0;
        public const int SCARD_RESET_CARD = 1;
        public const int SCARD_UNPOWER_CARD = 2;
        public const int SCARD_EJECT_CARD = 3;

        [DllImport("WinScard.dll", SetLastError = false)]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr notUsed1, IntPtr notUsed2, out IntPtr phContext);

        [DllImport("WinScard.dll", SetLastError = false)]
        private static extern int SCardReleaseContext(IntPtr phContext);

        [DllImport("WinScard.dll", SetLastError = false)]
        private static extern int SCardConnect(IntPtr hContext, string cReaderName, uint dwShareMode, uint dwPrefProtocol, ref IntPtr phCard, ref IntPtr ActiveProtocol);

        [DllImport("WinScard.dll", SetLastError = false)]
        private static extern int SCardDisconnect(IntPtr hCard, int Disposition);

        [DllImport("WinScard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi, SetLastError = false)]
        private static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        /// <summary>
        /// SendBuff is passed by reference to its first element so the array's address reaches the
        /// API; RecvBuffLen goes in as the buffer capacity and comes back as the number of bytes
        /// received.
        /// </summary>
        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendRequest, ref byte SendBuff, uint SendBuffLen, ref SCARD_IO_REQUEST pioRecvRequest, byte[] RecvBuff, ref uint RecvBuffLen);

        public string GetCardNo(string readerName)
        {
            string result = null;
            IntPtr context = IntPtr.Zero;
            IntPtr card = IntPtr.Zero;
            IntPtr activeProtocol = IntPtr.Zero;

            if (SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context) == 0)
            {
                // The card is opened in shared mode with T1 as the preferred protocol, and the
                // protocol negotiated is passed on to the transmit call.
                if (SCardConnect(context, readerName, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T1, ref card, ref activeProtocol) == 0)
                {
                    SCARD_IO_REQUEST pioSendRequest;
                    // The request header carries the negotiated protocol and its own size, 8 bytes
                    // for the two uint fields.
                    pioSendRequest.dwProtocol = (uint)activeProtocol;
                    pioSendRequest.cbPciLength = (uint)Marshal.SizeOf(typeof(SCARD_IO_REQUEST));

                    byte[] sendBuff = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
                    uint sendBuffLen = (uint)sendBuff.Length;

                    byte[] receiveBuff = new byte[33];
                    uint receiveBuffLen = (uint)receiveBuff.Length;

                    // The same header is passed as the receive request. For example, if 9 of the
                    // 33 bytes come back, the first 7 become a 14-character hex string.
                    if (SCardTransmit(card, ref pioSendRequest, ref sendBuff[0], sendBuffLen, ref pioSendRequest, receiveBuff, ref receiveBuffLen) == 0)
                    {
                        // The card number is the hex of the receiveBuffLen bytes that came back,
                        // less the closing status word.
                        result = ConvertBytesToHex(receiveBuff[..((int)receiveBuffLen - 2)]).Trim();
                    }

                    // The card is disconnected whether or not the transmit succeeded.
                    SCardDisconnect(card, SCARD_EJECT_CARD);
                }

                SCardReleaseContext(context);
            }

            return result;
        }

        /// <summary>
        /// Each byte becomes two base-16 digits, zero-padded, and the whole string is upper-cased;
        /// for example {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        private static string ConvertBytesToHex(byte[] bytes)
        {
            string result = "";

            for (int i = 0; i < bytes.Length; i++)
            {
                result += Convert.ToString(bytes[i], 16).PadLeft(2, '0');
            }

            return result.ToUpper();
        }

        private struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }
    }
}
