/*
 * A PIN entry dialog with no validation of its own: OK and Cancel close it through their
 * DialogResult values, Enter and Esc are mapped to them, and TopMost keeps it above other windows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// Ввод PIN для входа в токен. Main заполняет тип и серийный номер токена
    /// и читает tbPassword после DialogResult.OK.
    /// </summary>
    public class LoginForm : Form
    {
        internal Label lblTokenType;
        internal Label lblTokenSerial;
        internal TextBox tbPassword;
        private Label lblTypeCaption;
        private Label lblSerialCaption;
        private Label lblPasswordCaption;
        private Button btnOK;
        private Button btnCancel;

        public LoginForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lblTypeCaption = new Label();
            this.lblTokenType = new Label();
            this.lblSerialCaption = new Label();
            this.lblTokenSerial = new Label();
            this.lblPasswordCaption = new Label();
            this.tbPassword = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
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
            this.lblTokenType.Size = new Size(190, 20);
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
            this.lblTokenSerial.Size = new Size(190, 20);
            this.lblTokenSerial.Font = new Font(this.Font, FontStyle.Bold);
            //
            // lblPasswordCaption
            //
            this.lblPasswordCaption.Location = new Point(12, 72);
            this.lblPasswordCaption.Size = new Size(120, 20);
            this.lblPasswordCaption.Text = "PIN:";
            //
            // tbPassword
            //
            this.tbPassword.Location = new Point(140, 69);
            this.tbPassword.Size = new Size(190, 20);
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.TabIndex = 0;
            //
            // btnOK
            //
            this.btnOK.Location = new Point(150, 108);
            this.btnOK.Size = new Size(85, 26);
            this.btnOK.Text = "OK";
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.TabIndex = 1;
            //
            // btnCancel
            //
            this.btnCancel.Location = new Point(245, 108);
            this.btnCancel.Size = new Size(85, 26);
            this.btnCancel.Text = "Отмена";
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.TabIndex = 2;
            //
            // LoginForm
            //
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(344, 148);
            this.Controls.Add(this.lblTypeCaption);
            this.Controls.Add(this.lblTokenType);
            this.Controls.Add(this.lblSerialCaption);
            this.Controls.Add(this.lblTokenSerial);
            this.Controls.Add(this.lblPasswordCaption);
            this.Controls.Add(this.tbPassword);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Text = "TorraVio - вход в токен";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
