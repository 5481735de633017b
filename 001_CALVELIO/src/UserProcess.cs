/*
 * Dialog that edits a list of names shown in one column. It is filled from a given list; the user
 * adds names through a UserService dialog and deletes the selected one. Apply copies the non-empty
 * names into result and closes, while Cancel or the window's close button leaves result null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CALVELIO
{
    public class UserProcess : Form
    {
        /// <summary>
        /// Null until Apply builds it.
        /// </summary>
        public List<string> result;

        public UserProcess()
        {
            InitializeComponent();
        }

        public UserProcess(List<string> old)
        {
            InitializeComponent();
            this.Init(old);
        }

        //增加节点到列表
        public void addNode(string name)
        {
            this.codeList.Items.Add(name);
        }

        //根据设定内容，初始化窗口
        public void Init(List<string> old)
        {
            foreach (string s in old)
            {
                this.addNode(s);
            }
            // Column width follows the header text, not the item texts.
            this.codeList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
            this.codeList.FullRowSelect = true;
        }

        /// <summary>
        /// Works on the first selected item, the only one since MultiSelect is off, after a Yes/No
        /// confirmation, then selects the first remaining item so Delete can be pressed again.
        /// </summary>
        private void delete()
        {
            if (this.codeList.SelectedItems.Count > 0)
            {
                DialogResult dr = MessageBox.Show(string.Format(Language.DelHint(),this.codeList.SelectedItems[0].Text), 
                    Language.DelTitle(), MessageBoxButtons.YesNo);
                if (dr == DialogResult.Yes)
                {
                    ListViewItem lsitem = this.codeList.SelectedItems[0];
                    this.codeList.Items.Remove(lsitem);
                    if (this.codeList.Items.Count > 0)
                    {
                        this.codeList.Items[0].Selected = true;
                    }
                }
            }
        }

        private void codeList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete) this.delete();
        }

        private void btnDel_Click(object sender, EventArgs e)
        {
            this.delete();
        }

        /// <summary>
        /// Reads service.result after Dispose. An empty or null result adds nothing, a name already
        /// in the list (exact, case-sensitive match) is ignored, and any other name is appended and
        /// selected.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            UserService service = new UserService();
            service.ShowDialog();
            service.Dispose();
            if (!String.IsNullOrEmpty(service.result))
            {
                foreach (ListViewItem lsitem in this.codeList.Items)
                {
                    if (lsitem.Text.Equals(service.result))
                    {
                        return;
                    }
                }
                this.codeList.Items.Add(service.result).Selected = true;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Rebuilds result from scratch on every Apply, skipping empty texts.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            this.result = new List<string>();
            foreach (ListViewItem lsitem in this.codeList.Items)
            {
                string item = lsitem.Text;
                if (!String.IsNullOrEmpty(item))
                {
                    this.result.Add(item);
                }
            }
            this.Close();
        }

        /// <summary>
        /// Captions come from Language at load, replacing the designer texts.
        /// </summary>
        private void UserProcess_Load(object sender, EventArgs e)
        {
            this.Text = Language.UserProcess_Title();
            this.btnAdd.Text = Language.UserCode_Add();
            this.btnDel.Text = Language.UserCode_Del();
            this.btnCancel.Text = Language.Cancel();
            this.btnApply.Text = Language.Apply();
            this.columnWCF.Text = Language.UserProcess_WCF();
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
        private Panel panel1;
        private Button btnCancel;
        private Button btnApply;
        private Panel panel2;
        private Panel panel3;
        private Button btnDel;
        private ColumnHeader columnWCF;
        private ListView codeList;
        private Button btnAdd;

        private void InitializeComponent()
        {
            this.panel1 = new Panel();
            this.btnApply = new Button();
            this.btnCancel = new Button();
            this.panel2 = new Panel();
            this.codeList = new ListView();
            this.columnWCF = new ColumnHeader();
            this.panel3 = new Panel();
            this.btnAdd = new Button();
            this.btnDel = new Button();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnApply);
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 368);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(593, 91);
            this.panel1.TabIndex = 4;
            // 
            // btnApply
            // 
            this.btnApply.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnApply.Location = new Point(396, 20);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new Size(79, 39);
            this.btnApply.TabIndex = 4;
            this.btnApply.Text = "应用";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new EventHandler(this.btnApply_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new Point(120, 20);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(83, 39);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "取消";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.codeList);
            this.panel2.Controls.Add(this.panel3);
            this.panel2.Dock = DockStyle.Fill;
            this.panel2.Location = new Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(593, 368);
            this.panel2.TabIndex = 5;
            // 
            // codeList
            // 
            this.codeList.Columns.AddRange(new ColumnHeader[] { this.columnWCF });
            this.codeList.Dock = DockStyle.Fill;
            this.codeList.FullRowSelect = true;
            this.codeList.GridLines = true;
            this.codeList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.codeList.HideSelection = false;
            this.codeList.LabelWrap = false;
            this.codeList.Location = new Point(0, 63);
            this.codeList.MultiSelect = false;
            this.codeList.Name = "codeList";
            this.codeList.Size = new Size(593, 305);
            this.codeList.TabIndex = 9;
            this.codeList.TileSize = new Size(168, 1);
            this.codeList.UseCompatibleStateImageBehavior = false;
            this.codeList.View = View.Details;
            this.codeList.KeyDown += new KeyEventHandler(this.codeList_KeyDown);
            // 
            // columnWCF
            // 
            this.columnWCF.Text = "WCF服务名称";
            this.columnWCF.Width = 385;
            // 
            // panel3
            // 
            this.panel3.BorderStyle = BorderStyle.FixedSingle;
            this.panel3.Controls.Add(this.btnAdd);
            this.panel3.Controls.Add(this.btnDel);
            this.panel3.Dock = DockStyle.Top;
            this.panel3.Location = new Point(0, 0);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(593, 63);
            this.panel3.TabIndex = 0;
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new Point(119, 11);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new Size(101, 36);
            this.btnAdd.TabIndex = 8;
            this.btnAdd.Text = "+ 新增";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new EventHandler(this.btnAdd_Click);
            // 
            // btnDel
            // 
            this.btnDel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnDel.Location = new Point(373, 11);
            this.btnDel.Name = "btnDel";
            this.btnDel.Size = new Size(101, 36);
            this.btnDel.TabIndex = 7;
            this.btnDel.Text = "- 删除";
            this.btnDel.UseVisualStyleBackColor = true;
            this.btnDel.Click += new EventHandler(this.btnDel_Click);
            // 
            // UserProcess
            // 
            this.AutoScaleDimensions = new SizeF(8F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(593, 459);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Name = "UserProcess";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "指定监控的WCF服务";
            this.Load += new EventHandler(this.UserProcess_Load);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
