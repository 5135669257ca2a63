/*
 * A read-only dialog of certificate and key details, laid out in a nine-row, three-column table;
 * the caller fills the text boxes and chooses which controls to show. The VPN string can be copied
 * to the clipboard. The private-key group writes the shown serial number and thumbprint, plus a
 * mode flag taken from the check box, into the current user's registry for signing or for
 * encryption. Both buttons share one helper and differ only in the value names and the word shown
 * in the confirmation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// Сведения о ключе или сертификате токена. Main заполняет поля и прячет ненужное;
    /// кнопки группы gbPrivKey записывают сертификат в настройки АС клиента.
    /// </summary>
    public class CertKeyInfoForm : Form
    {
        internal DateTime dtFrom;
        internal DateTime dtTo;
        internal TextBox tbFrom;
        internal TextBox tbTo;
        internal TextBox tbSubject;
        internal TextBox tbFingerprint;
        internal TextBox tbCertNum;
        internal TextBox tbAlgorithm;
        internal Label lblVpnString;
        internal TextBox tbVpnString;
        internal Button btnVpnstr2Clipboard;
        internal GroupBox gbPrivKey;
        internal Button btnSignAS;
        internal Button btnCipherAS;
        internal CheckBox cbMode;
        private TableLayoutPanel tlpMain;
        private Label lblFrom;
        private Label lblTo;
        private Label lblSubject;
        private Label lblCertNum;
        private Label lblFingerprint;
        private Label lblAlgorithm;
        private Button btnOK;

        public CertKeyInfoForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Focus moves to OK once the form is visible, so the caret does not start in the first
        /// read-only field.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            btnOK.Focus();
        }

        private void btnVpnstr2Clipboard_Click(object sender, EventArgs e)
        {
            try
            {
                // Empty text is skipped because Clipboard.SetText throws on an empty string.
                if (tbVpnString.Text.Length > 0)
                    Clipboard.SetText(tbVpnString.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка копирования: " + ex.Message, "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnSignAS_Click(object sender, EventArgs e)
        {
            // For signing, the check box flag goes to the silent-mode value; for encryption it
            // goes to a different value, below.
            SetAsClientCertificate(Resource.REGKEY_VALUE_SIGNCERTNUM, Resource.REGKEY_VALUE_SIGNCERTTHUMB, Resource.REGKEY_VALUE_SILENT, "подписи");
        }

        private void btnCipherAS_Click(object sender, EventArgs e)
        {
            SetAsClientCertificate(Resource.REGKEY_VALUE_CRYPTCERTNUM, Resource.REGKEY_VALUE_CRYPTCERTTHUMB, Resource.REGKEY_VALUE_ENCRYPT, "шифрования");
        }

        /// <summary>
        /// Writes the shown certificate's serial and thumbprint, and cbMode as the mode flag, under
        /// the AS client's registry key.
        /// </summary>
        private void SetAsClientCertificate(string numValue, string thumbValue, string modeValue, string purpose)
        {
            try
            {
                // CreateSubKey opens the key, or creates it when absent, so the first write also
                // works when the key does not exist yet.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(Resource.ASCLIENT_REGKEY))
                {
                    rk.SetValue(numValue, tbCertNum.Text);
                    rk.SetValue(thumbValue, tbFingerprint.Text);
                    // Written as a DWORD 1 or 0, unlike the two string values above.
                    rk.SetValue(modeValue, cbMode.Checked ? 1 : 0, RegistryValueKind.DWord);
                }
                MessageBox.Show("Сертификат установлен для " + purpose + " в АС клиенте.", "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка записи в реестр: " + ex.Message, "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Captions size to their text and keep to the left of their cell.
        /// </summary>
        private static Label NewCaption(string text)
        {
            Label lbl = new Label();
            lbl.AutoSize = true;
            lbl.Anchor = AnchorStyles.Left;
            lbl.Text = text;
            return lbl;
        }

        /// <summary>
        /// Fields are read-only and stretch across their column; in this form that is the fixed
        /// 340-pixel middle column.
        /// </summary>
        private static TextBox NewField()
        {
            TextBox tb = new TextBox();
            tb.ReadOnly = true;
            tb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            return tb;
        }

        /// <summary>
        /// Rows 0 to 6 pair a caption with a field, and row 6 adds the copy button in column 2. The
        /// key group fills row 7 and OK fills row 8, each spanning all three columns. Every row is
        /// auto-sized and the form uses GrowAndShrink, so the dialog's size follows the table. OK
        /// is both the accept and the cancel button, so Enter and Esc both close the form with
        /// DialogResult.OK.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpMain = new TableLayoutPanel();
            this.lblFrom = NewCaption("Действителен с:");
            this.tbFrom = NewField();
            this.lblTo = NewCaption("Действителен по:");
            this.tbTo = NewField();
            this.lblSubject = NewCaption("Владелец:");
            this.tbSubject = NewField();
            this.lblCertNum = NewCaption("Серийный номер:");
            this.tbCertNum = NewField();
            this.lblFingerprint = NewCaption("Отпечаток:");
            this.tbFingerprint = NewField();
            this.lblAlgorithm = NewCaption("Алгоритм:");
            this.tbAlgorithm = NewField();
            this.lblVpnString = NewCaption("Строка VPN:");
            this.tbVpnString = NewField();
            this.btnVpnstr2Clipboard = new Button();
            this.gbPrivKey = new GroupBox();
            this.btnSignAS = new Button();
            this.btnCipherAS = new Button();
            this.cbMode = new CheckBox();
            this.btnOK = new Button();
            this.tlpMain.SuspendLayout();
            this.gbPrivKey.SuspendLayout();
            this.SuspendLayout();
            //
            // tbSubject
            //
            this.tbSubject.Multiline = true;
            this.tbSubject.ScrollBars = ScrollBars.Vertical;
            this.tbSubject.Height = 60;
            this.lblSubject.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            this.lblSubject.Margin = new Padding(3, 6, 3, 3);
            //
            // btnVpnstr2Clipboard
            //
            this.btnVpnstr2Clipboard.Size = new Size(95, 24);
            this.btnVpnstr2Clipboard.Text = "Копировать";
            this.btnVpnstr2Clipboard.Click += new EventHandler(this.btnVpnstr2Clipboard_Click);
            //
            // btnSignAS (btnCipherAS на том же месте: Main показывает одну из двух)
            //
            this.btnSignAS.Location = new Point(12, 22);
            this.btnSignAS.Size = new Size(300, 26);
            this.btnSignAS.Text = "Использовать для подписи в АС клиенте";
            this.btnSignAS.Click += new EventHandler(this.btnSignAS_Click);
            //
            // btnCipherAS
            //
            this.btnCipherAS.Location = new Point(12, 22);
            this.btnCipherAS.Size = new Size(300, 26);
            this.btnCipherAS.Text = "Использовать для шифрования в АС клиенте";
            this.btnCipherAS.Visible = false;
            this.btnCipherAS.Click += new EventHandler(this.btnCipherAS_Click);
            //
            // cbMode
            //
            this.cbMode.Location = new Point(14, 56);
            this.cbMode.Size = new Size(300, 22);
            this.cbMode.Text = "Использовать тихий режим";
            //
            // gbPrivKey
            //
            this.gbPrivKey.Controls.Add(this.btnSignAS);
            this.gbPrivKey.Controls.Add(this.btnCipherAS);
            this.gbPrivKey.Controls.Add(this.cbMode);
            this.gbPrivKey.Dock = DockStyle.Fill;
            this.gbPrivKey.Height = 88;
            this.gbPrivKey.Text = "Закрытый ключ";
            //
            // btnOK
            //
            this.btnOK.Anchor = AnchorStyles.Right;
            this.btnOK.Size = new Size(85, 26);
            this.btnOK.Text = "OK";
            this.btnOK.DialogResult = DialogResult.OK;
            //
            // tlpMain
            //
            this.tlpMain.AutoSize = true;
            this.tlpMain.Location = new Point(8, 8);
            this.tlpMain.ColumnCount = 3;
            this.tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340F));
            this.tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpMain.RowCount = 9;
            for (int i = 0; i < this.tlpMain.RowCount; i++)
                this.tlpMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpMain.Controls.Add(this.lblFrom, 0, 0);
            this.tlpMain.Controls.Add(this.tbFrom, 1, 0);
            this.tlpMain.Controls.Add(this.lblTo, 0, 1);
            this.tlpMain.Controls.Add(this.tbTo, 1, 1);
            this.tlpMain.Controls.Add(this.lblSubject, 0, 2);
            this.tlpMain.Controls.Add(this.tbSubject, 1, 2);
            this.tlpMain.Controls.Add(this.lblCertNum, 0, 3);
            this.tlpMain.Controls.Add(this.tbCertNum, 1, 3);
            this.tlpMain.Controls.Add(this.lblFingerprint, 0, 4);
            this.tlpMain.Controls.Add(this.tbFingerprint, 1, 4);
            this.tlpMain.Controls.Add(this.lblAlgorithm, 0, 5);
            this.tlpMain.Controls.Add(this.tbAlgorithm, 1, 5);
            this.tlpMain.Controls.Add(this.lblVpnString, 0, 6);
            this.tlpMain.Controls.Add(this.tbVpnString, 1, 6);
            this.tlpMain.Controls.Add(this.btnVpnstr2Clipboard, 2, 6);
            this.tlpMain.Controls.Add(this.gbPrivKey, 0, 7);
            this.tlpMain.SetColumnSpan(this.gbPrivKey, 3);
            this.tlpMain.Controls.Add(this.btnOK, 0, 8);
            this.tlpMain.SetColumnSpan(this.btnOK, 3);
            //
            // CertKeyInfoForm
            //
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnOK;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Padding = new Padding(0, 0, 8, 8);
            this.Controls.Add(this.tlpMain);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "TorraVio - сведения о сертификате";
            this.gbPrivKey.ResumeLayout(false);
            this.tlpMain.ResumeLayout(false);
            this.tlpMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
