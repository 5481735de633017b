/*
 * A modal dialog that reads one WCF service name. OK stores the trimmed text in result and closes
 * with DialogResult.OK; Cancel closes through CancelButton and leaves result null.
 */
using System;
using System.ComponentModel;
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

        public UserService()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // An all-blank entry becomes an empty string that is still returned with OK, so the
            // caller must check for it.
            this.result = this.tbName.Text.Trim();
            this.DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components = null;
        private TextBox tbName;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.tbName = new TextBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // tbName
            // 
            this.tbName.Location = new Point(20, 15);
            this.tbName.Name = "tbName";
            this.tbName.Size = new Size(260, 25);
            this.tbName.TabIndex = 0;
            // 
            // btnOk
            // 
            this.btnOk.Location = new Point(110, 50);
            this.btnOk.Name = "btnOk";
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = Language.InputBox_OK();
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(200, 50);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = Language.Cancel();
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // UserService
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(300, 90);
            this.Controls.Add(this.tbName);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UserService";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = Language.UserService_Title();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
