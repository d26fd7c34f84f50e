/*
 * Exposes the terminal commands as flat methods that take plain values and return JSON strings.
 * Initialize must run first: it builds a Settings and stores it in the static Commands.settings,
 * which the command methods then use. Each command method forwards its arguments to a Commands
 * method and passes the returned Result through ConvertResultToJson. Several overloads differ only
 * in which optional arguments they set to null.
 */
using Bridetia.Ralvovik.DeviceConnector.Global;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public class Wrapper
    {
        public void Initialize(
            string ipAddress,
            int port,
            string comPort,
            int baudrate,
            int parity,
            int databits,
            int stopbits,
            int ackTimeout,
            int frameTimeout,
            string password,
            string currencyCode,
            bool printOnPos,
            string transportProtocol,
            string terminalType
        )
        {
            Settings settings = new Settings();

            settings.IpAddress = ipAddress;
            settings.Port = port;
            settings.ComPort = comPort;
            settings.Baudrate = baudrate;
            settings.Parity = parity;
            settings.Databits = databits;
            settings.Stopbits = stopbits;
            settings.AckTimeout = ackTimeout;
            settings.FrameTimeout = frameTimeout;
            settings.Password = password;
            settings.CurrencyCode = currencyCode;
            settings.PrintOnPos = printOnPos;

            // When a string does not convert, the property is not assigned and keeps the enum
            // default of the new Settings.
            if (EnumHelper.ConvertEnumByStringComparison(transportProtocol, out TransportProtocol transportProtocolEnum, TransportProtocol.TcpIp))
                settings.TransportProtocol = transportProtocolEnum;

            if (EnumHelper.ConvertEnumByStringComparison(terminalType, out TerminalType terminalTypeEnum, TerminalType.Default))
                settings.TerminalType = terminalTypeEnum;

            // Because this is static, the settings are shared by every Wrapper instance, and
            // calling Initialize again replaces them for all later calls.
            Commands.settings = settings;
        }

        public string Login()
        {
            Result result = Commands.Login();
            return ConvertResultToJson(result);
        }

        public string Logout()
        {
            Result result = Commands.Logoff();
            return ConvertResultToJson(result);
        }

        public string Debit(int amount)
        {
            // A plain debit passes null for both the card type preset and the additional data.
            return DebitWithAdd(amount, null, null);
        }

        public string DebitWithAdd(int amount, string cardTypePreset, string additionalData)
        {
            // These debits always send PaymentType.NONE, and DebitWithAdd sends no transaction id.
            Result result = Commands.Authorization(amount, PaymentType.NONE, cardTypePreset, additionalData, null);
            return ConvertResultToJson(result);
        }

        public string DebitWithAddAndId(int amount, string cardTypePreset, string additionalData, string transactionId)
        {
            Result result = Commands.Authorization(amount, PaymentType.NONE, cardTypePreset, additionalData, transactionId);
            return ConvertResultToJson(result);
        }

        public string Credit(int amount)
        {
            // A plain credit sends no additional data; like CreditWithAdd, it also sends no
            // transaction id.
            return CreditWithAdd(amount, null);
        }

        public string CreditWithAdd(int amount, string additionalData)
        {
            Result result = Commands.Refund(amount, additionalData, null);
            return ConvertResultToJson(result);
        }

        public string CreditWithAddAndId(int amount, string additionalData, string transactionId)
        {
            Result result = Commands.Refund(amount, additionalData, transactionId);
            return ConvertResultToJson(result);
        }

        public string Reversal(int receiptNumber)
        {
            // The receipt number picks the transaction to reverse; additional data and transaction
            // id are null here.
            Result result = Commands.Reversal(receiptNumber, null, null);
            return ConvertResultToJson(result);
        }

        public string ReversalWithAddAndId(int receiptNumber, string additionalData, string transactionId)
        {
            Result result = Commands.Reversal(receiptNumber, additionalData, transactionId);
            return ConvertResultToJson(result);
        }

        public string EndOfDay()
        {
            // Passes no transaction id; EndOfDayWithId supplies one.
            Result result = Commands.EndOfDay(null);
            return ConvertResultToJson(result);
        }

        public string EndOfDayWithId(string transactionId)
        {
            Result result = Commands.EndOfDay(transactionId);
            return ConvertResultToJson(result);
        }

        public string ScreenCapture(string base64, int fileType, int duration)
        {
            // ScreenCapture and ShowImage differ only in the final flag passed to DisplayImage,
            // which is true here.
            Result result = Commands.DisplayImage(base64, fileType, duration, true);
            return ConvertResultToJson(result);
        }

        public string ShowImage(string base64, int fileType, int duration)
        {
            Result result = Commands.DisplayImage(base64, fileType, duration, false);
            return ConvertResultToJson(result);
        }

        public string StopShowingImage()
        {
            // Stopping the display reuses DisplayImage with null data, file type 0 and duration 0.
            Result result = Commands.DisplayImage(null, 0, 0, false);
            return ConvertResultToJson(result);
        }

        private string ConvertResultToJson(Result result)
        {
            //handle special case bitmaps
            if (result.FinalStatusInformation != null)
            {
                // For each bitmap entry of the final status whose encoding is not TLV, Converted
                // is filled with its result string, so the JSON carries readable values. TLV
                // entries are left as they are. The Bitmaps entries are changed in place, and the
                // step is skipped when there is no final status.
                foreach (var tag in result.FinalStatusInformation.Bitmaps)
                {
                    if (tag.Value.Encoding != VarEncoding.TLV)
                        tag.Value.Converted = result.FinalStatusInformation.GetResultString(tag.Key);
                }
            }

            // Default serializer options are used, so the JsonInclude and JsonIgnore attributes on
            // Result and ReceiptLine decide which members appear.
            return System.Text.Json.JsonSerializer.Serialize(result);
        }
    }
}
