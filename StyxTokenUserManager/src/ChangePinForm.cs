/*
 * A PIN-change dialog, plus the shared PIN check that AutoLogonForm also calls. Pressing OK
 * validates in order, checking the current PIN first and then the two new entries. Only when both
 * pass is DialogResult set, which closes the modal form. Cancel closes it with DialogResult.Cancel
 * without any checks.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using AllaNex;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// Смена PIN. Закрывается с DialogResult.OK только если текущий PIN совпадает
    /// с сохраненным хэшем pinHashLE и оба новых PIN одинаковы; саму смену делает Main.
    /// </summary>
    public class ChangePinForm : Form
    {
        internal Label lblTokenType;
        internal Label lblTokenSerial;
        internal TextBox tbPIN;
        internal TextBox tbNewPIN1;
        internal TextBox tbNewPIN2;
        internal string pinHashLE;
        private Label lblTypeCaption;
        private Label lblSerialCaption;
        private Label lblPINCaption;
        private Label lblNewPIN1Caption;
        private Label lblNewPIN2Caption;
        private Button btnOK;
        private Button btnCancel;

        public ChangePinForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Сравнивает хэш ГОСТ Р 34.11-94 введенного PIN с сохраненным (hex, как его хранит Main).
        /// </summary>
        internal static bool CheckPin(string pin, string pinHashLE)
        {
            // With no stored hash, every PIN is rejected without creating a hash provider.
            if (String.IsNullOrEmpty(pinHashLE))
                return false;
            // A provider is created for each call and disposed on exit; if creating it fails, the
            // exception goes to the callers, which both catch it.
            using (SxHashAlgorithm hashAlg = new SxHashAlgorithm("GOST_R_34.11-94", "AllaNex Provider"))
            {
                string hash = hashAlg.GetHashHexLE(Encoding.UTF8.GetBytes(pin));
                // Case is ignored, so hex digits in either case match, e.g. AB01 equals ab01.
                return String.Equals(hash, pinHashLE, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                if (!CheckPin(tbPIN.Text, pinHashLE))
                {
                    MessageBox.Show("Текущий PIN введен неверно.", "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    tbPIN.SelectAll();
                    tbPIN.Focus();
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка проверки PIN: " + ex.Message, "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Ordinal comparison: the two entries must match character for character.
            if (tbNewPIN1.Text != tbNewPIN2.Text)
            {
                MessageBox.Show("Новый PIN и его подтверждение не совпадают.", "TorraVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                tbNewPIN2.SelectAll();
                tbNewPIN2.Focus();
                return;
            }
            // Setting DialogResult closes the modal form; btnOK has no DialogResult of its own, so
            // the failure paths above leave the form open.
            this.DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.lblTypeCaption = new Label();
            this.lblTokenType = new Label();
            this.lblSerialCaption = new Label();
            this.lblTokenSerial = new Label();
            this.lblPINCaption = new Label();
            this.tbPIN = new TextBox();
            this.lblNewPIN1Caption = new Label();
            this.tbNewPIN1 = new TextBox();
            this.lblNewPIN2Caption = new Label();
            this.tbNewPIN2 = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            //
            // lblTypeCaption
            //
            this.lblTypeCaption.Location = new Point(12, 15);
            this.lblTypeCaption.Size = new Size(150, 20);
            this.lblTypeCaption.Text = "Тип токена:";
            //
            // lblTokenType
            //
            this.lblTokenType.Location = new Point(170, 15);
            this.lblTokenType.Size = new Size(190, 20);
            this.lblTokenType.Font = new Font(this.Font, FontStyle.Bold);
            //
            // lblSerialCaption
            //
            this.lblSerialCaption.Location = new Point(12, 40);
            this.lblSerialCaption.Size = new Size(150, 20);
            this.lblSerialCaption.Text = "Серийный номер:";
            //
            // lblTokenSerial
            //
            this.lblTokenSerial.Location = new Point(170, 40);
            this.lblTokenSerial.Size = new Size(190, 20);
            this.lblTokenSerial.Font = new Font(this.Font, FontStyle.Bold);
            //
            // lblPINCaption
            //
            this.lblPINCaption.Location = new Point(12, 72);
            this.lblPINCaption.Size = new Size(150, 20);
            this.lblPINCaption.Text = "Текущий PIN:";
            //
            // tbPIN
            //
            this.tbPIN.Location = new Point(170, 69);
            this.tbPIN.Size = new Size(190, 20);
            this.tbPIN.PasswordChar = '*';
            this.tbPIN.TabIndex = 0;
            //
            // lblNewPIN1Caption
            //
            this.lblNewPIN1Caption.Location = new Point(12, 100);
            this.lblNewPIN1Caption.Size = new Size(150, 20);
            this.lblNewPIN1Caption.Text = "Новый PIN:";
            //
            // tbNewPIN1
            //
            this.tbNewPIN1.Location = new Point(170, 97);
            this.tbNewPIN1.Size = new Size(190, 20);
            this.tbNewPIN1.PasswordChar = '*';
            this.tbNewPIN1.TabIndex = 1;
            //
            // lblNewPIN2Caption
            //
            this.lblNewPIN2Caption.Location = new Point(12, 128);
            this.lblNewPIN2Caption.Size = new Size(150, 20);
            this.lblNewPIN2Caption.Text = "Подтверждение PIN:";
            //
            // tbNewPIN2
            //
            this.tbNewPIN2.Location = new Point(170, 125);
            this.tbNewPIN2.Size = new Size(190, 20);
            this.tbNewPIN2.PasswordChar = '*';
            this.tbNewPIN2.TabIndex = 2;
            //
            // btnOK
            //
            this.btnOK.Location = new Point(180, 164);
            this.btnOK.Size = new Size(85, 26);
            this.btnOK.Text = "OK";
            this.btnOK.TabIndex = 3;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            //
            // btnCancel
            //
            this.btnCancel.Location = new Point(275, 164);
            this.btnCancel.Size = new Size(85, 26);
            this.btnCancel.Text = "Отмена";
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.TabIndex = 4;
            //
            // ChangePinForm
            //
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(374, 204);
            this.Controls.Add(this.lblTypeCaption);
            this.Controls.Add(this.lblTokenType);
            this.Controls.Add(this.lblSerialCaption);
            this.Controls.Add(this.lblTokenSerial);
            this.Controls.Add(this.lblPINCaption);
            this.Controls.Add(this.tbPIN);
            this.Controls.Add(this.lblNewPIN1Caption);
            this.Controls.Add(this.tbNewPIN1);
            this.Controls.Add(this.lblNewPIN2Caption);
            this.Controls.Add(this.tbNewPIN2);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "TorraVio - смена PIN";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
