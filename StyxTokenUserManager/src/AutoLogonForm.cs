/*
 * A dialog that turns auto-logon for one token on or off, using the token type, serial label,
 * stored PIN hash and current state that the caller fills in. On each button press the entered PIN
 * is checked against the hash before any native call. The serial label's hex text is then turned
 * into bytes, and the native return code decides whether the form flips its state and repaints the
 * status. InitializeComponent gives the button and status no text, so they stay blank until the
 * caller sets them or the first toggle succeeds.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using AllaNex;
using StyxUtils;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// Включение и отключение автовхода: сохраненный PIN токена ставится (SxU_EncPIN)
    /// или удаляется (SxU_DelPIN) после проверки введенного PIN по хэшу pinHashLE.
    /// </summary>
    public class AutoLogonForm : Form
    {
        internal Label lblTokenType;
        internal Label lblTokenSerial;
        /// <summary>
        /// Passed unchanged to both the delete and the store call.
        /// </summary>
        internal uint dwTokenType;
        /// <summary>
        /// Hex digest that the entered PIN is compared with; when it is null or empty, CheckPin
        /// rejects every PIN.
        /// </summary>
        internal string pinHashLE;
        /// <summary>
        /// Chooses between deleting and storing, and flips only after a zero return code, so it
        /// follows the last successful native call.
        /// </summary>
        internal bool bAutoLogonEnabled;
        internal Button btnAutoLogon;
        internal Label lblStatus;
        internal TextBox tbStatus;
        internal TextBox tbPIN;
        private Label lblTypeCaption;
        private Label lblSerialCaption;
        private Label lblPINCaption;
        private Button btnClose;

        public AutoLogonForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters: the PIN check comes first so a wrong PIN never reaches the native calls,
        /// and any nonzero code or exception returns before the flip, leaving the state and text as
        /// they were.
        /// </summary>
        private void btnAutoLogon_Click(object sender, EventArgs e)
        {
            try
            {
                if (!ChangePinForm.CheckPin(tbPIN.Text, pinHashLE))
                {
                    MessageBox.Show("PIN введен неверно.", "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    tbPIN.SelectAll();
                    tbPIN.Focus();
                    return;
                }

                uint rc;
                // The serial is read back from the label text, so the caller must put it there in
                // the hex form the parser accepts.
                byte[] serial = SxUtils.HexStringToByteArray(lblTokenSerial.Text);
                if (bAutoLogonEnabled)
                {
                    rc = CNGUnsafe.SxU_DelPIN(dwTokenType, serial, (uint)serial.Length);
                }
                else
                {
                    // The PIN is stored as UTF-8 bytes, the same encoding CheckPin hashes.
                    byte[] pinBytes = Encoding.UTF8.GetBytes(tbPIN.Text);
                    rc = CNGUnsafe.SxU_EncPIN(dwTokenType, serial, (uint)serial.Length, pinBytes, (uint)pinBytes.Length);
                }
                if (rc != 0)
                {
                    // The code prints as eight hex digits, e.g. rc = 0x1F shows as 0x0000001F.
                    MessageBox.Show((bAutoLogonEnabled ? "Ошибка отключения автовхода: 0x" : "Ошибка включения автовхода: 0x") + rc.ToString("X8"),
                                    "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка автовхода: " + ex.Message, "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            bAutoLogonEnabled = !bAutoLogonEnabled;
            // Cleared after every successful toggle, so the next action needs the PIN typed again.
            tbPIN.Text = "";
            tbPIN.Focus();
            if (bAutoLogonEnabled)
            {
                btnAutoLogon.Text = "Отключить автовход";
                lblStatus.BackColor = Color.Orange;
                lblStatus.Text = "Автовход включен";
                tbStatus.Text = "Введите PIN и отключите автовход.";
            }
            else
            {
                btnAutoLogon.Text = "Включить автовход";
                lblStatus.BackColor = Color.LightGreen;
                lblStatus.Text = "Автовход отключен";
                tbStatus.Text = "Введите PIN и включите автовход";
            }
        }

        private void InitializeComponent()
        {
            this.lblTypeCaption = new Label();
            this.lblTokenType = new Label();
            this.lblSerialCaption = new Label();
            this.lblTokenSerial = new Label();
            this.lblStatus = new Label();
            this.tbStatus = new TextBox();
            this.lblPINCaption = new Label();
            this.tbPIN = new TextBox();
            this.btnAutoLogon = new Button();
            this.btnClose = new Button();
            this.SuspendLayout();
            //
            // lblTypeCaption
            //
            this.lblTypeCaption.Location = new Point(12, 15);
            this.lblTypeCaption.Size = new Size(120, 20);
            this.lblTypeCaption.Text = "Тип токена:";
            //
            // lblTokenType
            //
            this.lblTokenType.Location = new Point(140, 15);
            this.lblTokenType.Size = new Size(220, 20);
            this.lblTokenType.Font = new Font(this.Font, FontStyle.Bold);
            //
            // lblSerialCaption
            //
            this.lblSerialCaption.Location = new Point(12, 40);
            this.lblSerialCaption.Size = new Size(120, 20);
            this.lblSerialCaption.Text = "Серийный номер:";
            //
            // lblTokenSerial
            //
            this.lblTokenSerial.Location = new Point(140, 40);
            this.lblTokenSerial.Size = new Size(220, 20);
            this.lblTokenSerial.Font = new Font(this.Font, FontStyle.Bold);
            //
            // lblStatus
            //
            this.lblStatus.Location = new Point(12, 68);
            this.lblStatus.Size = new Size(348, 24);
            this.lblStatus.BorderStyle = BorderStyle.FixedSingle;
            this.lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            this.lblStatus.Font = new Font(this.Font, FontStyle.Bold);
            //
            // tbStatus
            //
            this.tbStatus.Location = new Point(12, 100);
            this.tbStatus.Size = new Size(348, 20);
            this.tbStatus.ReadOnly = true;
            this.tbStatus.TabStop = false;
            //
            // lblPINCaption
            //
            this.lblPINCaption.Location = new Point(12, 134);
            this.lblPINCaption.Size = new Size(120, 20);
            this.lblPINCaption.Text = "PIN:";
            //
            // tbPIN
            //
            this.tbPIN.Location = new Point(140, 131);
            this.tbPIN.Size = new Size(220, 20);
            this.tbPIN.PasswordChar = '*';
            this.tbPIN.TabIndex = 0;
            //
            // btnAutoLogon
            //
            this.btnAutoLogon.Location = new Point(120, 168);
            this.btnAutoLogon.Size = new Size(145, 26);
            this.btnAutoLogon.TabIndex = 1;
            this.btnAutoLogon.Click += new EventHandler(this.btnAutoLogon_Click);
            //
            // btnClose
            //
            this.btnClose.Location = new Point(275, 168);
            this.btnClose.Size = new Size(85, 26);
            this.btnClose.Text = "Закрыть";
            this.btnClose.DialogResult = DialogResult.Cancel;
            this.btnClose.TabIndex = 2;
            //
            // AutoLogonForm
            //
            this.AcceptButton = this.btnAutoLogon;
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(374, 208);
            this.Controls.Add(this.lblTypeCaption);
            this.Controls.Add(this.lblTokenType);
            this.Controls.Add(this.lblSerialCaption);
            this.Controls.Add(this.lblTokenSerial);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.tbStatus);
            this.Controls.Add(this.lblPINCaption);
            this.Controls.Add(this.tbPIN);
            this.Controls.Add(this.btnAutoLogon);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "TorraVio - автовход";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
