/*
 * Lets the user pick lines of the form assembly/class::method from tree views and saves the picked
 * set. Each *.code file in the directory of the log path becomes a tab whose tree groups its lines
 * into assembly, class and method nodes. Lines saved in usercode.dat but found in no .code file go
 * into a custom tab, and typed lines are added there too. A single checkList holds the current
 * selection: clicks change it, parent icons are recomputed from their children, and the same line
 * is mirrored in the other trees. Apply writes checkList back to usercode.dat.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CALVELIO
{
    public class UserCode : Form
    {

        #region Constructs

        /// <summary>
        /// Selected lines, loaded from usercode.dat in the constructor and written back only by
        /// Apply; every add made here checks Contains first, so it never duplicates a line.
        /// </summary>
        private List<string> checkList = new List<string>();

        /// <summary>
        /// Every line of every .code file, filled while the tabs are built; used only to find saved
        /// lines that belong to no file.
        /// </summary>
        private List<string> checkListCode = new List<string>();

        /// <summary>
        /// Method node made by the previous InitTreeNode call; lets a run of lines with the same
        /// assembly and class skip the search for those two nodes.
        /// </summary>
        private TreeNode _lastNode;

        /// <summary>
        /// Upper bound on checkList.Count when the user checks a node; read from config key
        /// local.learn.count in the constructor, and 1000 when that value is empty.
        /// </summary>
        private int learnMaxCount = 1000;

        /// <summary>
        /// Every tree built by this form; LinkageCheckState walks it to mirror a change, telling
        /// trees apart by Name.
        /// </summary>
        private List<TreeView> treeViewList = new List<TreeView>(); 

        private string userCodeFile = tool.GetHomePath() + "\\log\\usercode.dat";

        /// <summary>
        /// Set by InitTabControl, true once at least one .code file was found.
        /// </summary>
        public bool HasCodeFile;
       
        /// <summary>
        /// The count and checkList are read before the tabs are built because InitTree marks nodes
        /// from checkList and the custom tab is made from its leftover lines. InitializeComponent
        /// must run before InitTabControl so TreeTabControl exists. int.Parse throws if the
        /// configured count is not a number.
        /// </summary>
        public UserCode()
       {
            string learnCount = tool.ReadConfig("local.learn.count");
            learnMaxCount = !string.IsNullOrEmpty(learnCount) ? int.Parse(learnCount) : 1000;
            checkList = tool.ReadFileContent(this.userCodeFile);
            InitializeComponent();
            InitTabControl();
            this.Text = Language.UserCode_Title();
            btnConfirm.Text = Language.Apply();
            btnCancel.Text = Language.Cancel();
            lnlbInputNote.Text = Language.UserCode_CustomInputHint();
            btnAddCode.Text = Language.UserCode_Add();
       }

        #endregion

        #region SelfUserCodeFile

        /// <summary>
        /// Adds one tab per *.code file, then the custom tab after them; AddTabPage relies on the
        /// custom tab being the last page when it selects by index.
        /// </summary>
        private void InitTabControl()
        {
            HasCodeFile = false;
            string[] codeFiles = Directory.GetFiles(Path.GetDirectoryName(tool.GetLogPath()), "*.code");
            foreach(string item in codeFiles)
            { 
                HasCodeFile = true;  
                TreeTabControl.TabPages.Add(InitTabPage(item));
                TreeTabControl.Dock = DockStyle.Fill;
                InitCheckListCode(item);
            }

            InitCustomTabControl();
        }

        /// <summary>
        /// Builds the custom tab only when some saved line is in no .code file; otherwise
        /// AddTabPage creates it on the first typed line.
        /// </summary>
        private void InitCustomTabControl()
        {
            List<string> otherCodesForList = GetOtherCheckList();
            if (otherCodesForList != null && otherCodesForList.Count > 0)
            {
                InitCustomTabPage(Language.UserCode_CustomTabName(), otherCodesForList);
            }
        }

        /// <summary>
        /// Returns saved lines absent from every .code file, in checkList order. Example: saved
        /// {A/B::c, A/B::d} with only A/B::c in a file gives {A/B::d}.
        /// </summary>
        private List<string> GetOtherCheckList()
        {
            List<string> result = new List<string>();
            foreach (string item in checkList)
            {
                if (!checkListCode.Contains(item))
                {
                    result.Add(item);
                }
            }
            return result;
        }

        private void InitCheckListCode(string file)
        {
            string[] strs = File.ReadAllLines(file);
            if (strs != null && strs.Length > 0)
            {
                foreach (string str in strs)
                {
                    checkListCode.Add(str);
                }
            }
        }

        /// <summary>
        /// Tab Name and Text are the file name without extension, the same key FindUsercodeExistTab
        /// returns and GetTreeViewByTabName looks up.
        /// </summary>
        private TabPage InitTabPage(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            TabPage tabPage = new TabPage();
            tabPage.Text = name;
            tabPage.Name = name;
            tabPage.Tag = name;
            TreeView treeView = InitTreeView(file);
            tabPage.Controls.Add(treeView);
            return tabPage;
        }

        #endregion

        /// <summary>
        /// The tree's Name is the full file path, which LinkageCheckState uses to skip the tree
        /// that raised a change. Nodes are built first, then InitCheckState derives the assembly
        /// and class icons from the method nodes.
        /// </summary>
        private TreeView InitTreeView(string file)
        {
            TreeView treeView = new TreeView();
            treeView.Name = file;
            treeView.Dock = DockStyle.Fill;
            treeViewList.Add(treeView);
            InitCheckImgList(treeView);
            InitTree(treeView, file);
            InitCheckState(treeView);
            treeView.NodeMouseClick += new TreeNodeMouseClickEventHandler(treeView_NodeMouseClick);
            treeView.ShowNodeToolTips = true;
            return treeView;
        }

        /// <summary>
        /// Nodes take their icons from checkList through InitTreeNode; the first line is then
        /// forced checked, added to checkList if absent, and its assembly's icons recomputed. The
        /// tree's Name is that first line, so the list must not be empty, or usercodes[0] throws.
        /// Nodes are expanded only for a single-line list, the case of a newly typed line.
        /// </summary>
        private TreeView InitCustomTreeView(List<string> usercodes)
        {
            TreeView treeView = new TreeView();
            treeView.Name = usercodes[0];
            treeView.Dock = DockStyle.Fill;
            treeViewList.Add(treeView);
            InitCheckImgList(treeView);
            foreach (string usercode in usercodes)
            {
                InitTreeNode(treeView, usercode);
            }
            if (treeView.Nodes != null && treeView.Nodes.Count > 0)
            {
                treeView.NodeMouseClick += new TreeNodeMouseClickEventHandler(treeView_NodeMouseClick);
                treeView.ShowNodeToolTips = true;
                InitCustomCheckImg(treeView, usercodes[0]);
                if (usercodes.Count == 1)
                {
                    InitCustomExpandNode(treeView, usercodes[0]);
                }
            }
            return treeView;
        }

        /// <summary>
        /// Appends the tab at the end of TreeTabControl and selects it.
        /// </summary>
        private void InitCustomTabPage(string name, List<string> usercodes)
        {
            TabPage tabPage = new TabPage();
            tabPage.Text = name;
            tabPage.Name = name;
            tabPage.Tag = name;
            tabPage.Controls.Add(InitCustomTreeView(usercodes));
            TreeTabControl.TabPages.Add(tabPage);
            TreeTabControl.SelectedTab = tabPage;
        }

        /// <summary>
        /// If a .code file holds the line, that file's tab gets it checked, expanded, mirrored to
        /// other trees and selected. Otherwise the line goes to the custom tab: created holding
        /// just this line when missing, or else the node is added or reused, checked and expanded,
        /// and the last tab, which is the custom one, is selected.
        /// </summary>
        private void AddTabPage(string name, string usercode)
        {
            string existTab = FindUsercodeExistTab(usercode);
            if (string.IsNullOrEmpty(existTab))
            {
                if (!TreeTabControl.TabPages.ContainsKey(name))
                {
                    InitCustomTabPage(name, new List<string> { usercode });
                }
                else
                {
                    TreeView tree = GetTreeViewByTabName(name);
                    InitTreeNode(tree, usercode);
                    InitCustomCheckImg(tree, usercode);
                    InitCustomExpandNode(tree, usercode);
                    TreeTabControl.SelectTab(TreeTabControl.TabCount - 1);
                }
            }
            else
            {
                TreeView treeView = GetTreeViewByTabName(existTab);
                InitCustomCheckImg(treeView, usercode);
                InitCustomExpandNode(treeView, usercode);
                LinkageCheckState(treeView, usercode, _IMAGE_CHECK);
                TreeTabControl.SelectTab(existTab);
            }
        }

        /// <summary>
        /// Each tab holds its tree as its only control. IndexOfKey gives -1 for an unknown name,
        /// and the indexer then throws.
        /// </summary>
        private TreeView GetTreeViewByTabName(string name)
        {
            return (TreeView)TreeTabControl.TabPages[TreeTabControl.TabPages.IndexOfKey(name)].Controls[0];
        }

        /// <summary>
        /// Reads every .code file again from disk and returns the name, without extension, of the
        /// first file holding the exact line, or an empty string when none does.
        /// </summary>
        private string FindUsercodeExistTab(string usercode)
        {
            string[] codeFiles = Directory.GetFiles(Path.GetDirectoryName(tool.GetLogPath()), "*.code");
            foreach (string item in codeFiles)
            {
                string[] strs = File.ReadAllLines(item);
                foreach (string str in strs)
                {
                    if (str == usercode)
                    {
                        return Path.GetFileNameWithoutExtension(item);
                    }
                }
            }
            return "";
        }

        #region InitTreeView

        private int tryCount = 0;

        /// <summary>
        /// 读取文件填充树
        /// </summary>
        /// <param name="treeView"></param>
        /// <param name="file"></param>
        private void InitTree(TreeView treeView, string file)
        {
            // A failed read is retried once a second while tryCount is below 61; that or any other
            // error then shows the message. tryCount counts calls on the whole form and is never
            // reset. Lines added before a failure are matched again on retry, so they are not
            // duplicated.
            try
            {
                tryCount+=1;
                // Reset so the shortcut in InitTreeNode starts fresh for this file and for each
                // retry.
                _lastNode = null;
                string[] strs = File.ReadAllLines(file);
                foreach (string line in strs)
                {
                    InitTreeNode(treeView, line);
                }
            }
            catch (Exception e)
            {
                if (tryCount < 61 && e is IOException)
                {
                    Thread.Sleep(1000);
                    InitTree(treeView, file);
                }
                else
                {
                    MessageBox.Show(string.Format(Language.UserCode_ReadFileExceptionHint(), e.Message));
                }
            }
        }

        /// <summary>
        /// Finds or creates the assembly, class and method nodes for one line (levels 0, 1 and 2),
        /// so a repeated line reuses its node. Example: after Asm/Ns.Cls::Run, the line
        /// Asm/Ns.Cls::Stop takes the _lastNode shortcut and adds Stop under the same class node.
        /// The method node's ToolTipText holds the whole line; clicks, mirroring and checkList all
        /// key on it.
        /// </summary>
        private void InitTreeNode(TreeView treeView, string line)
        {
            TreeNodeStructer treeNodeStructer = new TreeNodeStructer(line);
            TreeNode assemblyNode = null;
            TreeNode classNode = null;
            TreeNode methodNode = null;
            if (_lastNode != null && _lastNode.TreeView == treeView && _lastNode.Parent.Text.Equals(treeNodeStructer.Cls) && _lastNode.Parent.Parent.Text.Equals(treeNodeStructer.Assembly))
            {
                classNode = _lastNode.Parent;
            }
            else
            {
                //Assembly
                foreach (TreeNode item in treeView.Nodes)
                {
                    if (item.Text.Equals(treeNodeStructer.Assembly))
                    {
                        assemblyNode = item;
                        break;
                    }
                }
                if (assemblyNode == null)
                {
                    assemblyNode = new TreeNode(treeNodeStructer.Assembly);
                    assemblyNode.Name = treeNodeStructer.Assembly;
                    assemblyNode.Tag = treeNodeStructer.Assembly;
                    treeView.Nodes.Add(assemblyNode);
                }

                //Class
                foreach (TreeNode item in assemblyNode.Nodes)
                {
                    if (item.Text.Equals(treeNodeStructer.Cls))
                    {
                        classNode = item;
                        break;
                    }
                }
                if (classNode == null)
                {
                    classNode = new TreeNode(treeNodeStructer.Cls);
                    classNode.Name = treeNodeStructer.Cls;
                    classNode.Tag = treeNodeStructer.Cls;
                    assemblyNode.Nodes.Add(classNode);
                }
            }

            //Method
            foreach (TreeNode item in classNode.Nodes)
            {
                if (item.Text.Equals(treeNodeStructer.Method))
                {
                    methodNode = item;
                    break;
                }
            }
            if (methodNode == null)
            {
                methodNode = new TreeNode(treeNodeStructer.Method);
                methodNode.Name = treeNodeStructer.Method;
                methodNode.Tag = treeNodeStructer.Method;
                classNode.Nodes.Add(methodNode);
            }
            // The icon comes from checkList, so a saved line shows as checked.
            InitCheckImg(methodNode, line);
            methodNode.ToolTipText = line;
            _lastNode = methodNode;
        }

        /// <summary>
        /// Image order fixes the indexes: 0 unchecked, 1 checked, 2 partly checked, and the _IMAGE_
        /// fields are set to match. Each tree gets its own ImageList.
        /// </summary>
        private void InitCheckImgList(TreeView treeView)
        {
            ImageList imgs = new ImageList();
            imgs.Images.Add(Properties.Resources.uncheck);
            _IMAGE_UNCHECK = 0;
            imgs.Images.Add(Properties.Resources.check);
            _IMAGE_CHECK = 1;
            imgs.Images.Add(Properties.Resources.partcheck);
            _IMAGE_PARTCHECK = 2;
            treeView.ImageList = imgs;
        }

        /// <summary>
        /// Only method nodes (level 2) toggle. Checking is refused with a message once checkList
        /// holds learnMaxCount lines: with the default 1000, a 1000th line can be checked but a
        /// 1001st cannot. Whatever node was clicked, this tree's parent icons are then recomputed.
        /// </summary>
        void treeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node.Level == 2)
            {
                e.Node.Checked = !e.Node.Checked;
                
                if (e.Node.Checked)
                {
                    if (checkList.Count < learnMaxCount)
                    {
                        e.Node.ImageIndex = e.Node.SelectedImageIndex = _IMAGE_CHECK;
                        if (!checkList.Contains(e.Node.ToolTipText))
                        {
                            checkList.Add(e.Node.ToolTipText);
                        }
                    }
                    else
                    {
                        // Undoes the toggle made above so Checked and the icon agree.
                        e.Node.ImageIndex = e.Node.SelectedImageIndex = _IMAGE_UNCHECK;
                        e.Node.Checked = false;
                        MessageBox.Show(string.Format(Language.UserCode_OverCountHint(), learnMaxCount));
                    }
                }
                else
                {
                    e.Node.ImageIndex = e.Node.SelectedImageIndex = _IMAGE_UNCHECK;
                    checkList.Remove(e.Node.ToolTipText);
                }
            }
            InitCheckState((TreeView)sender);
            // Mirrors the new state and icon onto the same line in every other tree.
            LinkageCheckState((TreeView)sender, e.Node.ToolTipText, e.Node.ImageIndex);
        }

        private void LinkageCheckState(TreeView treeView, string key, int checkState)
        {
            // Other trees are those with a different Name; in each, the matching method node takes
            // the state and that tree's parent icons are recomputed.
            List<TreeView> findList = treeViewList.FindAll(x => x.Name != treeView.Name);
            if (findList != null && findList.Count > 0)
            {
                foreach (TreeView tree in findList)
                {
                    foreach (TreeNode node in tree.Nodes)
                    {
                        TreeNode tn = GetSameNode(node, key);
                        if (tn != null)
                        {
                            // Checked follows the icon: true only for the checked index.
                            tn.Checked = checkState == _IMAGE_CHECK;
                            tn.ImageIndex = checkState;
                            tn.SelectedImageIndex = checkState;
                            InitCheckState(tree);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search below an assembly or class node for the first method node whose
        /// ToolTipText equals key; returns null when none matches. Only children at level 2 are
        /// compared, so the starting node itself is never returned.
        /// </summary>
        private TreeNode GetSameNode(TreeNode treeNode, string key)
        {
            TreeNode tn = null;
            if (treeNode.Level < 2 && treeNode.Nodes != null)
            {
                foreach (TreeNode node in treeNode.Nodes)
                {
                    if (node.Level == 2)
                    {
                        if (tn == null)
                        {
                            tn = (node.ToolTipText == key) ? node : null;
                            if (tn != null)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (tn == null)
                        {
                            tn = GetSameNode(node, key);
                        }
                    }
                }
            }
            return tn;
        }

        //取得该节点指定level上父节点名称
        private string GetTreeNodeText(TreeNode treeNode, int level)
        {
            if (treeNode != null && level != treeNode.Level)
            {
                if (treeNode.Parent != null)
                {
                    return GetTreeNodeText(treeNode.Parent, level--);
                }
            }
            return treeNode.Text;
        }

        /// <summary>
        /// 设置子节点
        /// </summary>
        /// <param name="treeNode"></param>
        private void SetNodesCheckState(TreeNode treeNode)
        {
            // Recurses first so the children's icons are current, then sets this node from them:
            // all checked gives checked, none checked or partly checked gives unchecked, anything
            // else gives partly checked with Checked true. Example: a class whose methods are
            // checked, unchecked and unchecked becomes partly checked, and so does its assembly.
            if (treeNode != null && treeNode.Level != 2)
            {
                bool allCheck = true;
                bool allUncheck = true;
                foreach (TreeNode node in treeNode.Nodes)
                {
                    SetNodesCheckState(node);
                    if (node.ImageIndex != _IMAGE_CHECK) { allCheck = false; }
                    if (node.ImageIndex == _IMAGE_CHECK || node.ImageIndex == _IMAGE_PARTCHECK) { allUncheck = false; }
                }
                // 根据子节点图标设置父节点图标  
                if (allCheck)
                {
                    treeNode.Checked = true;
                    treeNode.ImageIndex = treeNode.SelectedImageIndex = _IMAGE_CHECK;

                }
                else if (allUncheck)
                {
                    treeNode.Checked = false;
                    treeNode.ImageIndex = treeNode.SelectedImageIndex = _IMAGE_UNCHECK;
                }
                else
                {
                    treeNode.Checked = true;
                    treeNode.ImageIndex = treeNode.SelectedImageIndex = _IMAGE_PARTCHECK;
                    allCheck = true;
                    allUncheck = true;
                }
            }
        }

        /// <summary>
        /// 改变树图片
        /// </summary>
        private void InitCheckState(TreeView treeView)
        {
            // Recomputes the icons of every assembly and class node in the tree; method nodes keep
            // their own.
            foreach (TreeNode node in treeView.Nodes)
            {
                SetNodesCheckState(node);
            }
        }

        #endregion
        
        /// <summary>
        /// Image indexes into each tree's ImageList; InitCheckImgList assigns 0, 1 and 2.
        /// </summary>
        private int _IMAGE_UNCHECK;
        private int _IMAGE_CHECK = 1;
        private int _IMAGE_PARTCHECK = 2;

        /// <summary>
        /// A line found in checkList marks this node and, through the recursion, every ancestor as
        /// checked, until Parent is null; InitCheckState or SetNodesCheckState can then replace the
        /// ancestors' icons with values derived from their children. A line not in checkList marks
        /// only this node unchecked.
        /// </summary>
        private void InitCheckImg(TreeNode treeNode, string checkResult)
        {
            if (treeNode != null && checkList != null)
            {
                if (checkList.Contains(checkResult))
                {
                    treeNode.Checked = true;
                    treeNode.ImageIndex = treeNode.SelectedImageIndex = _IMAGE_CHECK;
                    InitCheckImg(treeNode.Parent, checkResult);
                }
                else
                {
                    treeNode.Checked = false;
                    treeNode.ImageIndex = treeNode.SelectedImageIndex = _IMAGE_UNCHECK;
                }
            }
        }

        /// <summary>
        /// Looks nodes up by Name, which InitTreeNode set to the segment text, and takes the first
        /// match; the nodes must already exist or the [0] index throws. Marks the method checked,
        /// recomputes its assembly's icons and adds the line to checkList if absent.
        /// </summary>
        private void InitCustomCheckImg(TreeView treeView, string line)
        {
            TreeNodeStructer treeNodeStructer = new TreeNodeStructer(line);
            TreeNode assemblyNode = treeView.Nodes.Find(treeNodeStructer.Assembly, false)[0];
            TreeNode methodNode = assemblyNode.Nodes.Find(treeNodeStructer.Cls, false)[0].Nodes.Find(treeNodeStructer.Method, false)[0];
            methodNode.Checked = true;
            methodNode.ImageIndex = methodNode.SelectedImageIndex = _IMAGE_CHECK;
            SetNodesCheckState(assemblyNode);
            if (!checkList.Contains(line))
            {
                checkList.Add(line);
            }
        }

        /// <summary>
        /// Expands the assembly and class nodes so the line's method node is visible.
        /// </summary>
        private void InitCustomExpandNode(TreeView treeView, string line)
        {
            TreeNodeStructer treeNodeStructer = new TreeNodeStructer(line);
            TreeNode assemblyNode = treeView.Nodes.Find(treeNodeStructer.Assembly, false)[0];
            assemblyNode.Expand();
            assemblyNode.Nodes.Find(treeNodeStructer.Cls, false)[0].Expand();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();  
        }

        /// <summary>
        /// Writes the selection from every tab back to usercode.dat; closing through Cancel leaves
        /// the file untouched by this form.
        /// </summary>
        private void btnConfirm_Click(object sender, EventArgs e)
        {
            tool.WriteFileContent(this.userCodeFile, this.checkList);
            Close();
        }

        /// <summary>
        /// Spaces are stripped before the checks; input failing either tool check is reported and
        /// not added. Valid input goes to AddTabPage, where TreeNodeStructer parses it.
        /// </summary>
        private void btnAddCode_Click(object sender, EventArgs e)
        {
            string input = tbCode.Text.Replace(" ", "");
            if (tool.HasInvalidChar(input))
            {
                MessageBox.Show(Language.UserCode_InputHasExceptionalCheckHint());
                return;
            }
            if (tool.WrongInputFormat(input))
            {
                MessageBox.Show(Language.UserCode_InputFormatCheckHint());
                return;
            }

            AddTabPage(Language.UserCode_CustomTabName(), input);
        }

        /// <summary>
        /// Shows or hides the panel with the input box and Add button; the panel starts hidden.
        /// </summary>
        private void lnlbInputNote_Click(object sender, EventArgs e)
        {
            pnCustomInput.Visible = !pnCustomInput.Visible;
        }

        /// <summary>
        /// One tooltip for the input box, shown on every hover and released with the form.
        /// </summary>
        private ToolTip tbCodeToolTip = new ToolTip();

        private void tbCode_MouseHover(object sender, EventArgs e)
        {
            tbCodeToolTip.Show(Language.UserCode_Note(), this.tbCode);

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tbCodeToolTip.Dispose();
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components = null;
        private TabControl TreeTabControl;
        private Panel panel1;
        private Button btnConfirm;
        private Button btnCancel;
        private TextBox tbCode;
        private Button btnAddCode;
        private Panel pnCustomInput;
        private LinkLabel lnlbInputNote;

        /// <summary>
        /// Designer layout: the tab control fills the upper panel, and the manual input panel
        /// starts hidden above the Apply and Cancel buttons.
        /// </summary>
        private void InitializeComponent()
        {
            this.TreeTabControl = new TabControl();
            this.panel1 = new Panel();
            this.btnConfirm = new Button();
            this.btnCancel = new Button();
            this.tbCode = new TextBox();
            this.btnAddCode = new Button();
            this.pnCustomInput = new Panel();
            this.lnlbInputNote = new LinkLabel();
            this.panel1.SuspendLayout();
            this.pnCustomInput.SuspendLayout();
            this.SuspendLayout();
            // 
            // TreeTabControl
            // 
            this.TreeTabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.TreeTabControl.Location = new Point(3, 3);
            this.TreeTabControl.Name = "TreeTabControl";
            this.TreeTabControl.SelectedIndex = 0;
            this.TreeTabControl.Size = new Size(508, 296);
            this.TreeTabControl.TabIndex = 1;
            // 
            // panel1
            // 
            this.panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.panel1.Controls.Add(this.TreeTabControl);
            this.panel1.Location = new Point(4, 1);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(514, 302);
            this.panel1.TabIndex = 2;
            // 
            // btnConfirm
            // 
            this.btnConfirm.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnConfirm.Location = new Point(298, 344);
            this.btnConfirm.Name = "btnConfirm";
            this.btnConfirm.Size = new Size(81, 26);
            this.btnConfirm.TabIndex = 3;
            this.btnConfirm.UseVisualStyleBackColor = true;
            this.btnConfirm.Click += new EventHandler(this.btnConfirm_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCancel.Location = new Point(155, 344);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(81, 26);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // tbCode
            // 
            this.tbCode.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tbCode.Location = new Point(3, 3);
            this.tbCode.Name = "tbCode";
            this.tbCode.Size = new Size(349, 21);
            this.tbCode.TabIndex = 5;
            this.tbCode.MouseHover += new EventHandler(this.tbCode_MouseHover);
            // 
            // btnAddCode
            // 
            this.btnAddCode.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnAddCode.Location = new Point(358, 1);
            this.btnAddCode.Name = "btnAddCode";
            this.btnAddCode.Size = new Size(75, 23);
            this.btnAddCode.TabIndex = 6;
            this.btnAddCode.UseVisualStyleBackColor = true;
            this.btnAddCode.Click += new EventHandler(this.btnAddCode_Click);
            // 
            // pnCustomInput
            // 
            this.pnCustomInput.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pnCustomInput.BackColor = SystemColors.Control;
            this.pnCustomInput.BorderStyle = BorderStyle.FixedSingle;
            this.pnCustomInput.Controls.Add(this.tbCode);
            this.pnCustomInput.Controls.Add(this.btnAddCode);
            this.pnCustomInput.Location = new Point(7, 309);
            this.pnCustomInput.Name = "pnCustomInput";
            this.pnCustomInput.Size = new Size(508, 29);
            this.pnCustomInput.TabIndex = 8;
            this.pnCustomInput.Visible = false;
            // 
            // lnlbInputNote
            // 
            this.lnlbInputNote.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lnlbInputNote.AutoSize = true;
            this.lnlbInputNote.Location = new Point(23, 351);
            this.lnlbInputNote.Name = "lnlbInputNote";
            this.lnlbInputNote.Size = new Size(53, 12);
            this.lnlbInputNote.TabIndex = 7;
            this.lnlbInputNote.TabStop = true;
            this.lnlbInputNote.Text = "手动添加";
            this.lnlbInputNote.Click += new EventHandler(this.lnlbInputNote_Click);
            // 
            // UserCode
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(520, 380);
            this.Controls.Add(this.lnlbInputNote);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnConfirm);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pnCustomInput);
            this.Name = "UserCode";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.panel1.ResumeLayout(false);
            this.pnCustomInput.ResumeLayout(false);
            this.pnCustomInput.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

    #region TreeNodeStructer

    /// <summary>
    /// Splits one line at the first '/' and the first '::': Asm/Ns.Cls::Run gives Assembly Asm, Cls
    /// Ns.Cls and Method Run. The '/' must come before the '::', and a line lacking either one
    /// makes Substring throw.
    /// </summary>
    public class TreeNodeStructer
    {
        private const string splitOne = "/";
        private const string splitTwo = "::";
        private string assembly;
        public string Assembly
        {
            get { return assembly; }
            set { assembly = value; }
        }
        private string cls;
        public string Cls
        {
            get { return cls; }
            set { cls = value; }
        }
        private string method;
        public string Method
        {
            get { return method; }
            set { method = value; }
        }

        public TreeNodeStructer(string line)
        {
            int assemblyIndex = line.IndexOf(splitOne);
            int clsIndex = line.IndexOf(splitTwo);
            assembly = line.Substring(0, assemblyIndex);
            cls = line.Substring(assemblyIndex + 1, clsIndex - assemblyIndex - 1);
            method = line.Substring(clsIndex + 2);
        }
    }
    #endregion
}
