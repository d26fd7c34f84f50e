/*
 * Builds a request with control field 0x06 0x00 from terminal settings: password, one
 * configuration byte, the currency bytes and a TLV container. Init derives the currency, the
 * configuration bits and the TLV entries from the settings, and the constructor then sets the
 * password. Build requires the password and writes the four parts in that order ahead of
 * APDU.Build's header.
 */
using System.Collections.Generic;
using System.Text;
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    class RegistrationAPDU : APDU
    {
        List<byte> Password;
        byte ConfigByte;
        /// <summary>
        /// Init overwrites this from the settings' hex string.
        /// </summary>
        List<byte> CC = new() { 0x09, 0x78 };	// EUR = 978 follows ISO 4217 https://en.wikipedia.org/wiki/ISO_4217
        public TLVContainer TLVContainer = new(); // for sending tlv objects

        public RegistrationAPDU(Settings settings)
        {
            Init(settings);
            SetPassword(settings.Password);
        }

        void Init(Settings settings)
        {
            SetControlField();

            SetCurrencyCode(settings.CurrencyCode);                                             // Set currency code from the settings
            // The intermediate-status flag comes from IntermediateStatusWindow's settings, not
            // from the settings argument.
            SetConfigByte(settings.PrintOnPos, IntermediateStatus.IntermediateStatusWindow.settings.ShowIntermediateStatus);  // Set config based on the settings passed
            TLVSetAllowedCommands(settings.PrintOnPos);                                         // Adds support for printing on POS

            TLVSetTerminalSpecific(settings.TerminalType);
        }

        private void TLVSetAllowedCommands(bool printOnPos)
        {
            byte[] tlvAllowedCommands = { 0x26 };
            byte[] tlvAllowedPrint = { 0x0A };
            byte[] tlvAllowedPrintValues = { 0x06, 0xD3 };

            TLVPrimitiveDataObject printPrimitive = new TLVPrimitiveDataObject(tlvAllowedPrint, tlvAllowedPrintValues);

            // The 0x26 constructed object is added on every registration and goes out empty when
            // printOnPos is false. Its child carries 06 D3, the control field ResponseAPDU maps to
            // PrintTextblock.
            TLVConstructedDataObject allowedCommands = new TLVConstructedDataObject(tlvAllowedCommands);

            if (printOnPos)
            {
                allowedCommands.Add(printPrimitive);
            }

            TLVContainer.Add(allowedCommands);
        }

        private void TLVSetTerminalSpecific(TerminalType terminalType)
        {
            if (terminalType == TerminalType.Pritator)
            {
                TLVContainer.AddPrimitive("1A", "1000")
                            .AddPrimitive("1F35", "00000000");
            }
        }

        private void SetControlField()
        {
            SetClass(0x06);
            SetInstr(0x00);
        }

        private void SetConfigByte(bool printOnPos, bool intermediateStatus)
        {
            // Bits are combined with OR: with both flags set the byte is 0b00110000 | 0b00001000 |
            // 0b10000110 = 0b10111110 (0xBE).
            ConfigByte = 0b00110000;

            if (intermediateStatus)
            {
                ConfigByte |= 0b00001000;
            }
            if (printOnPos)
            {
                ConfigByte |= 0b10000110;
            }
        }
        public void SetConfigByte(byte config)
        {
            ConfigByte = config;
        }
        private void SetCurrencyCode(string currencyCode)
        {
            CC = Utilities.HexStringToBytes(currencyCode);
        }
        public void SetPassword(byte[] password)
        {
            Password = new(password);
        }

        public void SetPassword(List<byte> password)
        {
            // Stores the caller's list itself, so later changes to it appear in the next Build;
            // the byte-array overload copies instead.
            Password = password;
        }

        public void SetPassword(string password)
        {
            Password = Utilities.HexStringToBytes(password);

        }

        protected override bool Build()
        {
            // Without a password nothing is appended and FinalAPDU is not built, so GetBytes
            // returns whatever it held before.
            if (Password == null)
            {
                return false;
            }

            DataBlock.AddRange(Password);
            DataBlock.Add(ConfigByte);
            DataBlock.AddRange(CC);
            DataBlock.AddRange(TLVContainer.GetBytes());

            base.Build();

            return true;
        }
    }
}
