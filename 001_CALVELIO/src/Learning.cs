/*
 * A modal dialog that asks how many minutes to learn, turns the end time into seconds since the
 * Unix epoch and stores it under local.learn.EPOCH. It leaves a localized confirmation in result
 * for the caller. Cancel closes through the form's CancelButton without writing anything, so
 * result stays null.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CALVELIO
{
    /// <summary>
    /// Hot-code learning: the agent learns while the time is before local.learn.EPOCH (Unix
    /// seconds) and writes log\learning.dat, which WriteJson folds into JalveRel.json.
    /// </summary>
    public class Learning : Form
    {
        public string result;

        public Learning()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Learning lasts the chosen minutes from now.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // The spinner is limited to 1..1440 with 30 as the default; for example, 30 minutes
            // starting at 10:00 UTC gives 10:30 UTC.
            DateTime until = DateTime.UtcNow.AddMinutes((int)this.nudMinutes.Value);
            // The cast keeps only the whole seconds elapsed after JalveRel.Tool.Time.UnixEpoch;
            // this number is the stored value.
            long epoch = (long)(until - JalveRel.Tool.Time.UnixEpoch).TotalSeconds;
            tool.WriteConfig("local.learn.EPOCH", epoch.ToString());
            // The message shows the same instant in local time; setting DialogResult then closes
            // the modal dialog.
            this.result = string.Format(Language.Learning_Until(), until.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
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
        private Label labelMinutes;
        private NumericUpDown nudMinutes;
        private Button btnOk;
        private Button btnCancel;

        private void InitializeComponent()
        {
            this.labelMinutes = new Label();
            this.nudMinutes = new NumericUpDown();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            ((ISupportInitialize)(this.nudMinutes)).BeginInit();
            this.SuspendLayout();
            // 
            // labelMinutes
            // 
            this.labelMinutes.AutoSize = true;
            this.labelMinutes.Location = new Point(20, 20);
            this.labelMinutes.Name = "labelMinutes";
            this.labelMinutes.Text = Language.Learning_Minutes();
            // 
            // nudMinutes
            // 
            this.nudMinutes.Location = new Point(165, 18);
            this.nudMinutes.Maximum = new decimal(new int[] { 1440, 0, 0, 0 });
            this.nudMinutes.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudMinutes.Name = "nudMinutes";
            this.nudMinutes.Size = new Size(80, 25);
            this.nudMinutes.TabIndex = 0;
            this.nudMinutes.Value = new decimal(new int[] { 30, 0, 0, 0 });
            // 
            // btnOk
            // 
            this.btnOk.Location = new Point(60, 65);
            this.btnOk.Name = "btnOk";
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = Language.InputBox_OK();
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(150, 65);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = Language.Cancel();
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // Learning
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(260, 110);
            this.Controls.Add(this.labelMinutes);
            this.Controls.Add(this.nudMinutes);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Learning";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = Language.Learning_Title();
            ((ISupportInitialize)(this.nudMinutes)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
