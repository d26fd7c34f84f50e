/*
 * Base type for the byte frames exchanged with the terminal. Each frame has a two-byte control
 * field (class and instruction), a length and a data block. Subclasses fill DataBlock in an
 * overridden Build and then call this Build. This Build measures the block, writes the header and
 * copies the data into FinalAPDU, and GetBytes runs Build and returns that array. ResponseAPDU
 * uses the same fields in the other direction, filling them from received bytes.
 */
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public class APDU
    {
        public bool UseCompletionTimeoutForReceive = false;

        protected byte[] ControlField = new byte[2];
        protected int Length;
        protected List<byte> DataBlock = new List<byte>();
        protected byte[] FinalAPDU;
        public CommandType FinalResponse = CommandType.Completion;

        public APDU() { }


        public APDU(List<byte> controlField)
        {
            ControlField = controlField.ToArray();
        }

        public APDU(byte class_, byte instr_)
        {
            SetClass(class_);
            SetInstr(instr_);
        }

        public void SetClass(byte class_)
        {
            ControlField[0] = class_;
        }

        public byte GetClass()
        {
            return ControlField[0];
        }

        public void SetInstr(byte instr_)
        {
            ControlField[1] = instr_;
        }

        public byte GetInstr()
        {
            return ControlField[1];
        }

        public void SetControlField(byte class_, byte instr_)
        {
            SetClass(class_);
            SetInstr(instr_);
        }

        /// <summary>
        /// Replaces the array outright, so a list shorter than two bytes makes later SetClass,
        /// SetInstr or Build calls throw.
        /// </summary>
        public void SetControlField(List<byte> controlField)
        {
            ControlField = controlField.ToArray();
        }

        protected void SetLength(byte length)
        {
            Length = length;
        }

        protected void SetLength(int length)
        {
            Length = length;
        }

        public void SetDataBlock(byte[] datablock)
        {
            DataBlock = new List<byte>(datablock);
        }

        protected virtual bool Build()
        {
            Length = DataBlock.Count();

            int maxLength = GetMaxLength();
            if (Length > maxLength)
            {
                throw new Exception(string.Format("APDU length of {0} bytes is higher than the maximum APDU length of {1} bytes.", Length, maxLength));
            }

            int headerLength = 0;

            // Lengths up to 254 fit in the single length byte, and 255 goes to the extended form
            // because 0xFF is the marker ResponseAPDU.ProcessLength looks for. Example: 10 data
            // bytes give a 13-byte frame with byte 2 = 10.
            if (Length < 255)
            {
                headerLength = 3;
            }
            else
            {
                headerLength = 5;
            }

            FinalAPDU = new byte[headerLength + Length];

            FinalAPDU[0] = ControlField[0];
            FinalAPDU[1] = ControlField[1];

            if (Length < 255)
            {
                FinalAPDU[2] = Convert.ToByte(Length);
            }
            else
            {
                // Extended form: 0xFF, then two length bytes, which is why GetMaxLength caps data
                // at 65535; 300 data bytes give a 305-byte frame.
                byte[] lengthBytes = Utilities.GetBytesLSBFirst(Length);
                FinalAPDU[2] = 0xFF;
                FinalAPDU[3] = lengthBytes[0];
                FinalAPDU[4] = lengthBytes[1];
            }

            for (int i = 0; i < Length; i++)
                FinalAPDU[headerLength + i] = DataBlock[i];

            return true;
        }

        public byte[] GetBytes()
        {
            // Build's return value is ignored, so when a subclass Build returns false FinalAPDU
            // keeps its previous value, which is null on a fresh object.
            Build();
            return FinalAPDU;
        }

        public static int GetMaxLength()
        {
            return 65535;
        }

    }
}
