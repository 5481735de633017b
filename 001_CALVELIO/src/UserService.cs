using System;
using System.Drawing;
using System.Windows.Forms;

namespace CALVELIO
{
    /// <summary>
    /// The add dialog of the WCF services list: one name, trimmed; null when cancelled.
    /// </summary>
    public class UserService : Form
    {
        public string result;

        private TextBox tbName;

        public UserService()
        {
            this.Text = Language.UserService_Title();
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(300, 90);

            this.tbName = new TextBox();
            this.tbName.Location = new Point(20, 15);
            this.tbName.Width = 260;
            this.Controls.Add(this.tbName);

            Button btnOk = new Button();
            btnOk.Text = Language.InputBox_OK();
            btnOk.Location = new Point(110, 50);
            btnOk.Click += new EventHandler(this.btnOk_Click);
            this.Controls.Add(btnOk);

            Button btnCancel = new Button();
            btnCancel.Text = Language.Cancel();
            btnCancel.Location = new Point(200, 50);
            btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            this.result = this.tbName.Text.Trim();
            this.DialogResult = DialogResult.OK;
        }
    }
}
