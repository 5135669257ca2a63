using System;
using System.Collections.Generic;

namespace StyxUtils
{
    public static class SxUtils
    {
        // Token types by the module names the tray program loads.
        private static readonly Dictionary<string, uint> m_moduleIds = new Dictionary<string, uint>()
        {
            {"iKey", 1},
            {"eToken", 2},
            {"ePass", 3}
        };

        /// <summary>
        /// 0 for a name that is not a module (the main thread's, for one).
        /// </summary>
        public static uint GetModuleIdByName(string name)
        {
            uint id;
            if (name != null && m_moduleIds.TryGetValue(name, out id))
                return id;
            return 0;
        }

        public static string GetModuleNameById(uint id)
        {
            foreach (KeyValuePair<string, uint> kv in m_moduleIds)
            {
                if (kv.Value == id)
                    return kv.Key;
            }
            return "";
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            return Syrerel.Libraries.Helpers.HexToByteArray(hex);
        }
    }
}
