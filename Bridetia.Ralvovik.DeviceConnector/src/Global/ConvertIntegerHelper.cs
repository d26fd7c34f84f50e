using System;
using System.Buffers.Binary;

namespace Bridetia.Ralvovik.DeviceConnector.Global
{
    public static class ConvertIntegerHelper
    {
        /// <summary>
        /// The bytes of value, most significant first; trimLeadingZeros drops the leading zero
        /// bytes but keeps at least one, so 300 gives 01 2C.
        /// </summary>
        public static byte[] GetBigEndianBytes(int value, bool trimLeadingZeros)
        {
            byte[] bytes = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);

            int start = 0;
            while (trimLeadingZeros && start < bytes.Length - 1 && bytes[start] == 0)
                start++;

            return bytes[start..];
        }
    }
}
