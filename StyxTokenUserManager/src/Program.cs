/*
 * Entry point: runs the Main form on a single-threaded apartment thread, which WinForms and the
 * clipboard require.
 */
using System;
using System.Windows.Forms;

namespace Styx.Token.UserManager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Main());
        }
    }
}
