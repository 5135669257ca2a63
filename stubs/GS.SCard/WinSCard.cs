// A stand-in for the GS.SCard smart card reader, written from its callers in Syrerel: a card
// that answers the BST and CBS signing commands with a GOST key of its own.
using System;
using Stubs;

namespace GS.SCard
{
    public class WinSCard
    {
        private const int SCARD_S_SUCCESS = 0;
        private const int SCARD_E_INSUFFICIENT_BUFFER = unchecked((int)0x80100008);

        private readonly GostKey key;
        private byte[] digest;

        /// <summary>
        /// privateKey is the card's GOST R 34.10-2001 key d (CryptoPro-A), 32 bytes big-endian.
        /// </summary>
        public WinSCard(byte[] privateKey)
        {
            key = new GostKey(privateKey);
        }

        /// <summary>
        /// False for a card whose PIN has not been verified: it answers every command with 69 82
        /// (security status not satisfied).
        /// </summary>
        public bool PinVerified { get; set; } = true;

        /// <summary>
        /// BST: 00 06 00 00 20 + digest stores the digest, 00 07 00 00 00 00 40 returns its
        /// signature. CBS: 80 03 00 00 20 + digest (byte order reversed) returns the signature.
        /// A signature answer is s||r followed by 90 00; an unknown command gets 6D 00.
        /// </summary>
        public int Transmit(byte[] sendBuffer, int sendLength, byte[] receiveBuffer, ref int receiveLength)
        {
            byte[] response;
            if (!PinVerified)
            {
                response = new byte[] { 0x69, 0x82 };
            }
            else if (IsCommand(sendBuffer, sendLength, 0x00, 0x06, 0x20))
            {
                digest = new byte[32];
                Array.Copy(sendBuffer, 5, digest, 0, 32);
                response = new byte[] { 0x90, 0x00 };
            }
            else if (sendLength == 7 && IsCommand(sendBuffer, 5, 0x00, 0x07, 0x00)
                && sendBuffer[5] == 0x00 && sendBuffer[6] == 0x40)
            {
                response = digest == null ? new byte[] { 0x69, 0x85 } : Answer(key.Sign(digest));
            }
            else if (IsCommand(sendBuffer, sendLength, 0x80, 0x03, 0x20))
            {
                byte[] reversed = new byte[32];
                Array.Copy(sendBuffer, 5, reversed, 0, 32);
                Array.Reverse(reversed);
                response = Answer(key.Sign(reversed));
            }
            else
            {
                response = new byte[] { 0x6D, 0x00 };
            }

            if (response.Length > receiveLength || response.Length > receiveBuffer.Length)
            {
                return SCARD_E_INSUFFICIENT_BUFFER;
            }
            Array.Copy(response, receiveBuffer, response.Length);
            receiveLength = response.Length;
            return SCARD_S_SUCCESS;
        }

        /// <summary>
        /// CLA, INS, P1 = P2 = 0, Lc, and exactly Lc data bytes after the header.
        /// </summary>
        private static bool IsCommand(byte[] apdu, int length, byte cla, byte ins, byte lc)
        {
            return apdu != null && length >= 5 && length == 5 + lc && apdu.Length >= length
                && apdu[0] == cla && apdu[1] == ins && apdu[2] == 0 && apdu[3] == 0 && apdu[4] == lc;
        }

        private static byte[] Answer(byte[] signature)
        {
            byte[] response = new byte[signature.Length + 2];
            Array.Copy(signature, response, signature.Length);
            response[signature.Length] = 0x90;
            response[signature.Length + 1] = 0x00;
            return response;
        }
    }
}
