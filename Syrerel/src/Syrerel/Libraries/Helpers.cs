using System;
using System.Configuration;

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

        /// <summary>
        /// The key that protects key files, as 32 hex digits: the KeyFileFingerPrint app setting,
        /// or the built-in key where that setting is absent.
        /// </summary>
        public static String KeyFileFingerPrint()
        {
            return ConfigurationManager.AppSettings["KeyFileFingerPrint"] ?? "AABBCC11223344556677889900CCBBAA";
        }

        /// <summary>
        /// Throws unless a card's reply holds at least dataLength bytes followed by status 90 00.
        /// </summary>
        public static void CheckCardReply(byte[] reply, int replyLength, int dataLength)
        {
            if (replyLength < dataLength + 2 || reply[replyLength - 2] != 0x90 || reply[replyLength - 1] != 0x00)
                throw new Exception("Card error: " + (replyLength >= 2 ? BitConverter.ToString(reply, replyLength - 2, 2) : "no reply"));
        }
    }
}
