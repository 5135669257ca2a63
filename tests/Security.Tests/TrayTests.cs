/*
 * Runs the tray program's token handling end to end through one shared Tray fixture. Tests fake
 * pulling or plugging the token by deleting or writing Tray.Flag, and set answers for login and
 * message dialogs before those dialogs open. They then wait on the program's log and check menu
 * texts, icons and slot fields. Pull and Plug both finish in WaitRefresh, so checks run against
 * the rebuilt menu. State carries between tests because the program keeps running, and a log
 * position taken before each action limits the waits and searches to that action's output.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Styx.Token.UserManager;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The tray program's jobs, through Main as the program joins it, in name order on one
    /// running program: T01-T05 here and the exit last, the licensed jobs in LicensedTests.cs.
    /// </summary>
    public partial class TrayTests : IClassFixture<Tray>
    {
        /// <summary>
        /// The single running program, shared by every test; used here for Call, Ui and UiThread.
        /// </summary>
        private readonly Tray tray;

        public TrayTests(Tray tray)
        {
            this.tray = tray;
        }

        private static string Serial
        {
            // Read fresh on each use, so it follows whatever slot 0 holds after the latest pull
            // and plug.
            get { return Tray.Slots[0].TokenSerial; }
        }

        [Fact]
        public void T01_StartShowsTokensWithoutLicence()
        {
            Assert.Matches("^[0-9a-f]{16}$", Serial);
            // Two slot entries: the token by its serial and a second slot with no readable serial,
            // then a separator and the exit item.
            Assert.Equal(new[] { "eToken: " + Serial, "eToken: UNRECOGNIZED", "-", "Выход" }, Tray.MenuTexts());
            Assert.True(Tray.SameImage(Resource.stateNoLic, Tray.TrayIcon.ContextMenuStrip.Items[0].Image));
            Assert.True(Tray.SameIcon(Resource.tknNoLic, Tray.TrayIcon.Icon));
            // The log must show both libraries as not found and the licence call failing, matching
            // the no-licence image and icon and m_bAFRL left false.
            string log = Tray.LogText();
            Assert.Contains("'\\K1PK112.dll' not found", log);
            Assert.Contains("'\\eps2003csp11.dll' not found", log);
            Assert.Contains("Styx_SetAFRL : 80090010", log);
            Assert.False(Tray.Slots[0].m_bAFRL);
        }

        /// <summary>
        /// Waits until Main has rebuilt the menu on its own thread and set the icon for count slots
        /// (the icon is set after the count is logged).
        /// </summary>
        private static void WaitRefresh(int from, int count)
        {
            // With count 0 this waits for "Count: 0", and with 2 for "Count: 2".
            string line = "main : m_slotDataList.Count: " + count;
            Tray.WaitLog(from, line);
            // The second wait starts at the count line, so a refresh line logged before that count
            // cannot end the wait early.
            Tray.WaitLog(Tray.LogText().IndexOf(line, from, StringComparison.Ordinal), "refreshMenuItem Exit");
        }

        /// <summary>
        /// Pulls the token and waits until Main has dropped it.
        /// </summary>
        private static void Pull()
        {
            // The position is taken before the flag goes, so both waits see only lines from this
            // pull.
            int from = Tray.LogText().Length;
            File.Delete(Tray.Flag);
            Tray.WaitLog(from, "Styx_EjectToken (LM)");
            WaitRefresh(from, 0);
        }

        /// <summary>
        /// Plugs the token back in and waits until Main has taken it in again.
        /// </summary>
        private static void Plug(int from)
        {
            // The caller passes from because it must set its dialog answers and take the log
            // position before the flag reappears and the login starts.
            File.WriteAllText(Tray.Flag, "");
            WaitRefresh(from, 2);
            Assert.True(Tray.Slots[0].m_bInsertComplete);
        }

        [Fact]
        public void T02_PulledTokenLeavesThePluggedTokenReturns()
        {
            // Kept from before the first pull, so the rebuilt menu is checked against the same
            // serial each round.
            string serial = Serial;
            // A second round shows that a repeated pull and plug behaves like the first.
            for (int round = 0; round < 2; round++)
            {
                Pull();
                Assert.Equal(new[] { "Выход" }, Tray.MenuTexts());
                Assert.True(Tray.SameIcon(Resource.tknRemoved, Tray.TrayIcon.Icon));

                int from = Tray.LogText().Length;
                // Answers are set before Plug because the login dialog and the default-PIN advice
                // open while Plug is waiting.
                var login = Tray.Answer<LoginForm>(f => { f.tbPassword.Text = Tray.Pin; f.DialogResult = DialogResult.OK; });
                var advice = Tray.AnswerMessage(DialogResult.OK);
                Plug(from);
                login.Wait();
                Assert.StartsWith("ВНИМАНИЕ!\nИспользуется стандартный PIN", advice.Result);
                Assert.Equal(new[] { "eToken: " + serial, "eToken: UNRECOGNIZED", "-", "Выход" }, Tray.MenuTexts());
                Assert.True(Tray.SameIcon(Resource.tknNoLic, Tray.TrayIcon.Icon));
            }
        }

        [Fact]
        public void T03_WrongPinAsksAgainAndCancelLeavesTheTokenLoggedOut()
        {
            Pull();
            int from = Tray.LogText().Length;
            // A separate task answers in order: wrong PIN "0000", then the error message, then
            // Cancel on the dialog asked again, while Plug holds the test thread.
            var user = System.Threading.Tasks.Task.Run(() =>
            {
                Tray.Answer<LoginForm>(f => { f.tbPassword.Text = "0000"; f.DialogResult = DialogResult.OK; }).Wait();
                string error = Tray.AnswerMessage(DialogResult.OK).Result;
                Tray.Answer<LoginForm>(f => f.DialogResult = DialogResult.Cancel).Wait();
                return error;
            });
            Plug(from);
            Assert.Equal("Пароль неверный", user.Result);
            // Logged out, the token shows no private object, so its licence is never asked for.
            Assert.DoesNotContain("Styx_SetAFRL", Tray.LogText().Substring(from));
            // After Cancel the slot keeps no PIN.
            Assert.Null(Tray.Slots[0].PIN);

            // A login on a session that is already logged in fails with Pkcs11Interop's message.
            Tray.Slots[0].Session.Login(Styx.Cryptoki.Common.CKU.CKU_USER, Tray.Pin);
            var again = Tray.Answer<LoginForm>(f => { f.tbPassword.Text = Tray.Pin; f.DialogResult = DialogResult.OK; });
            var failure = Tray.AnswerMessage(DialogResult.OK);
            // ShowLoginDialog is called directly on slot 0, whose session was just logged in, so
            // C_Login fails and the message box shows the error.
            tray.Call("ShowLoginDialog", Tray.Slots[0]);
            again.Wait();
            Assert.Equal("Ошибка входа: Method C_Login returned CKR_USER_ALREADY_LOGGED_IN", failure.Result);
        }

        [Fact]
        public void T04_StoredPinLogsInWithoutDialog()
        {
            // The stored PIN is keyed by token type and serial bytes, and a return of 0 means it
            // was stored.
            byte[] serial = StyxUtils.SxUtils.HexStringToByteArray(Serial);
            uint type = Tray.Slots[0].TokenTypeID;
            byte[] wrongPin = System.Text.Encoding.UTF8.GetBytes("9999");
            byte[] pin = System.Text.Encoding.UTF8.GetBytes(Tray.Pin);

            // A stored PIN that the token refuses falls back to the dialog.
            Pull();
            // A stored wrong PIN "9999" makes the automatic login fail, which is logged, and the
            // dialog is then answered with the real PIN.
            Assert.Equal(0u, AllaNex.CNGUnsafe.SxU_EncPIN(type, serial, (uint)serial.Length, wrongPin, (uint)wrongPin.Length));
            int from = Tray.LogText().Length;
            var login = Tray.Answer<LoginForm>(f => { f.tbPassword.Text = Tray.Pin; f.DialogResult = DialogResult.OK; });
            var advice = Tray.AnswerMessage(DialogResult.OK);
            Plug(from);
            login.Wait();
            advice.Wait();
            Assert.Contains("ERROR ShowLoginDialog AUTOLOGON: Method C_Login returned CKR_PIN_INCORRECT", Tray.LogText().Substring(from));

            Pull();
            // With the right PIN stored and no dialog answers set, Plug can only finish if login
            // happens without a dialog. The log then shows a 4-character decoded PIN and the
            // licence call.
            Assert.Equal(0u, AllaNex.CNGUnsafe.SxU_EncPIN(type, serial, (uint)serial.Length, pin, (uint)pin.Length));
            from = Tray.LogText().Length;
            Plug(from);
            string log = Tray.LogText().Substring(from);
            Assert.Contains("SxU_DecPIN :0 pinLength: 4", log);
            Assert.Contains("Styx_SetAFRL : 80090010", log);
            // The slot holds a hex hash of the PIN, not the PIN itself.
            using (var hash = new AllaNex.SxHashAlgorithm("GOST_R_34.11-94", "AllaNex Provider"))
                Assert.Equal(hash.GetHashHexLE(Tray.Pin), Tray.Slots[0].PIN);
            // Removes the stored PIN again, and 0 means it was removed.
            Assert.Equal(0u, AllaNex.CNGUnsafe.SxU_DelPIN(type, serial, (uint)serial.Length));
        }

        [Fact]
        public void T05_MenuTagsAreSlotColonIndex()
        {
            // convertTag is private and static, so it is found by reflection. The args array
            // returns its out values: "1:12" gives rc 0, slot 1, index 12.
            var convertTag = typeof(Main).GetMethod("convertTag", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            Func<string, int[]> convert = tag =>
            {
                object[] args = { tag, 0, 0 };
                int rc = (int)convertTag.Invoke(null, args);
                return new[] { rc, (int)args[1], (int)args[2] };
            };
            Assert.Equal(new[] { 0, 1, 12 }, convert("1:12"));
            // A tag with no colon, nothing after the colon, an empty tag or a non-numeric part
            // each gives -1.
            Assert.Equal(-1, convert("3")[0]);
            Assert.Equal(-1, convert("3:")[0]);
            Assert.Equal(-1, convert("")[0]);
            Assert.Equal(-1, convert("a:1")[0]);
        }

        [Fact]
        public void T05_SlotListAddsFindsAndRemovesEachSlotOnce()
        {
            // Uses the program's own module but a new list, so the program's slots are untouched.
            var module = ((ModuleDataList)Tray.Field("m_moduleDataList"))[0];
            var slots = module.Module.GetSlotList(false);
            var list = new SlotDataList();

            // AddNewOnly accepts a slot or a slot id and returns the index. A duplicate returns
            // the existing index, and an unknown id returns -1 without adding, leaving 2 entries.
            Assert.Equal(0, list.AddNewOnly(module, slots[0]));
            Assert.Equal(1, list.AddNewOnly(module, slots[1].SlotId));
            Assert.Equal(0, list.AddNewOnly(module, slots[0].SlotId));
            Assert.Equal(1, list.AddNewOnly(module, slots[1]));
            Assert.Equal(-1, list.AddNewOnly(module, 0xFFFFFFF0u));
            Assert.Equal(2, list.Count);
            Assert.Equal("UNRECOGNIZED", list[1].TokenSerial);
            Assert.Equal(1, list.IndexOfSlotData(module, slots[1]));

            // RemoveSlot returns the count left. Removing slot 0 moves slot 1 to index 0, removing
            // it again leaves 1, and after re-adding in reverse order, removing both goes 1 then
            // 0.
            Assert.Equal(1, list.RemoveSlot(module, slots[0]));
            Assert.Equal(0, list.IndexOfSlotData(module, slots[1]));
            Assert.Equal(1, list.RemoveSlot(module, slots[0]));
            Assert.Equal(0, list.AddNewOnly(module, slots[1]));
            Assert.Equal(1, list.AddNewOnly(module, slots[0]));
            Assert.Equal(1, list.RemoveSlot(module, slots[0]));
            Assert.Equal(0, list.RemoveSlot(module, slots[1]));
            Assert.Equal(-1, list.IndexOfSlotData(module, slots[1]));
        }

        [Fact]
        public void T99_ExitAsksThenEndsAfterEjectingAllTokens()
        {
            // "Выход" clicked on the program's own thread, as the menu does.
            int from = Tray.LogText().Length;
            // No is set first. The click runs on the program's thread through Invoke from a task,
            // so this thread can read the message while Invoke blocks.
            var no = Tray.AnswerMessage(DialogResult.No);
            var click = System.Threading.Tasks.Task.Run(() => tray.Ui.Invoke(new Action(() => tray.Call("CloseMenuItem_Click", null, EventArgs.Empty))));
            Assert.StartsWith("Внимание! Завершение программы", no.Result);
            click.Wait();
            Assert.True(tray.UiThread.IsAlive);
            Assert.True(Tray.TrayIcon.Visible);

            var yes = Tray.AnswerMessage(DialogResult.Yes);
            // BeginInvoke is used because on Yes the program's thread ends. The Join allows one
            // minute, then the log, bAppExit and the hidden icon confirm the exit.
            tray.Ui.BeginInvoke(new Action(() => tray.Call("CloseMenuItem_Click", null, EventArgs.Empty)));
            yes.Wait();
            Assert.True(tray.UiThread.Join(TimeSpan.FromMinutes(1)));
            Tray.WaitLog(from, "eToken : Correct exit");
            Assert.True((bool)Tray.Field("bAppExit"));
            Assert.False(Tray.TrayIcon.Visible);
        }
    }
}
