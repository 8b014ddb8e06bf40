namespace ZennoRix.Tools
{
    using System;
    using System.Net;

    public class Convertor
    {
        /// <summary>
        /// Reads four bytes in little-endian order: the bytes 0x04, 0x03, 0x02, 0x01 at index give
        /// 0x01020304.
        /// </summary>
        public static UInt32 ToUInt32(byte[] bytes, int index)
        {
            uint result = bytes[index];
            result += (uint)(bytes[index + 1] << 8);
            result += (uint)(bytes[index + 2] << 16);
            result += (uint)(bytes[index + 3] << 24);

            return result;
        }

        /// <summary>
        /// Reads two bytes in little-endian order: the bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        public static UInt16 ToUInt16(byte[] bytes, int index)
        {
            int result = bytes[index];
            result += bytes[index + 1] << 8;

            return (UInt16)result;
        }

        public static void UInt32ToArray(UInt32 aVal, byte[] bytes, int index)
        {
            bytes[index] = (byte)(aVal);
            bytes[index + 1] = (byte)(aVal >> 8);
            bytes[index + 2] = (byte)(aVal >> 16);
            bytes[index + 3] = (byte)(aVal >> 24);
        }

        /// <summary>
        /// Uses the same layout as UInt32ToArray. Each cast keeps only the low 8 bits of the
        /// shifted value, so -1 writes four 0xFF bytes.
        /// </summary>
        public static void Int32ToArray(int aVal, byte[] bytes, int index)
        {
            bytes[index] = (byte)(aVal);
            bytes[index + 1] = (byte)(aVal >> 8);
            bytes[index + 2] = (byte)(aVal >> 16);
            bytes[index + 3] = (byte)(aVal >> 24);
        }


        public static void UInt16ToArray(UInt16 aVal, byte[] bytes, int index)
        {
            bytes[index] = (byte)(aVal);
            bytes[index + 1] = (byte)(aVal >> 8);
        }

        /// <summary>
        /// The byte order follows BitConverter, which depends on the machine's endianness, unlike
        /// the fixed little-endian helpers above.
        /// </summary>
        public static void FloatToArray(float aVal, byte[] bytes, int index)
        {
            Array.Copy(BitConverter.GetBytes(aVal), 0, bytes, index, 4);
        }

        public static string UIntIPToString(uint ip)
        {
            // The lowest byte is printed first, matching the layout IPAddress.Address yields, so a
            // value from StringToUIntIp round-trips: 0x04030201 prints as 1.2.3.4.
            return (ip & 0xFF)
                    + "." + ((ip >> 8) & 0xFF)
                    + "." + ((ip >> 16) & 0xFF)
                    + "." + ((ip >> 24) & 0xFF);
        }

        public static uint StringToUIntIp(string ip)
        {
            try
            {
                // Any parse failure, null included, yields 0, which cannot be told apart from
                // 0.0.0.0.
                return (uint)IPAddress.Parse(ip).Address;
            }
            catch
            {
                return 0;
            }
        }

        public static uint IPAddressToUIntIp(IPAddress ip)
        {
            try
            {
                return (uint)ip.Address;
            }
            catch
            {
                return 0;
            }
        }

        public static IPAddress LongToIPAddr(long addr, bool needReverse)
        {
            try
            {
                string ipString;
                if (needReverse)
                {
                    ipString = String.Format("{0}.{1}.{2}.{3}",
                    (addr >> 24) & 0xFF,
                    (addr >> 16) & 0xFF,
                    (addr >> 8) & 0xFF,
                    (addr >> 0) & 0xFF);
                }
                else
                {
                    ipString = String.Format("{3}.{2}.{1}.{0}",
                    (addr >> 24) & 0xFF,
                    (addr >> 16) & 0xFF,
                    (addr >> 8) & 0xFF,
                    (addr >> 0) & 0xFF);
                }

                IPAddress address;
                // The masks ignore any bits above the low 32.
                return IPAddress.TryParse(ipString, out address) ? address : new IPAddress(0);
            }
            catch
            {
                return new IPAddress(0);
            }
        }
    }
}
