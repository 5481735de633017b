using System;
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

        private NumericUpDown nudMinutes;
        private Button btnOk;
        private Button btnCancel;

        public Learning()
        {
            this.Text = Language.Learning_Title();
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(260, 110);

            Label label = new Label();
            label.Text = Language.Learning_Minutes();
            label.Location = new Point(20, 20);
            label.AutoSize = true;
            this.Controls.Add(label);

            this.nudMinutes = new NumericUpDown();
            this.nudMinutes.Minimum = 1;
            this.nudMinutes.Maximum = 1440;
            this.nudMinutes.Value = 30;
            this.nudMinutes.Location = new Point(150, 18);
            this.nudMinutes.Width = 80;
            this.Controls.Add(this.nudMinutes);

            this.btnOk = new Button();
            this.btnOk.Text = Language.InputBox_OK();
            this.btnOk.Location = new Point(60, 65);
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.Controls.Add(this.btnOk);

            this.btnCancel = new Button();
            this.btnCancel.Text = Language.Cancel();
            this.btnCancel.Location = new Point(150, 65);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(this.btnCancel);

            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
        }

        /// <summary>
        /// Learning lasts the chosen minutes from now.
        /// </summary>
        public void Start(int minutes)
        {
            DateTime until = DateTime.UtcNow.AddMinutes(minutes);
            long epoch = (long)(until - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            tool.WriteConfig("local.learn.EPOCH", epoch.ToString());
            this.result = string.Format(Language.Learning_Until(), until.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            this.Start((int)this.nudMinutes.Value);
            this.DialogResult = DialogResult.OK;
        }
    }
}
