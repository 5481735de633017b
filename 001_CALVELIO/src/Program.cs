/*
 * Picks a mode from the first command-line argument. With no arguments it opens the settings
 * window. "-u" removes the installed parts and the config without showing a window. "-i" installs;
 * if profiling is already on, it asks first and tears down before reinstalling. "-d" warns and
 * opens the window in uninstall mode, but only while profiling is on. Any other first argument
 * exits at once.
 */
using System;
using System.Windows.Forms;

namespace CALVELIO
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument selects a mode; later ones are read only by GetLicense.
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return;
            }
            switch(args[0])
            {
                case "-u":
                    tool.UninstallGAC();
                    tool.UninstallProfiler();
                    tool.DelConfig();
                    return;
                case "-i":
                    if (tool.profilerEnabled())
                    {
                        // OK stops the program, removes everything and then reinstalls. Cancel
                        // exits with nothing changed.
                        if (MessageBox.Show(Language.Reinstall_Hint(), "", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == DialogResult.OK)
                        {
                            tool.StopCALVELIO();
                            Application.SetCompatibleTextRenderingDefault(false);
                            tool.UninstallGAC();
                            tool.UninstallProfiler();
                            tool.DelConfig();
                            InstallAgent(args);
                        }
                    }
                    else
                    {
                        InstallAgent(args); 
                    }
                    return;
                case "-d":
                    if (tool.profilerEnabled())
                    {
                        MessageBox.Show(Language.Uninstall_Hint(), "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        tool.StopCALVELIO();
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new MainForm("-d"));
                        return;
                    }
                    // When profiling is off, "-d" leaves the switch and returns without doing
                    // anything.
                    break;
                default:
                    return;
            }


        }

        static void InstallAgent(string[] args)
        {
            // With a license, the config gets that key and StartProfiler runs through a MainForm
            // that is never shown. Without one, the config is added with a null license and
            // nothing is started.
            string license = GetLicense(args);
            if (!string.IsNullOrEmpty(license))
            {
                tool.AddConfig(license);
                tool.InstallProfiler();
                tool.InstallGAC();

                MainForm m = new MainForm();
                m.StartProfiler();
            }
            else
            {
                tool.AddConfig(null);
                tool.InstallProfiler();
                tool.InstallGAC();
            }
            
        }

        static string GetLicense(string[] args)
        {
            string license = "";
            int i = 0;
            if (args != null && args.Length > 0)
            {
                foreach (string var in args)
                {
                    // Every argument is scanned and the last match wins. The value is everything
                    // after the 9-character "-license=", wherever it appears in the argument; for
                    // example, "-license=AB" yields "AB", and "-license=" alone yields "".
                    i = var.IndexOf("-license=");
                    if (i > -1)
                    {
                        license = var.Substring(i + 9);
                    }
                }
            }
            return license;
        }
    }
}
