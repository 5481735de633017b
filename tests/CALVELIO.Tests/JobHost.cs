/*
 * Drives the control panel's forms the way a user would, but through reflection. Get and Call
 * reach private fields and event handlers, and Find searches a form's controls recursively.
 * Answer, together with Enter and Press, replies to the modal dialogs a handler opens. Every
 * failed Check throws, and Main turns that into exit code 1 with the exception on standard error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace CALVELIO.Tests
{
    /// <summary>
    /// The control panel's home is the folder of the running exe, so each job runs in a child
    /// process started from a copy of this exe in a fresh folder; Main runs the job named by the
    /// first argument against the real forms and tool, and exits 1 with the error on failure.
    /// </summary>
    public static class JobHost
    {
        /// <summary>
        /// Windows Forms dialogs need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Only non-public static methods are found, so a job name must match one of them
                // exactly; an unknown name gives null and ends in exit 1. An exception thrown by
                // the job arrives wrapped, and its ToString includes the inner exception.
                typeof(JobHost).GetMethod(args[0], BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        static object Get(object target, string name)
        {
            // Looks up only fields on the object's runtime type; a wrong name gives null and
            // throws.
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        static object Call(object target, string name, params object[] args)
        {
            // Handlers are called with a null sender, since the ones used here get only (null,
            // EventArgs.Empty).
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        static void Check(bool condition, string what)
        {
            if (!condition) throw new Exception("failed: " + what);
        }

        /// <summary>
        /// Answers the next modal dialogs in turn, as a user would.
        /// </summary>
        static void Answer(params Action<Form>[] answers)
        {
            // The timer is a Windows Forms timer, so it ticks only while a message loop runs;
            // Answer must be queued before the call that opens the dialog, whose modal loop then
            // fires the ticks.
            Queue<Action<Form>> queue = new Queue<Action<Form>>(answers);
            List<Form> done = new List<Form>();
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    // Only modal forms are answered, so the main form opened with Show is skipped;
                    // the done list keeps a dialog that is still closing from taking the next
                    // answer.
                    if (!f.Modal || done.Contains(f) || queue.Count == 0) continue;
                    done.Add(f);
                    queue.Dequeue()(f);
                    if (queue.Count == 0) timer.Stop();
                    // At most one dialog is answered per 200 ms tick.
                    return;
                }
            };
            timer.Start();
        }

        static Action<Form> Enter(string text)
        {
            return f =>
            {
                // The first text box in depth-first order receives the text; the OK button is
                // matched by its English or Chinese label.
                Find<TextBox>(f)[0].Text = text;
                Press("OK", "确定")(f);
            };
        }

        static Action<Form> Press(params string[] texts)
        {
            return f =>
            {
                foreach (Button b in Find<Button>(f))
                {
                    // Mnemonic ampersands are removed first, so "&Yes" matches "Yes".
                    if (Array.IndexOf(texts, b.Text.Replace("&", "")) >= 0)
                    {
                        b.PerformClick();
                        return;
                    }
                }
                throw new Exception("no button " + texts[0] + " on " + f.Text);
            };
        }

        /// <summary>
        /// Depth-first with each parent before its children, so index 0 is the first match in
        /// Controls order.
        /// </summary>
        static List<T> Find<T>(Control parent) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control c in parent.Controls)
            {
                if (c is T) found.Add((T)c);
                found.AddRange(Find<T>(c));
            }
            return found;
        }

        static MainForm OpenMainForm()
        {
            MainForm form = new MainForm();
            // Show returns at once, so the job can call the form's handlers directly.
            form.Show();
            return form;
        }

        static void Monitoring()
        {
            MainForm form = OpenMainForm();
            form.StartProfiler();
            Call(form, "btDisable_Click", null, EventArgs.Empty);
        }

        static void Settings()
        {
            MainForm form = OpenMainForm();
            ((TextBox)Get(form, "tbLogSize")).Text = " 7 ";
            ((CheckBox)Get(form, "cbSSL")).Checked = false;
            Call(form, "tabPageConfig_Leave", null, EventArgs.Empty);
        }

        static void Services()
        {
            // The list starts with SvcA; the prompt adds " SvcB ", and the Delete key with a "Yes"
            // confirmation then removes the selected first item, so the result must be exactly
            // "SvcB".
            UserProcess up = new UserProcess(new List<string> { "SvcA" });
            up.Show();
            Answer(Enter(" SvcB "));
            Call(up, "btnAdd_Click", null, EventArgs.Empty);
            ListView list = (ListView)Get(up, "codeList");
            Check(list.Items.Count == 2, "service added");
            list.Items[0].Selected = true;
            Answer(Press("Yes", "是"));
            Call(list, "OnKeyDown", new KeyEventArgs(Keys.Delete));
            Call(up, "btnApply_Click", null, EventArgs.Empty);
            Check(string.Join(";", up.result) == "SvcB", "list is " + string.Join(";", up.result));
        }

        static void UserCodeDialog()
        {
            UserCode uc = new UserCode();
            Check(uc.HasCodeFile, "code file found");
            uc.Show();
            TreeView tree = ((List<TreeView>)Get(uc, "treeViewList"))[0];
            // The first node three levels deep is clicked before a new entry is typed and added.
            TreeNode node = tree.Nodes[0].Nodes[0].Nodes[0];
            Call(uc, "treeView_NodeMouseClick", tree, new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, 0, 0));
            ((TextBox)Get(uc, "tbCode")).Text = "Extra/Extra.Job::Run";
            Call(uc, "btnAddCode_Click", null, EventArgs.Empty);
            Call(uc, "btnConfirm_Click", null, EventArgs.Empty);
            // Writes JalveRel.json so the test can check the folded user code and learned lists.
            tool.WriteJson(false);
        }

        static void Learn()
        {
            MainForm form = OpenMainForm();
            Answer(Press("OK", "确定"));
            Call(form, "buttonLearn_Click", null, EventArgs.Empty);
        }

        static void Languages()
        {
            MainForm form = OpenMainForm();
            Call(form, "labelLang_Click", null, EventArgs.Empty);
            Check(((Button)Get(form, "btStartProfiler")).Text == "Enable monitoring", "English texts");
            Check(((Label)Get(form, "labelLang")).Text == "中文", "toggle shows Chinese");
            Call(form, "labelLang_Click", null, EventArgs.Empty);
            Check(((Button)Get(form, "btStartProfiler")).Text == "启用监控", "Chinese texts");
        }

        static void PrivateDeployment()
        {
            MainForm form = OpenMainForm();
            Call(form, "label8_DoubleClick", null, EventArgs.Empty);
            Call(form, "label8_DoubleClick", null, EventArgs.Empty);
            // The answers are queued only before the third double-click, so this job expects the
            // two prompts to open on that click.
            Answer(Enter("127.0.0.1"), Enter("8081"));
            Call(form, "label8_DoubleClick", null, EventArgs.Empty);
        }

        static void Crash()
        {
            MainForm form = OpenMainForm();
            // Calls the timer's handler directly instead of waiting for it to fire.
            Call(form, "CrashTimer_Tick", null, EventArgs.Empty);
        }
    }
}
