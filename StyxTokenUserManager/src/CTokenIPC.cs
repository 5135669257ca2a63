using System;
using Styx.Token.UserManager;

namespace Styx.Token.Interfaces
{
    /// <summary>
    /// The object the IPC server exposes; each call is handed to the tray program's handler.
    /// </summary>
    public class CTokenIPC : MarshalByRefObject
    {
        public uint WriteKeyPair(bool bIsLocalMachine, uint dwProvType, uint dwKeySpec, string szContName, string szProvName, string szCertB64)
        {
            return TokenIpcFuncHandler.WriteKeyPair(bIsLocalMachine, dwProvType, dwKeySpec, szContName, szProvName, szCertB64);
        }
    }
}

namespace Styx.Token.UserManager
{
    public static class TokenIpcFuncHandler
    {
        public delegate uint WriteKeyPairDelegate(bool bIsLocalMachine, uint dwProvType, uint dwKeySpec, string szContName, string szProvName, string szCertB64);

        public static event WriteKeyPairDelegate WriteKeyPairEvent;

        /// <summary>
        /// NTE_NOT_FOUND (0x80090011) when no handler has subscribed.
        /// </summary>
        internal static uint WriteKeyPair(bool bIsLocalMachine, uint dwProvType, uint dwKeySpec, string szContName, string szProvName, string szCertB64)
        {
            WriteKeyPairDelegate handler = WriteKeyPairEvent;
            if (handler == null)
                return 0x80090011;
            return handler(bIsLocalMachine, dwProvType, dwKeySpec, szContName, szProvName, szCertB64);
        }
    }
}
