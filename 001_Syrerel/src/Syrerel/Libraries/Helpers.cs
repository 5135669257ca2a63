using System;

namespace Syrerel.Libraries
{
    public static class Helpers
    {
        /// <summary>
        /// Two hex characters to a byte, upper or lower case: "0AFF" gives {0x0A, 0xFF}.
        /// </summary>
        public static byte[] HexToByteArray(String hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static void SetBytes(int value, byte[] buffer, int index)
        {
            buffer[index] = (byte)value;
        }
    }
}
