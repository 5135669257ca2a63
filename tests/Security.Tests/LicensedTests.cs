/*
 * Drives the tray program's licensed features through the token in slot 0 beside a blank second
 * slot: the key and certificate menu, the key and certificate dialogs and the registry values they
 * set for the AS client, PIN change, autologon, expiry warnings, automatic registration and
 * key-pair writes over IPC. Tray.Slots and the token session are shared by every test, so each
 * test puts back what it changes: Licensed clears flags and lists on all slots and removes the
 * registry key, T08 and T09 restore the PIN and the stored PIN, and tests that write token objects
 * destroy them. Menu handlers run on the program's UI thread while a background answer works the
 * modal dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AllaNex;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Styx.Cryptoki;
using Styx.Cryptoki.Common;
using Styx.Token.UserManager;
using Xunit;
using X509 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Security.Tests
{
    /// <summary>
    /// The licensed jobs. The licence stand-in always refuses, so each test begins behind
    /// the check: T06 sets token 0's m_bAFRL while the login dialog is up, so Main's insert reads the
    /// token's own objects; the others leave token 0 as the licensed path would (m_bAFRL, the lists,
    /// m_bLCKW) and drive Main's own methods from there. Licensed() puts every slot back as the
    /// refusal leaves it.
    /// </summary>
    public partial class TrayTests
    {
        /// <summary>
        /// Certificate bytes read once when the class loads; the tests use them as a key's raw
        /// value, as a certificate's raw value and, in Base64, as the pair WriteKeyPair receives.
        /// </summary>
        private static readonly byte[] Gost = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "gost2001.cer"));
        /// <summary>
        /// Must be the CN of gost2001.cer: T07 looks for "CN=" plus this name in the subject, and
        /// T06 and T12 expect it in the labels WriteKeyPair builds from that certificate.
        /// </summary>
        private const string GostName = "Security.Tests GOST 2001";
        /// <summary>
        /// One 1024-bit RSA pair, made once for the class and shared by every Issue call, so each
        /// issued certificate does not cost a new key.
        /// </summary>
        private static readonly AsymmetricCipherKeyPair Rsa = NewRsa();

        private static AsymmetricCipherKeyPair NewRsa()
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return gen.GenerateKeyPair();
        }

        /// <summary>
        /// A self-signed certificate that ends at notAfter (only its dates matter to Main).
        /// </summary>
        private static byte[] Issue(string cn, DateTime notAfter)
        {
            var gen = new X509V3CertificateGenerator();
            var name = new X509Name("CN=" + cn);
            // The serial comes from the clock's ticks; two certificates issued in the same tick
            // share it, which the tests accept because only the dates are read.
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            // Validity starts a year before notAfter, so a certificate ending in 29 days is
            // already valid, and one that ended yesterday has both dates in the past.
            gen.SetNotBefore(notAfter.AddYears(-1));
            gen.SetNotAfter(notAfter);
            gen.SetPublicKey(Rsa.Public);
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Rsa.Private)).GetEncoded();
        }

        /// <summary>
        /// Appends to the three parallel key lists at the same index; name, code and raw value must
        /// stay aligned because the tests read all three with one index j.
        /// </summary>
        private static void Key(SlotDataNode token, string name, uint code, byte[] raw)
        {
            token.m_ListKeys.Add(name);
            token.m_ListKeyCodes.Add(code);
            token.m_ListKeyRaw.Add(raw);
        }

        /// <summary>
        /// Same for the certificate lists, which are indexed the same way.
        /// </summary>
        private static void Cert(SlotDataNode token, string name, uint code, byte[] raw)
        {
            token.m_ListCerts.Add(name);
            token.m_ListCertCodes.Add(code);
            token.m_ListCertRaw.Add(raw);
        }

        private static ToolStripItem Item(string tag)
        {
            // Menu handlers get the item as sender; its Tag names the target, "slot:index" for a
            // key or certificate and "slot" alone for the token, as T06 finds on the built menu.
            return new ToolStripMenuItem { Tag = tag };
        }

        /// <summary>
        /// Runs body on token 0 as the licensed path leaves it; afterwards no slot has a licence,
        /// lists or LCKW, the menu is rebuilt and the AS client's registry key is gone.
        /// </summary>
        private void Licensed(Action<SlotDataNode> body)
        {
            try
            {
                // Token 0 is marked licensed before body runs, since the licence refusal leaves
                // the flag clear.
                Tray.Slots[0].m_bAFRL = true;
                body(Tray.Slots[0]);
            }
            finally
            {
                // Every slot is reset, not just token 0, because bodies also set slot 1's flag
                // (T06) and fill lists the next test must not inherit.
                for (int i = 0; i < Tray.Slots.Count; i++)
                {
                    SlotDataNode s = Tray.Slots[i];
                    s.m_bAFRL = s.m_bLCKW = false;
                    s.m_ListKeys.Clear(); s.m_ListKeyCodes.Clear(); s.m_ListKeyRaw.Clear();
                    s.m_ListCerts.Clear(); s.m_ListCertCodes.Clear(); s.m_ListCertRaw.Clear();
                }
                // Rebuilds the menu and icon from the cleared state, which T06 checks after
                // Licensed returns.
                tray.Refresh();
                string key = Resource.ASCLIENT_REGKEY;
                // Removes the parent of ASCLIENT_REGKEY, the part before its last backslash, with
                // the whole tree under it; false keeps a missing key from throwing. For a key
                // "A\B\C" the tree "A\B" is deleted.
                Registry.CurrentUser.DeleteSubKeyTree(key.Substring(0, key.LastIndexOf('\\')), false);
            }
        }

        /// <summary>
        /// Calls Main's menu handler on the program's thread, as the menu does, lets act work the
        /// dialog it shows, then closes the dialog.
        /// </summary>
        private void Dialog<T>(string handler, string tag, Action<T> act) where T : Form
        {
            // The answer is set up before the handler runs so it is waiting when the dialog opens;
            // a form act leaves open is cancelled, which closes it and lets the handler return
            // even after an assertion in act failed.
            var user = Tray.Answer<T>(f =>
            {
                try { act(f); }
                finally { if (f.DialogResult == DialogResult.None) f.DialogResult = DialogResult.Cancel; }
            });
            // Invoke runs the handler on the UI thread, as a menu click would, and blocks until it
            // returns, that is until the dialog has closed.
            tray.Ui.Invoke(new Action(() => tray.Call(handler, Item(tag), EventArgs.Empty)));
            // Waiting on the answer brings any assertion failure from act to the test thread,
            // wrapped by Task.Wait in an AggregateException.
            user.Wait();
        }

        /// <summary>
        /// Plugs the token in; Main logs in by the stored PIN, or by the dialog (answered with the
        /// default PIN, then its advice) when byDialog. With licence, the token's m_bAFRL is set
        /// while the dialog is up, and the licence's refusal leaves it set. Returns the log of the insert.
        /// </summary>
        private static string TokenIn(bool byDialog, bool licence = false)
        {
            // The log's length before the plug marks where this insert's lines begin, so only
            // those lines are returned.
            int from = Tray.LogText().Length;
            // Both answers are registered before Plug, so they are waiting when the insert shows
            // the login dialog and then its message.
            Task login = byDialog ? Tray.Answer<LoginForm>(f =>
            {
                // With a licence, each slot whose serial matches the serial the dialog shows is
                // flagged while the dialog is still up; |= keeps a flag that was already set.
                for (int i = 0; licence && i < Tray.Slots.Count; i++)
                    Tray.Slots[i].m_bAFRL |= Tray.Slots[i].TokenSerial == f.lblTokenSerial.Text;
                f.tbPassword.Text = Tray.Pin;
                f.DialogResult = DialogResult.OK;
            }) : null;
            Task advice = byDialog ? Tray.AnswerMessage(DialogResult.OK) : null;
            Plug(from);
            if (byDialog)
                Task.WaitAll(login, advice);
            // Whichever way the login went, slot 0's stored PIN hash must match Tray.Pin
            // afterwards.
            Assert.True(ChangePinForm.CheckPin(Tray.Pin, Tray.Slots[0].PIN));
            return Tray.LogText().Substring(from);
        }

        /// <summary>
        /// The token's data objects, those with the given label only when one is given.
        /// </summary>
        private static List<ObjectHandle> DataObjects(SlotDataNode token, string label = null)
        {
            // Data objects only; with a label the search also needs an exact CKA_LABEL match,
            // which T12 uses with a NUL-padded 32-character label.
            var template = new List<ObjectAttribute> { new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_DATA) };
            if (label != null)
                template.Add(new ObjectAttribute(CKA.CKA_LABEL, label));
            token.Session.FindObjectsInit(template);
            // One call returns at most 255 handles, more than the handful of objects these tests
            // write.
            List<ObjectHandle> found = token.Session.FindObjects(255);
            // PKCS#11 allows one active search per session, so the search is ended before the
            // shared session searches again.
            token.Session.FindObjectsFinal();
            return found;
        }

        /// <summary>
        /// Main's session on the token, logged in as the user, who may destroy its objects.
        /// </summary>
        private static Net.Pkcs11Interop.HighLevelAPI.ISession UserSession(SlotDataNode token)
        {
            // The Session wrapper keeps its Pkcs11Interop session in the private m_session field;
            // the tests take it by reflection to call DestroyObject on it.
            return (Net.Pkcs11Interop.HighLevelAPI.ISession)typeof(Session).GetField("m_session", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(token.Session);
        }

        /// <summary>
        /// Runs body with TorraVio's IPC object, its WriteKeyPair handed on to Main as the server does.
        /// </summary>
        private void Ipc(Action<Styx.Token.Interfaces.CTokenIPC> body)
        {
            // Binds Main's private WriteKeyPair to tray.Program, the running instance, so the IPC
            // object's calls reach the program under test.
            var handler = (TokenIpcFuncHandler.WriteKeyPairDelegate)Delegate.CreateDelegate(typeof(TokenIpcFuncHandler.WriteKeyPairDelegate),
                tray.Program, typeof(Main).GetMethod("WriteKeyPair", BindingFlags.Instance | BindingFlags.NonPublic));
            // The handler is removed in finally so a failing body does not leave it attached for
            // later tests.
            TokenIpcFuncHandler.WriteKeyPairEvent += handler;
            try { body(new Styx.Token.Interfaces.CTokenIPC()); }
            finally { TokenIpcFuncHandler.WriteKeyPairEvent -= handler; }
        }

        [Fact]
        public void T06_MenuShowsTheKeysAndCertificatesMainReadsFromTheToken()
        {
            byte[] peer = Issue("peer", DateTime.Now.AddYears(1));
            // With the three-letter ECK or ELK prefix the label is 3 + 29 = 32 characters; the
            // 24-character GostName gets 5 NULs, and they stay in the key name Main lists.
            string pair = GostName.PadRight(29, '\0'); // WriteKeyPair pads the label to 32 bytes
            Licensed(token =>
            {
                // serial is the token's serial as bytes, the form the token cipher takes;
                // encrypted gets the same length as peer.
                byte[] serial = StyxUtils.SxUtils.HexStringToByteArray(Serial), encrypted = new byte[peer.Length];
                // Encrypts the peer certificate with the token's key for the user store (last
                // argument 0), so it can be stored as an ECR object's value.
                Assert.Equal(0u, CNGUnsafe.SxU_MemBufToTokenEncMem(token.TokenTypeID, serial, (uint)serial.Length, peer, encrypted, (uint)peer.Length, 0));
                // m_bLCKW lets the token be written; without a writable token WriteKeyPair
                // refuses, as T12 shows.
                token.m_bLCKW = true;
                Ipc(ipc =>
                {
                    // One pair for the user store and one for the machine store, giving an ECK and
                    // an ELK object; the machine one is expected in the list with an "LM|" prefix.
                    foreach (bool machine in new[] { false, true })
                        Assert.Equal(0u, ipc.WriteKeyPair(machine, 75, 1, "cont", "prov", Convert.ToBase64String(Gost)));
                });
                // Three more private data objects: the encrypted peer certificate, and a key and a
                // certificate whose values are plain certificate bytes, which the asserts below
                // expect Main to refuse with code 1.
                foreach (var o in new[] { Tuple.Create("ECRpeer", encrypted), Tuple.Create("ECKbad", Gost), Tuple.Create("ECRbad", Gost) })
                    token.Session.CreateObject(new List<ObjectAttribute> { new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_DATA), new ObjectAttribute(CKA.CKA_TOKEN, true),
                        new ObjectAttribute(CKA.CKA_PRIVATE, true), new ObjectAttribute(CKA.CKA_LABEL, o.Item1), new ObjectAttribute(CKA.CKA_VALUE, o.Item2) });
                // Pulling and re-inserting with the licence flag set during login makes Main read
                // all these objects on the insert.
                Pull();
                TokenIn(true, true);
                // Slot 0 is read again so the asserts see the node as the insert left it.
                token = Tray.Slots[0];
                ToolStripMenuItem root;
                try
                {
                    // Main's own lists, in the token's order: a pair opens to its certificate, a
                    // value that does not open gets a code, and the bad key no certificate.
                    Func<string, uint, byte[], string> entry = (n, c, r) => n + (c == 0 ? ": " + Convert.ToBase64String(r) : ": refused, " + r.Length);
                    // Both sides are sorted ordinally, uppercase before lowercase: the "LM|" entry
                    // comes before the plain GostName entry and both before "bad", and "bad"
                    // before "peer".
                    Assert.Equal(new[] { entry("LM|" + pair, 0, Gost), entry(pair, 0, Gost), entry("bad", 1, new byte[0]) },
                        token.m_ListKeys.Select((k, j) => entry(k, token.m_ListKeyCodes[j], token.m_ListKeyRaw[j])).OrderBy(e => e, StringComparer.Ordinal));
                    Assert.Equal(new[] { entry("bad", 1, Gost), entry("peer", 0, peer) },
                        token.m_ListCerts.Select((c, j) => entry(c, token.m_ListCertCodes[j], token.m_ListCertRaw[j])).OrderBy(e => e, StringComparer.Ordinal));

                    // Set again right before the menu is built; the expected menu below includes
                    // the "Автодозапись разрешена" entry.
                    token.m_bLCKW = true;
                    tray.Refresh();
                    // The first item of the tray's context menu is token 0's submenu.
                    root = (ToolStripMenuItem)Tray.TrayIcon.ContextMenuStrip.Items[0];
                    var items = root.DropDownItems.Cast<ToolStripItem>().ToList();
                    // Menu text puts a nonzero code first as 8 hex digits, so code 1 on "bad"
                    // shows as "00000001: bad".
                    Func<int, string> key = j => (token.m_ListKeyCodes[j] == 0 ? "" : token.m_ListKeyCodes[j].ToString("X8") + ": ") + token.m_ListKeys[j];
                    Func<int, string> cert = j => (token.m_ListCertCodes[j] == 0 ? "" : token.m_ListCertCodes[j].ToString("X8") + ": ") + token.m_ListCerts[j];
                    // Expected order: the three keys, then the two certificates in list order,
                    // unsorted here, a separator and the two token entries.
                    Assert.Equal(Enumerable.Range(0, 3).Select(key).Concat(Enumerable.Range(0, 2).Select(cert)).Concat(new[] { "-", "Автодозапись разрешена", "Сменить PIN" }),
                        items.Select(i => i is ToolStripSeparator ? "-" : i.Text));
                    for (int j = 0; j < 5; j++)
                    {
                        // Items 0 to 2 are keys and 3 to 4 certificates; a nonzero code picks the
                        // bad variant of the image.
                        bool bad = j < 3 ? token.m_ListKeyCodes[j] != 0 : token.m_ListCertCodes[j - 3] != 0;
                        System.Drawing.Image image = j < 3 ? (bad ? Resource.stateBadKey : Resource.stateKey) : (bad ? Resource.stateBadCert : Resource.stateCert);
                        Assert.True(Tray.SameImage(image, items[j].Image), items[j].Text);
                        // Tags are "0:" plus the index within the key or the certificate list, so
                        // the first certificate is "0:0" as well.
                        Assert.Equal("0:" + (j < 3 ? j : j - 3), items[j].Tag);
                    }
                    // Item 7, the PIN change after the separator at 5 and the entry at 6, is
                    // tagged with the slot alone.
                    Assert.Equal("0", items[7].Tag);
                    Assert.True(Tray.SameImage(Resource.stateLic, root.Image));
                    Assert.True(Tray.SameIcon(Resource.tknDiff, Tray.TrayIcon.Icon)); // the blank slot has no licence

                    // Once slot 1 is licensed too the tray shows tknOk.
                    Tray.Slots[1].m_bAFRL = true;
                    tray.Refresh();
                    Assert.True(Tray.SameIcon(Resource.tknOk, Tray.TrayIcon.Icon));
                }
                finally
                {
                    // Destroys every data object whose label starts with ECK, ELK or ECR, which
                    // covers all five written above, through the user session; in finally, a
                    // failed assert does not leave them on the token.
                    foreach (ObjectHandle o in DataObjects(token))
                        if (new[] { "ECK", "ELK", "ECR" }.Any(token.Session.GetAttributeValue(o, new List<CKA> { CKA.CKA_LABEL })[0].GetValueAsString().StartsWith))
                            UserSession(token).DestroyObject(o.Handle);
                }

                // With nothing on it, the licensed token shows only the PIN change.
                Pull();
                // The token is read again with nothing left on it, and slot 1 is licensed so the
                // blank slot's missing licence does not set the icon.
                TokenIn(true, true);
                Tray.Slots[1].m_bAFRL = true;
                tray.Refresh();
                root = (ToolStripMenuItem)Tray.TrayIcon.ContextMenuStrip.Items[0];
                Assert.Equal(new[] { "Сменить PIN" }, root.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                Assert.True(Tray.SameIcon(Resource.tknEmpty, Tray.TrayIcon.Icon));
            });
            // After Licensed has cleared every flag and refreshed, the icon is the unlicensed one.
            Assert.True(Tray.SameIcon(Resource.tknNoLic, Tray.TrayIcon.Icon));
        }

        [Fact]
        public void T07_KeyAndCertificateDialogsShowTheCertificateAndSetTheAsClient()
        {
            var cert = new X509(Gost);
            // Expected VPN string: "styxtoken eToken:", the token serial, a colon and the
            // certificate's thumbprint.
            string vpn = "styxtoken eToken:" + Serial + ":" + cert.Thumbprint, copied = null;
            // Checks shared by the key and the certificate dialog: the dates as values and as text
            // with the current culture's month names, the subject, the thumbprint and the number
            // 1A2B3C4D.
            Action<CertKeyInfoForm> fields = f =>
            {
                Assert.Equal(cert.NotBefore, f.dtFrom);
                Assert.Equal(cert.NotAfter, f.dtTo);
                Assert.Equal(cert.NotBefore.ToString("dd MMMM yyyy HH:mm:ss"), f.tbFrom.Text);
                Assert.Equal(cert.NotAfter.ToString("dd MMMM yyyy HH:mm:ss"), f.tbTo.Text);
                Assert.Contains("CN=" + GostName, f.tbSubject.Text);
                Assert.Equal(cert.Thumbprint, f.tbFingerprint.Text);
                Assert.Equal("1A2B3C4D", f.tbCertNum.Text);
            };
            Licensed(token =>
            {
                // One key and one certificate, each at index 0, so tag "0:0" picks each in its own
                // dialog.
                Key(token, "k", 0, Gost);
                Cert(token, "c", 0, Gost);
                // The message answer is registered first; its Result is the text Main showed.
                var told = Tray.AnswerMessage(DialogResult.OK);
                Dialog<CertKeyInfoForm>("ShowKeyDialog", "0:0", f =>
                {
                    fields(f);
                    Assert.Equal(vpn, f.tbVpnString.Text);
                    Assert.True(f.tbVpnString.Visible && f.btnVpnstr2Clipboard.Visible && f.btnSignAS.Visible && !f.btnCipherAS.Visible);
                    // The clipboard is read back right after the copy, inside act, while the
                    // dialog is still open.
                    f.btnVpnstr2Clipboard.PerformClick();
                    copied = Clipboard.GetText();
                    // cbMode is checked before signing; the registry check below expects
                    // REGKEY_VALUE_SILENT to be 1.
                    f.cbMode.Checked = true;
                    f.btnSignAS.PerformClick();
                });
                Assert.Equal(vpn, copied);
                Assert.Equal("Сертификат установлен для подписи в АС клиенте.", told.Result);

                told = Tray.AnswerMessage(DialogResult.OK);
                Dialog<CertKeyInfoForm>("ShowCertDialog", "0:0", f =>
                {
                    fields(f);
                    // The certificate dialog swaps the buttons: no VPN string and no sign button,
                    // only the cipher one.
                    Assert.True(!f.tbVpnString.Visible && !f.btnSignAS.Visible && f.btnCipherAS.Visible);
                    f.btnCipherAS.PerformClick();
                });
                Assert.Equal("Сертификат установлен для шифрования в АС клиенте.", told.Result);

                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Resource.ASCLIENT_REGKEY))
                {
                    // One key holds both roles: the sign number and thumbprint with silent 1 from
                    // the key dialog, the cipher number and thumbprint with encrypt 0 from the
                    // certificate dialog.
                    Assert.Equal(new object[] { "1A2B3C4D", cert.Thumbprint, 1, "1A2B3C4D", cert.Thumbprint, 0 },
                        new[] { Resource.REGKEY_VALUE_SIGNCERTNUM, Resource.REGKEY_VALUE_SIGNCERTTHUMB, Resource.REGKEY_VALUE_SILENT,
                                Resource.REGKEY_VALUE_CRYPTCERTNUM, Resource.REGKEY_VALUE_CRYPTCERTTHUMB, Resource.REGKEY_VALUE_ENCRYPT }.Select(v => rk.GetValue(v)));
                }
            });
        }

        /// <summary>
        /// Changes the PIN through ShowPinDialog and hands back the message Main shows.
        /// </summary>
        private string ChangePin(string pin, string newPin)
        {
            // Registered before the dialog opens so the message Main shows after OK is answered;
            // its text is returned.
            var told = Tray.AnswerMessage(DialogResult.OK);
            Dialog<ChangePinForm>("ShowPinDialog", "0", f =>
            {
                f.tbPIN.Text = pin;
                f.tbNewPIN1.Text = f.tbNewPIN2.Text = newPin;
                // Clicking the form's AcceptButton runs Main's PIN change while the dialog is
                // still open.
                f.AcceptButton.PerformClick();
            });
            return told.Result;
        }

        [Fact]
        public void T08_ChangePinChangesTheTokenPinAndItsHash()
        {
            Licensed(token =>
            {
                bool done = false;
                try
                {
                    // First change: Tray.Pin to 5678, and the stored hash must follow.
                    Assert.StartsWith("PIN успешно изменен.", ChangePin(Tray.Pin, "5678"));
                    Assert.True(ChangePinForm.CheckPin("5678", token.PIN));
                    // A two-digit new PIN is refused with the length message, leaving the token on
                    // 5678.
                    Assert.Equal("Некорректная длина пароля", ChangePin("5678", "12"));
                    // The token took 5678: only then does it change back from it.
                    Assert.StartsWith("PIN успешно изменен.", ChangePin("5678", Tray.Pin));
                    Assert.True(ChangePinForm.CheckPin(Tray.Pin, token.PIN));
                    done = true;
                }
                finally
                {
                    // Only when a step failed: try to put the token back from 5678, ignoring the
                    // error if it never got there, and reset the stored hash to the GOST R
                    // 34.11-94 hex of Tray.Pin so later logins by Tray.Pin work.
                    if (!done)
                    {
                        try { token.Session.SetPin("5678", Tray.Pin); } catch (Exception) { }
                        using (var hash = new SxHashAlgorithm("GOST_R_34.11-94", "AllaNex Provider"))
                            token.PIN = hash.GetHashHexLE(Encoding.UTF8.GetBytes(Tray.Pin));
                    }
                }
            });
        }

        /// <summary>
        /// Opens ShowTokenDialog, checks the state it shows, switches autologon with the PIN and
        /// hands back the state shown after.
        /// </summary>
        private string SwitchAutologon(string shown)
        {
            string now = null;
            Dialog<AutoLogonForm>("ShowTokenDialog", "0", f =>
            {
                // The label must show the expected state before the switch; the state after the
                // click is returned for the caller to check.
                Assert.Equal(shown, f.lblStatus.Text);
                f.tbPIN.Text = Tray.Pin;
                f.btnAutoLogon.PerformClick();
                now = f.lblStatus.Text;
            });
            return now;
        }

        [Fact]
        public void T09_AutologonDialogSwitchesTheStoredPinAndTheNextLoginFollows()
        {
            // Type and serial are kept so the stored PIN can be deleted in finally whatever
            // happens.
            byte[] serial = StyxUtils.SxUtils.HexStringToByteArray(Serial);
            uint type = Tray.Slots[0].TokenTypeID;
            try
            {
                Licensed(token => Assert.Equal("Автовход включен", SwitchAutologon("Автовход отключен")));
                Pull();
                // With autologon on, an insert without the dialog decrypts the stored 4-digit PIN,
                // which the log shows.
                Assert.Contains("SxU_DecPIN :0 pinLength: 4", TokenIn(false));
                Licensed(token => Assert.Equal("Автовход отключен", SwitchAutologon("Автовход включен")));
                Pull();
                // With it off the dialog is used and nothing is decrypted.
                Assert.DoesNotContain("SxU_DecPIN", TokenIn(true));
            }
            finally
            {
                // Deleting the stored PIN leaves the next tests logging in through the dialog.
                CNGUnsafe.SxU_DelPIN(type, serial, (uint)serial.Length);
            }
        }

        [Fact]
        public void T10_WarningsForCertificatesEndingWithinAMonthOrEnded()
        {
            Licensed(token =>
            {
                // Thresholds traced: 29 and 2 days ahead warn, 31 days does not, one day or one
                // minute ago is an error; gost2001.cer and the empty value give no message.
                Key(token, "k-good", 0, Gost);
                Key(token, "k-soon", 0, Issue("k-soon", DateTime.Now.AddDays(29)));
                Key(token, "k-ended", 0, Issue("k-ended", DateTime.Now.AddDays(-1)));
                Key(token, "k-none", 0, new byte[0]);
                Cert(token, "c-soon", 0, Issue("c-soon", DateTime.Now.AddDays(2)));
                Cert(token, "c-ended", 0, Issue("c-ended", DateTime.Now.AddMinutes(-1)));
                Cert(token, "c-good", 0, Issue("c-good", DateTime.Now.AddDays(31)));
                // All warnings arrive in one message, whose text is taken from the answer.
                var told = Tray.AnswerMessage(DialogResult.OK);
                tray.Call("refreshWarningMessages");
                // The part every warning shares: "!", the token with its serial, then the entry.
                string on = "!\n Токен eToken:" + Serial + "\n ";
                // Keys come before certificates and each keeps its list order: k-soon, k-ended,
                // c-soon, c-ended.
                Assert.Equal(" ВНИМАНИЕ: заканчивается срок действия ключевой пары" + on + "ключ: k-soon" +
                             " ОШИБКА: закончился срок действия ключевой пары" + on + "ключ: k-ended" +
                             " ВНИМАНИЕ: заканчивается срок сертификата удаленной стороны" + on + "сертификат: c-soon" +
                             " ОШИБКА: закончился срок сертификата удаленной стороны" + on + "сертификат: c-ended", told.Result);
            });
        }

        [Fact]
        public void T11_TheSingleKeyPairIsRegisteredForTheAsClient()
        {
            // key is the GOST certificate and cert the peer one; their serial numbers and
            // thumbprints are what the registry should hold.
            byte[] peer = Issue("peer", DateTime.Now.AddYears(1));
            X509 key = new X509(Gost), cert = new X509(peer);
            Licensed(token =>
            {
                Key(token, "k", 0, Gost);
                Cert(token, "c", 0, peer);
                tray.Call("autoRegActiveX");
                Assert.Null(Registry.CurrentUser.OpenSubKey(Resource.ASCLIENT_REGKEY)); // two slots: no single pair

                SlotDataNode blank = Tray.Slots[1];
                // With the blank slot removed only token 0 is left, so its single pair is
                // registered; the slot is put back in finally even if the call throws.
                Tray.Slots.RemoveSlot(blank.ModuleNode, blank.Slot);
                try { tray.Call("autoRegActiveX"); }
                finally { Tray.Slots.AddNewOnly(blank.ModuleNode, blank.Slot); }
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Resource.ASCLIENT_REGKEY))
                {
                    // Silent 0 and encrypt 1 here, the reverse of what the dialogs in T07 set.
                    Assert.Equal(new object[] { 0, key.SerialNumber, key.Thumbprint, 1, cert.SerialNumber, cert.Thumbprint },
                        new[] { Resource.REGKEY_VALUE_SILENT, Resource.REGKEY_VALUE_SIGNCERTNUM, Resource.REGKEY_VALUE_SIGNCERTTHUMB,
                                Resource.REGKEY_VALUE_ENCRYPT, Resource.REGKEY_VALUE_CRYPTCERTNUM, Resource.REGKEY_VALUE_CRYPTCERTTHUMB }.Select(v => rk.GetValue(v)));
                }
            });
        }

        [Fact]
        public void T12_WriteKeyPairPutsTheEncryptedPairOnAWritableToken()
        {
            // cont is 9 characters and prov 59, lengths that end up in the blob header below.
            const string cont = "le-cont-1", prov = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
            string b64 = Convert.ToBase64String(Gost);
            Ipc(ipc =>
            {
                // Bad Base64 is refused with 0x80090027 even while a token is in.
                Assert.Equal(0x80090027u, ipc.WriteKeyPair(false, 75, 1, cont, prov, "not Base64!"));
                Assert.Equal(0x80090011u, ipc.WriteKeyPair(false, 75, 1, cont, prov, b64)); // no token may be written
                Pull();
                Assert.Equal(0x80090011u, ipc.WriteKeyPair(false, 75, 1, cont, prov, b64)); // no token at all
                // Back in, but the licensed state is only set up inside Licensed below.
                TokenIn(true);

                Licensed(token =>
                {
                    token.m_bLCKW = true;
                    byte[] serial = StyxUtils.SxUtils.HexStringToByteArray(token.TokenSerial);
                    foreach (bool machine in new[] { false, true })
                    {
                        // The key spec is 1 for the user store and 2 for the machine one; the blob
                        // records it.
                        uint spec = machine ? 2u : 1u;
                        Assert.Equal(0u, ipc.WriteKeyPair(machine, 75, spec, cont, prov, b64));
                        // The label is the store prefix, ELK for the machine and ECK for the user,
                        // plus GostName, NUL-padded to 32; Assert.Single needs exactly one such
                        // object.
                        string label = ((machine ? "ELK" : "ECK") + GostName).PadRight(32, '\0');
                        ObjectHandle obj = Assert.Single(DataObjects(token, label));
                        List<ObjectAttribute> attributes = token.Session.GetAttributeValue(obj, new List<CKA> { CKA.CKA_PRIVATE, CKA.CKA_MODIFIABLE, CKA.CKA_VALUE });
                        // Destroyed before the asserts so a failing check does not leave it on the
                        // token for the next loop or later tests.
                        UserSession(token).DestroyObject(obj.Handle);
                        // CKA_PRIVATE true and CKA_MODIFIABLE false, each read as one byte.
                        Assert.Equal(new byte[] { 1 }, attributes[0].GetValueAsByteArray());
                        Assert.Equal(new byte[] { 0 }, attributes[1].GetValueAsByteArray());

                        // The cipher is its own inverse: the token's key for the same type, serial and store opens it.
                        byte[] value = attributes[2].GetValueAsByteArray(), blob = new byte[value.Length];
                        Assert.Equal(0u, CNGUnsafe.SxU_MemBufToTokenEncMem(token.TokenTypeID, serial, (uint)serial.Length, value, blob, (uint)value.Length, machine ? 1 : 0));
                        // The stored bytes differ from the decrypted ones over the 32-byte header,
                        // so the value was kept encrypted.
                        Assert.NotEqual(value.Take(32), blob.Take(32));
                        Assert.Equal("SXPF", Encoding.ASCII.GetString(blob, 0, 4));
                        // After the 4-byte SXPF magic come seven 32-bit values at offsets 4 to 28,
                        // read in machine byte order: 1, the 75 passed in, spec, the store, the
                        // certificate length, cont's 9 and prov's 59.
                        Assert.Equal(new uint[] { 1, 75, spec, machine ? 1u : 0u, (uint)Gost.Length, (uint)cont.Length, (uint)prov.Length },
                            Enumerable.Range(1, 7).Select(i => BitConverter.ToUInt32(blob, 4 * i)));
                        // The certificate starts at offset 32, followed by cont and prov as UTF-8,
                        // back to back.
                        Assert.Equal(Gost, blob.Skip(32).Take(Gost.Length));
                        Assert.Equal(cont + prov, Encoding.UTF8.GetString(blob, 32 + Gost.Length, cont.Length + prov.Length));
                    }
                });
            });
        }
    }
}
