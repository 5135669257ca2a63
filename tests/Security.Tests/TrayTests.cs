using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Styx.Token.UserManager;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The tray program's jobs (T1-T5), through Main as the program joins it.
    /// </summary>
    public class TrayTests : IClassFixture<Tray>
    {
        private readonly Tray tray;

        public TrayTests(Tray tray)
        {
            this.tray = tray;
        }

        private static string Serial
        {
            get { return Tray.Slots[0].TokenSerial; }
        }

        [Fact]
        public void T01_StartShowsTokensWithoutLicence()
        {
            Assert.Matches("^[0-9a-f]{16}$", Serial);
            Assert.Equal(new[] { "eToken: " + Serial, "eToken: UNRECOGNIZED", "-", "Выход" }, Tray.MenuTexts());
            Assert.True(Tray.SameImage(Resource.stateNoLic, Tray.TrayIcon.ContextMenuStrip.Items[0].Image));
            Assert.True(Tray.SameIcon(Resource.tknNoLic, Tray.TrayIcon.Icon));
            string log = Tray.LogText();
            Assert.Contains("'\\K1PK112.dll' not found", log);
            Assert.Contains("'\\eps2003csp11.dll' not found", log);
            Assert.Contains("Styx_SetAFRL : 80090010", log);
            Assert.False(Tray.Slots[0].m_bAFRL);
        }
    }
}
