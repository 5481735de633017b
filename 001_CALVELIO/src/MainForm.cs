/*
 * Edits the agent settings and switches profiling on or off, keeping every value in the config
 * through `tool.ReadConfig`/`tool.WriteConfig`. The constructors build the controls and then copy
 * the config into them. Settings are written back whenever the config tab is left or the window
 * loses focus, and again when profiling starts. Starting stops early if any .dmp file is in the
 * log folder. While profiling is on, a timer checks for such a file every 3 seconds and turns
 * profiling off when one appears. The one-argument constructor sets uninstall mode, which blocks
 * closing while profiling is on and closes the form after a disable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Management;
using System.IO;
using System.Web;
using System.EnterpriseServices;
using System.EnterpriseServices.Internal;
using System.Drawing;

namespace CALVELIO
{
    public class MainForm : Form
    {
        /// <summary>
        /// Set only by the string constructor. It makes FormClosing refuse to close while profiling
        /// is on, and makes btDisable_Click close the form instead of refreshing it.
        /// </summary>
        bool uninstallMode = false;
        /// <summary>
        /// Counts double-clicks on label8 and is never reset. The third double-click and every one
        /// after it opens the host and port prompts.
        /// </summary>
        int privateCount;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageIIS;
        private System.Windows.Forms.Button btDisable;
        private System.Windows.Forms.Button btStartProfiler;
        private System.Windows.Forms.RichTextBox LogTextBox;
        private System.Windows.Forms.TabPage tabPageConfig;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox tbLogCount;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox tbLogSize;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox cbSSL;
        private System.Windows.Forms.CheckBox cbAudit;
        private System.Windows.Forms.ComboBox cbAgentLogLevel;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox tbLicense;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button UserCodeButton;
        private System.Windows.Forms.Button processButton;
        private System.Windows.Forms.TextBox tbProcess;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button buttonLearn;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelLang;
        /// <summary>
        /// Runs only while refreshUI finds profiling enabled. Its 3000 ms interval is set in
        /// InitializeComponent.
        /// </summary>
        private System.Windows.Forms.Timer CrashTimer;

        public MainForm()
        {
            // With no ini present, a config is added with a null license before readConfig copies
            // values into the controls.
            if (!tool.IniExists())
            {
                tool.AddConfig(null);
            }
            
			InitializeComponent();
            this.InitButtonLearn();
            this.readConfig();
        }

        /// <summary>
        /// The argument's value is never read; choosing this overload is what turns on uninstall
        /// mode. Unlike the other constructor, it does not create a missing ini first.
        /// </summary>
        public MainForm(string arg)
        {
            uninstallMode = true;
            InitializeComponent();
            this.InitButtonLearn();
            this.readConfig();
        }

        void InitButtonLearn()
        {
            // The learn button is usable only while profiling is on. The check is repeated on
            // every tab change.
            if(tool.profilerEnabled())
            {
                this.buttonLearn.Enabled = true;
            }
            else
            {
                this.buttonLearn.Enabled = false;
            }
        }

        void Log(string l)
        {
            // The on-screen line gets a local timestamp and a " | " separator; tool.Log receives
            // only the bare text.
            LogTextBox.AppendText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss | "));
            LogTextBox.AppendText(l);
            LogTextBox.AppendText("\r\n");
            tool.Log(l);
        }

        void readConfig()
        {
            this.tbLicense.Text = tool.ReadConfig("nbs.license");
            this.cbAgentLogLevel.Text = tool.ReadConfig("nbs.agent_log_level");
            this.tbLogSize.Text = tool.ReadConfig("nbs.max_log_size");
            this.tbLogCount.Text = tool.ReadConfig("nbs.max_log_count");
            this.tbProcess.Text = tool.ReadConfig("local.process");
            // Booleans are stored with bool.ToString, giving "True" or "False". Equals compares
            // case-sensitively, so a stored "true" leaves the box unchecked.
            this.cbAudit.Checked = tool.ReadConfig("nbs.audit_mode").Equals(true.ToString());
            this.cbSSL.Checked = tool.ReadConfig("nbs.ssl").Equals(true.ToString());
        }

        /// <summary>
        /// Text fields are trimmed before saving, so " 50 " is stored as "50". This runs on
        /// config-tab Leave, on form Deactivate and at the start of StartProfiler.
        /// </summary>
        void SaveSettings(bool needlog)
        {
            tool.WriteConfig("nbs.license", this.tbLicense.Text.Trim());
            tool.WriteConfig("nbs.agent_log_level", this.cbAgentLogLevel.Text.Trim());
            tool.WriteConfig("nbs.max_log_size", this.tbLogSize.Text.Trim());
            tool.WriteConfig("nbs.max_log_count", this.tbLogCount.Text.Trim());
            tool.WriteConfig("nbs.audit_mode", this.cbAudit.Checked.ToString());
            tool.WriteConfig("nbs.ssl", this.cbSSL.Checked.ToString());
            tool.WriteConfig("local.process", this.tbProcess.Text.Trim());
            // Passing false writes the JSON file without log entries; StartProfiler later writes
            // it again with them once the environment is set.
            tool.WriteJson(false);
        }

        void refreshUI()
        {
            // profilerEnabled is the only input, so exactly one of the two buttons is enabled. The
            // title and the crash timer follow the same value.
            this.btDisable.Enabled = tool.profilerEnabled();
            this.btStartProfiler.Enabled = !this.btDisable.Enabled;
            this.Text = Language.MainForm_Title(this.btDisable.Enabled);
            this.CrashTimer.Enabled = this.btDisable.Enabled;
        }

        string hasDumped()
        {
            // Searches the folder that holds the log file. It returns the first .dmp path found,
            // or "" when there is none; callers test Length.
            string dmppath = Path.GetDirectoryName(tool.GetLogPath());
            string[] dmpfiles = Directory.GetFiles(dmppath, "*.dmp");
            foreach (string dmp in dmpfiles)
            {
                return dmp;
            }

            return "";
        }

        private void btStartProfiler_Click(object sender, EventArgs e)
        {
            this.StartProfiler();
        }

        public void StartProfiler()
        {
            // If a dump exists, nothing is saved and the profiler environment is left untouched;
            // the user only sees the hint.
            string dmp = hasDumped();
            if (dmp.Length > 0)
            {
                string hint = "探针发生故障，请将" + Path.GetDirectoryName(tool.GetLogPath()) + "文件夹打包发送给听云用以追踪问题";
                this.Log(hint);
                MessageBox.Show(hint, "", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            SaveSettings(/*needlog*/true);
            Log(Language.MainForm_Start());
            // A non-empty EPOCH other than "0" is reset to "0" and logged as cancelled. Both empty
            // and "0" pass through unchanged.
            string epoch = tool.ReadConfig("local.learn.EPOCH");
            if(!string.IsNullOrEmpty(epoch) && epoch != "0")
            {
                tool.WriteConfig("local.learn.EPOCH", "0");
                Log(Language.MainForm_Learning_cancel());
            }
            // The environment is added and the service reset before WriteJson(true). refreshUI
            // runs last, so the buttons and title show the state after these calls.
            tool.addProfilerEnv();
            tool.ResetService();
            tool.WriteJson(true);
            refreshUI();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // In uninstall mode the window cannot be closed while profiling is on; the disable
            // button is the way out, and it closes the form itself.
            if(uninstallMode)
            {
                if (tool.profilerEnabled())
                {
                    MessageBox.Show(Language.Uninstall_Hint(), "", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                }    
            }
        }

        private void btDisable_Click(object sender, EventArgs e)
        {
            // When the form closes afterwards in uninstall mode, MainForm_FormClosing checks
            // profilerEnabled again and cancels if it still reports true.
            this.Log(Language.MainForm_Stop());
            tool.removeProfilerEnv();
            tool.ResetService();
            if (uninstallMode)
            {
                this.Close();
                return;
            }
            refreshUI();
        }

        private void tabPageConfig_Leave(object sender, EventArgs e)
        {
            // Saves on leaving the config tab, so edits persist without a save button.
            this.SaveSettings(/*needlog*/false);
        }

        private void MainForm_Deactivate(object sender, EventArgs e)
        {
            // Saving again on Deactivate keeps edits made on the config tab when the user switches
            // to another window without changing tab.
            this.SaveSettings(/*needlog*/false);
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            // While the license box is empty, every activation moves to the config tab and focuses
            // that box.
            if (this.tbLicense.Text.Length == 0)
            {
                tabControl1.SelectedTab = tabPageConfig;
                this.tbLicense.Focus();
            }
        }

        /// <summary>
        /// Shows a modal box with only an OK button and returns the text however the box was
        /// closed, including through the title-bar close. The return value is evaluated before the
        /// finally block disposes the form.
        /// </summary>
        private string InputBox(string Caption, string Hint, string Default)
        {
            //建立窗体
            Form frmInputBox = new Form();
            frmInputBox.MinimizeBox =false;
            frmInputBox.MaximizeBox =false;
            frmInputBox.StartPosition = FormStartPosition.CenterScreen;
            frmInputBox.Width = 240;
            frmInputBox.Height = 200;
            frmInputBox.Text = Caption;

            //建立文本标签
            Label lblInputBox = new Label();
            lblInputBox.Text = Hint;
            lblInputBox.Left = 30;
            lblInputBox.Top = 20;
            lblInputBox.Parent = frmInputBox;
            lblInputBox.AutoSize = true;

            //建立文本框
            TextBox tbxInPutMessage = new TextBox();
            tbxInPutMessage.Left = 30;
            tbxInPutMessage.Top = 45;
            tbxInPutMessage.Width = 160;
            tbxInPutMessage.Parent = frmInputBox;
            tbxInPutMessage.Text = Default;
            tbxInPutMessage.SelectAll();
  
            //建立确定按钮
            Button btnOk = new Button();
            btnOk.Left=80;
            btnOk.Top=100;
            btnOk.Parent=frmInputBox;
            btnOk.Text=Language.InputBox_OK();
            frmInputBox.AcceptButton=btnOk;                                   //让btnOk成为按回车键就会被自动执行的事件
            btnOk.DialogResult = DialogResult.OK;    //设置窗体返回值
 
            try
            {
                frmInputBox.ShowDialog();                             //以对话框方式显示窗体
                return tbxInPutMessage.Text;                                          //返回窗体的文字值
            }
            finally
            {
                frmInputBox.Dispose();         //释放资源
            }
        }

        private void label8_DoubleClick(object sender, EventArgs e)
        {
            privateCount++;
            if (privateCount > 2)
            {
                // Each prompt starts from the stored value. Clearing the host writes null for
                // nbs.host. A non-empty host also ticks the audit box, which reaches the config on
                // the next SaveSettings.
                string private_host = InputBox("私有化部署", "redirect服务器地址", tool.ReadConfig("nbs.host"));
                string private_port = InputBox("私有化部署", "redirect服务器端口", tool.ReadConfig("nbs.port"));
                if (private_host.Length == 0)
                {
                    tool.WriteConfig("nbs.host", null);
                }
                else
                {
                    tool.WriteConfig("nbs.host", private_host);
                    cbAudit.Checked = true;
                }
                if (private_port.Length == 0)
                {
                    tool.WriteConfig("nbs.port", null);
                }
                else
                {
                    tool.WriteConfig("nbs.port", private_port);
                }
            }
        }

        private void UserCodeButton_Click(object sender, EventArgs e)
        {
            UserCode uc = new UserCode();
            if(uc.HasCodeFile)
            {
                uc.ShowDialog();
                return;
            }
            if(tool.profilerEnabled())
            {
                MessageBox.Show(Language.UserCode_CreateHint(), Language.UserCode_DoNotFindUserCodeHint());
                return;
            }
            MessageBox.Show(Language.UserCode_StartProfilerHint(), Language.UserCode_DoNotFindUserCodeHint());
        }

        private void processButton_Click(object sender, EventArgs e)
        {
            List<string> oldlist = new List<string>();
            // Entries may be separated by commas or semicolons, and empty pieces are dropped; for
            // example, "a.exe,b.exe;" becomes [a.exe, b.exe]. The list is written back joined only
            // by ";".
            foreach(string s in tbProcess.Text.Split(new char[]{',', ';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                oldlist.Add(s);
            }
            UserProcess up = new UserProcess(oldlist);
            up.ShowDialog();
            // A null result leaves the text box and the environment unchanged.
            if(up.result != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach(string s in up.result)
                {
                    if(sb.Length > 0)
                    {
                        sb.Append(";");
                    }
                    sb.Append(s);
                    // After the loop, oldlist holds only the names the user removed. For example,
                    // old [a, b] with result [a] leaves [b], and only b gets its environment
                    // removed and its service reset.
                    oldlist.Remove(s);
                }
                tbProcess.Text = sb.ToString();
                if(oldlist.Count > 0)
                {
                    tool.removeProfilerEnv(oldlist);
                    tool.ResetService(oldlist);
                }
            }
        }
        private void MainForm_Load(object sender, EventArgs e)
        {
            // RefreshLanguage ends in refreshUI, which sets the title, so the logged text is the
            // localized title for the current state.
            this.RefreshLanguage();
            this.Log(this.Text);
        }

        private void labelLang_Click(object sender, EventArgs e)
        {
            // The language is switched first, then every label is relabelled, and refreshUI
            // rebuilds the title.
            Language.Change();
            this.RefreshLanguage();
        }

        void RefreshLanguage()
        {
            tabPageIIS.Text = Language.MainForm_IIS();
            tabPageConfig.Text = Language.MainForm_Config();
            btStartProfiler.Text = Language.MainForm_Start();
            btDisable.Text = Language.MainForm_Stop();
            label1.Text = Language.MainForm_License();
            label4.Text = Language.MainForm_Loglevel();
            label3.Text = Language.MainForm_LogSize();
            label6.Text = Language.MainForm_LogNum();
            label7.Text = Language.MainForm_Assembly();
            label8.Text = Language.MainForm_MustRestart();
            label5.Text = Language.MainForm_WCF();
            label2.Text = Language.MainForm_HotCode();
            this.cbAudit.Text = Language.MainForm_Audit();
            this.cbSSL.Text = Language.MainForm_SSL();
            this.buttonLearn.Text = Language.MainForm_Learning();
            this.UserCodeButton.Text = Language.MainForm_UserCode();
            labelLang.Text = Language.ChangeName;
            refreshUI();
        }

        private void tabPageIIS_Enter(object sender, EventArgs e)
        {
            // Both tabs' Enter events are wired here. The language label moves to whichever tab is
            // shown, so it stays visible.
            this.labelLang.Parent = sender as Control;
        }


        private void CrashTimer_Tick(object sender, EventArgs e)
        {
            string dmp = hasDumped();
            if (dmp.Length > 0)
            {
                // The timer is stopped first so later ticks do not repeat the disable.
                // btDisable_Click ignores its arguments; in uninstall mode it also closes the
                // form.
                CrashTimer.Enabled = false;
                Log(dmp);
                btDisable_Click(null, null);
                tool.LogEvents(3);
            }
        }
        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Rechecked on each tab switch, so the button follows profiling turned on or off on
            // the other tab.
            this.InitButtonLearn();
        }

        private void buttonLearn_Click(object sender, EventArgs e)
        {
            Learning l = new Learning();
            l.ShowDialog();
            // A null result is treated and logged as a cancel.
            if(l.result != null)
            {
                this.Log(l.result);
            }
            else
            {
                this.Log(Language.MainForm_Learning_cancel());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both tab pages' Enter events go to tabPageIIS_Enter. The text box defaults here ("2",
        /// "50", SSL checked) are replaced by readConfig, which runs after this method.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageIIS = new System.Windows.Forms.TabPage();
            this.labelLang = new System.Windows.Forms.Label();
            this.LogTextBox = new System.Windows.Forms.RichTextBox();
            this.btDisable = new System.Windows.Forms.Button();
            this.btStartProfiler = new System.Windows.Forms.Button();
            this.tabPageConfig = new System.Windows.Forms.TabPage();
            this.buttonLearn = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.processButton = new System.Windows.Forms.Button();
            this.tbProcess = new System.Windows.Forms.TextBox();
            this.UserCodeButton = new System.Windows.Forms.Button();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.tbLogCount = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.tbLogSize = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cbSSL = new System.Windows.Forms.CheckBox();
            this.cbAudit = new System.Windows.Forms.CheckBox();
            this.cbAgentLogLevel = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tbLicense = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.CrashTimer = new System.Windows.Forms.Timer(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPageIIS.SuspendLayout();
            this.tabPageConfig.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabPageIIS);
            this.tabControl1.Controls.Add(this.tabPageConfig);
            this.tabControl1.Location = new System.Drawing.Point(0, 2);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(2);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(357, 373);
            this.tabControl1.TabIndex = 0;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabPageIIS
            // 
            this.tabPageIIS.Controls.Add(this.labelLang);
            this.tabPageIIS.Controls.Add(this.LogTextBox);
            this.tabPageIIS.Controls.Add(this.btDisable);
            this.tabPageIIS.Controls.Add(this.btStartProfiler);
            this.tabPageIIS.Location = new System.Drawing.Point(4, 22);
            this.tabPageIIS.Margin = new System.Windows.Forms.Padding(2);
            this.tabPageIIS.Name = "tabPageIIS";
            this.tabPageIIS.Padding = new System.Windows.Forms.Padding(2);
            this.tabPageIIS.Size = new System.Drawing.Size(349, 347);
            this.tabPageIIS.TabIndex = 0;
            this.tabPageIIS.Text = "监控";
            this.tabPageIIS.UseVisualStyleBackColor = true;
            this.tabPageIIS.Enter += new System.EventHandler(this.tabPageIIS_Enter);
            // 
            // labelLang
            // 
            this.labelLang.AutoSize = true;
            this.labelLang.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelLang.Location = new System.Drawing.Point(330, 2);
            this.labelLang.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelLang.Name = "labelLang";
            this.labelLang.Size = new System.Drawing.Size(19, 14);
            this.labelLang.TabIndex = 30;
            this.labelLang.Text = "En";
            this.labelLang.Click += new System.EventHandler(this.labelLang_Click);
            // 
            // LogTextBox
            // 
            this.LogTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.LogTextBox.Location = new System.Drawing.Point(0, 193);
            this.LogTextBox.Margin = new System.Windows.Forms.Padding(2);
            this.LogTextBox.Name = "LogTextBox";
            this.LogTextBox.ReadOnly = true;
            this.LogTextBox.Size = new System.Drawing.Size(352, 154);
            this.LogTextBox.TabIndex = 8;
            this.LogTextBox.Text = "";
            // 
            // btDisable
            // 
            this.btDisable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btDisable.Location = new System.Drawing.Point(68, 114);
            this.btDisable.Margin = new System.Windows.Forms.Padding(2);
            this.btDisable.Name = "btDisable";
            this.btDisable.Size = new System.Drawing.Size(210, 34);
            this.btDisable.TabIndex = 7;
            this.btDisable.Text = "禁用监控";
            this.btDisable.Click += new System.EventHandler(this.btDisable_Click);
            // 
            // btStartProfiler
            // 
            this.btStartProfiler.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btStartProfiler.Location = new System.Drawing.Point(68, 45);
            this.btStartProfiler.Margin = new System.Windows.Forms.Padding(2);
            this.btStartProfiler.Name = "btStartProfiler";
            this.btStartProfiler.Size = new System.Drawing.Size(210, 34);
            this.btStartProfiler.TabIndex = 5;
            this.btStartProfiler.Text = "启用监控";
            this.btStartProfiler.Click += new System.EventHandler(this.btStartProfiler_Click);
            // 
            // tabPageConfig
            // 
            this.tabPageConfig.Controls.Add(this.buttonLearn);
            this.tabPageConfig.Controls.Add(this.label2);
            this.tabPageConfig.Controls.Add(this.label5);
            this.tabPageConfig.Controls.Add(this.processButton);
            this.tabPageConfig.Controls.Add(this.tbProcess);
            this.tabPageConfig.Controls.Add(this.UserCodeButton);
            this.tabPageConfig.Controls.Add(this.label8);
            this.tabPageConfig.Controls.Add(this.label7);
            this.tabPageConfig.Controls.Add(this.tbLogCount);
            this.tabPageConfig.Controls.Add(this.label6);
            this.tabPageConfig.Controls.Add(this.tbLogSize);
            this.tabPageConfig.Controls.Add(this.label3);
            this.tabPageConfig.Controls.Add(this.cbSSL);
            this.tabPageConfig.Controls.Add(this.cbAudit);
            this.tabPageConfig.Controls.Add(this.cbAgentLogLevel);
            this.tabPageConfig.Controls.Add(this.label4);
            this.tabPageConfig.Controls.Add(this.tbLicense);
            this.tabPageConfig.Controls.Add(this.label1);
            this.tabPageConfig.Location = new System.Drawing.Point(4, 22);
            this.tabPageConfig.Margin = new System.Windows.Forms.Padding(2);
            this.tabPageConfig.Name = "tabPageConfig";
            this.tabPageConfig.Padding = new System.Windows.Forms.Padding(2);
            this.tabPageConfig.Size = new System.Drawing.Size(349, 347);
            this.tabPageConfig.TabIndex = 3;
            this.tabPageConfig.Text = "配置";
            this.tabPageConfig.UseVisualStyleBackColor = true;
            this.tabPageConfig.Enter += new System.EventHandler(this.tabPageIIS_Enter);
            this.tabPageConfig.Leave += new System.EventHandler(this.tabPageConfig_Leave);
            // 
            // buttonLearn
            // 
            this.buttonLearn.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.buttonLearn.Location = new System.Drawing.Point(133, 194);
            this.buttonLearn.Margin = new System.Windows.Forms.Padding(2);
            this.buttonLearn.Name = "buttonLearn";
            this.buttonLearn.Size = new System.Drawing.Size(195, 20);
            this.buttonLearn.TabIndex = 28;
            this.buttonLearn.Text = "采集热点代码";
            this.buttonLearn.UseVisualStyleBackColor = true;
            this.buttonLearn.Click += new System.EventHandler(this.buttonLearn_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(17, 202);
            this.label2.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(59, 12);
            this.label2.TabIndex = 27;
            this.label2.Text = "*热点代码";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(17, 163);
            this.label5.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(83, 12);
            this.label5.TabIndex = 26;
            this.label5.Text = "监控的WCF服务";
            // 
            // processButton
            // 
            this.processButton.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.processButton.Location = new System.Drawing.Point(291, 159);
            this.processButton.Margin = new System.Windows.Forms.Padding(2);
            this.processButton.Name = "processButton";
            this.processButton.Size = new System.Drawing.Size(37, 20);
            this.processButton.TabIndex = 25;
            this.processButton.Text = "...";
            this.processButton.UseVisualStyleBackColor = true;
            this.processButton.Click += new System.EventHandler(this.processButton_Click);
            // 
            // tbProcess
            // 
            this.tbProcess.Location = new System.Drawing.Point(133, 159);
            this.tbProcess.Margin = new System.Windows.Forms.Padding(2);
            this.tbProcess.Name = "tbProcess";
            this.tbProcess.ReadOnly = true;
            this.tbProcess.Size = new System.Drawing.Size(155, 21);
            this.tbProcess.TabIndex = 24;
            // 
            // UserCodeButton
            // 
            this.UserCodeButton.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.UserCodeButton.Location = new System.Drawing.Point(133, 229);
            this.UserCodeButton.Margin = new System.Windows.Forms.Padding(2);
            this.UserCodeButton.Name = "UserCodeButton";
            this.UserCodeButton.Size = new System.Drawing.Size(195, 20);
            this.UserCodeButton.TabIndex = 22;
            this.UserCodeButton.Text = "采集用户代码";
            this.UserCodeButton.UseVisualStyleBackColor = true;
            this.UserCodeButton.Click += new System.EventHandler(this.UserCodeButton_Click);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(131, 260);
            this.label8.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(161, 12);
            this.label8.TabIndex = 21;
            this.label8.Text = "重启IIS或WCF服务后才能生效";
            this.label8.DoubleClick += new System.EventHandler(this.label8_DoubleClick);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(17, 233);
            this.label7.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(59, 12);
            this.label7.TabIndex = 19;
            this.label7.Text = "*用户代码";
            // 
            // tbLogCount
            // 
            this.tbLogCount.Location = new System.Drawing.Point(133, 123);
            this.tbLogCount.Margin = new System.Windows.Forms.Padding(2);
            this.tbLogCount.Name = "tbLogCount";
            this.tbLogCount.Size = new System.Drawing.Size(196, 21);
            this.tbLogCount.TabIndex = 18;
            this.tbLogCount.Text = "2";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(17, 126);
            this.label6.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(77, 12);
            this.label6.TabIndex = 17;
            this.label6.Text = "日志文件数量";
            // 
            // tbLogSize
            // 
            this.tbLogSize.Location = new System.Drawing.Point(133, 86);
            this.tbLogSize.Margin = new System.Windows.Forms.Padding(2);
            this.tbLogSize.Name = "tbLogSize";
            this.tbLogSize.Size = new System.Drawing.Size(196, 21);
            this.tbLogSize.TabIndex = 16;
            this.tbLogSize.Text = "50";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(17, 88);
            this.label3.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(101, 12);
            this.label3.TabIndex = 15;
            this.label3.Text = "日志文件大小(MB)";
            // 
            // cbSSL
            // 
            this.cbSSL.AutoSize = true;
            this.cbSSL.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cbSSL.Checked = true;
            this.cbSSL.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbSSL.Location = new System.Drawing.Point(20, 314);
            this.cbSSL.Margin = new System.Windows.Forms.Padding(2);
            this.cbSSL.Name = "cbSSL";
            this.cbSSL.Size = new System.Drawing.Size(90, 16);
            this.cbSSL.TabIndex = 13;
            this.cbSSL.Text = "使用SSL通讯";
            this.cbSSL.UseVisualStyleBackColor = true;
            // 
            // cbAudit
            // 
            this.cbAudit.AutoSize = true;
            this.cbAudit.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.cbAudit.Location = new System.Drawing.Point(20, 287);
            this.cbAudit.Margin = new System.Windows.Forms.Padding(2);
            this.cbAudit.Name = "cbAudit";
            this.cbAudit.Size = new System.Drawing.Size(156, 16);
            this.cbAudit.TabIndex = 12;
            this.cbAudit.Text = "审计模式(打印数据日志)";
            this.cbAudit.UseVisualStyleBackColor = true;
            // 
            // cbAgentLogLevel
            // 
            this.cbAgentLogLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAgentLogLevel.FormattingEnabled = true;
            this.cbAgentLogLevel.Items.AddRange(new object[] {
            "OFF",
            "CRITICAL",
            "ERROR",
            "WARNING",
            "INFO",
            "VERBOSE",
            "DEBUG"});
            this.cbAgentLogLevel.Location = new System.Drawing.Point(133, 51);
            this.cbAgentLogLevel.Margin = new System.Windows.Forms.Padding(2);
            this.cbAgentLogLevel.Name = "cbAgentLogLevel";
            this.cbAgentLogLevel.Size = new System.Drawing.Size(196, 20);
            this.cbAgentLogLevel.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(17, 54);
            this.label4.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(53, 12);
            this.label4.TabIndex = 6;
            this.label4.Text = "日志级别";
            // 
            // tbLicense
            // 
            this.tbLicense.Location = new System.Drawing.Point(133, 18);
            this.tbLicense.Margin = new System.Windows.Forms.Padding(2);
            this.tbLicense.Name = "tbLicense";
            this.tbLicense.Size = new System.Drawing.Size(196, 21);
            this.tbLicense.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 20);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "license key";
            // 
            // CrashTimer
            // 
            this.CrashTimer.Interval = 3000;
            this.CrashTimer.Tick += new System.EventHandler(this.CrashTimer_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(359, 372);
            this.Controls.Add(this.tabControl1);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "talneria - DotNet";
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.Deactivate += new System.EventHandler(this.MainForm_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPageIIS.ResumeLayout(false);
            this.tabPageIIS.PerformLayout();
            this.tabPageConfig.ResumeLayout(false);
            this.tabPageConfig.PerformLayout();
            this.ResumeLayout(false);
        }
	}
}
