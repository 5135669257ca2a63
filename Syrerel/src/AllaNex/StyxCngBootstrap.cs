/*
 * Loads a fixed list of native DLLs into the process once per process, trying the Windows system
 * directory, then the application base directory, then the directory of the executing assembly.
 * Every candidate that exists is loaded, not just the first one found. Any error is swallowed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace AllaNex
{
    public static class StyxCngBootstrap
    {
        /// <summary>
        /// Set to 1 by the first caller and never reset, so later calls return at once even if the
        /// first load attempt failed.
        /// </summary>
        private static int _flag;

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public static void EnsureStyxExtLoadedBeforeCng()
        {
            // The swap from 0 to 1 succeeds for exactly one thread. Any concurrent or later caller
            // sees a nonzero old value and skips the loading.
            if (Interlocked.CompareExchange(ref _flag, 1, 0) != 0)
                return;

            try
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);

                // System-directory copies come before application copies. The last entry falls
                // back to the base directory when the assembly location has no directory part.
                string[] candidates =
                {
                    Path.Combine(systemDirectory, "StyxCpB.dll"),
                    Path.Combine(systemDirectory, "StyxCpN.dll"),
                    Path.Combine(systemDirectory, "styxext.dll"),
                    Path.Combine(systemDirectory, "StyxExt.dll"),
                    Path.Combine(baseDirectory, "StyxCpB.dll"),
                    Path.Combine(baseDirectory, "StyxCpN.dll"),
                    Path.Combine(baseDirectory, "styxext.dll"),
                    Path.Combine(baseDirectory, "StyxExt.dll"),
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? baseDirectory, "styxext.dll")
                };

                foreach (string candidate in candidates)
                {
                    if (string.IsNullOrEmpty(candidate) || !File.Exists(candidate))
                        continue;

                    // The returned handle is ignored, so a file that exists but fails to load does
                    // not stop the remaining candidates.
                    LoadLibrary(candidate);
                }
            }
            catch
            {
            }
        }
    }
}
