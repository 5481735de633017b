/*
 * Installs, configures and removes a CLR profiler agent on Windows, from a Windows Forms process
 * that calls system tools. Every path is built from the executable's directory: the .ini settings,
 * the generated JSON, the log folder and the x86/x64 profiler DLLs. AddConfig writes the JSON from
 * a template and the .ini defaults. InstallGAC and InstallProfiler register the binaries, and
 * addProfilerEnv writes per-service variables that take effect only after a restart through
 * ResetService, ResetIIS or StopIIS. The .ini's local.process list drives both the environment and
 * the restart steps, and many helpers swallow or log their exceptions rather than throw.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.EnterpriseServices.Internal;
using System.Windows.Forms;
using System.Management;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Threading;
using JalveRel.Tool;

namespace CALVELIO
{
    /// <summary>
    /// Static helpers with no fields of their own; the shared state lives in files under
    /// GetHomePath, in the machine environment and in service registry keys.
    /// </summary>
    public static class tool
    {
        public static string GetHomePath()
        {
            // The directory of the running executable is the root for every path in this class, so
            // moving the executable moves the config, log and DLL locations with it.
            return Path.GetDirectoryName(Application.ExecutablePath);
        }

        public static string GetLogPath()
        {
            return tool.GetHomePath() + "\\log\\agent.log";
        }

        /// <summary>
        /// Appends one timestamped entry to the agent log. Each entry begins with CRLF, so entries
        /// sit on separate lines and the file starts with a blank line.
        /// </summary>
        public static void Log(string l)
        {
            // Any failure is discarded, including a missing log folder before AddConfig creates
            // it, so logging never throws into callers.
            try
            {
                using (StreamWriter writer = new StreamWriter(tool.GetLogPath(), true))
                {
                    writer.Write(DateTime.Now.ToString("\r\nyyyy-MM-dd HH:mm:ss.fff ") + l);
                }
            }
            catch
            {
            }
        }

        public static bool Is64BitOS()
        {
            return Environment.Is64BitOperatingSystem;
        }

        public static void StopCALVELIO()
        {
            // Matches by process name only, so every running instance is found, including this
            // one.
            Process[] procs = Process.GetProcessesByName("CALVELIO");
            tool.Log("StopCALVELIO: Process count is " + procs.Length);
            for (int i = 0; i < procs.Length; i++)
            {
                try
                {
                    // The current process is skipped so the tool does not kill itself while
                    // stopping the other instances.
                    if (procs[i].Id != Process.GetCurrentProcess().Id)
                        procs[i].Kill();
                }
                catch (Exception e)
                {
                    // A process that exits or denies access between enumeration and Kill is logged
                    // and the loop moves on to the next one.
                    tool.Log("StopCALVELIO [pid=" + procs[i].Id + "] " + e.Message);
                }
            }
        }

        /// <summary>
        /// Selector values for getProfilerFullPath; OperatingIndex returns one of them based on OS
        /// bitness.
        /// </summary>
        public const int USE32Bit = 1;
        public const int USE64Bit = 2;
        /// <summary>
        /// Runs a console program hidden, waits for it, and returns its standard output, or an
        /// empty string if starting it fails.
        /// </summary>
        private static string RunExe(string fileName, string arguments)
        {
            string s = "";
            System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo(fileName, arguments);
            p.UseShellExecute = false;
            p.RedirectStandardOutput = true;
            p.CreateNoWindow = true;
            try
            {
                Process cr = System.Diagnostics.Process.Start(p);
                StreamReader o = cr.StandardOutput;
                // Polls every 100 ms and pumps Windows messages so the form stays responsive while
                // the child runs; stdout is read only after exit.
                while (!cr.HasExited)
                {
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
                s = o.ReadToEnd();
            }
            catch (Exception ex)
            {
            }

            return s;
        }

        /// <summary>
        /// Removes only JalveRel.dll from the GAC; errors are ignored.
        /// </summary>
        public static void UninstallGAC()
        {
            try
            {
                Publish instpub = new Publish();
                instpub.GacRemove(tool.GetHomePath() +"\\JalveRel.dll");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The two assemblies are installed in separate try blocks, so a failure on the first is
        /// logged and the second is still attempted.
        /// </summary>
        public static void InstallGAC()
        {
            Publish instpub = null;
            try
            {
                instpub = new Publish();
                instpub.GacInstall(tool.GetHomePath() +"\\ICSharpCode.SharpZipLib.dll");
            }
            catch (Exception ex)
            {               
                tool.Log("InstallGAC: " + ex.ToString());
            }
            try
            {
                instpub.GacInstall(tool.GetHomePath() +"\\JalveRel.dll");
            }
            catch (Exception ex)
            {
                tool.Log("InstallGAC: " + ex.ToString());
            }
        }

        public static void UninstallProfiler()
        {
            // On a 64-bit OS both DLL flavours are unregistered: the System folder's regsvr32
            // handles the x64 DLL and SysWOW64's regsvr32 handles the x86 DLL. /s suppresses
            // dialogs and /u unregisters.
            if (tool.Is64BitOS())
            {
                string regPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\regsvr32.exe";
                string filename = tool.getProfilerFullPath(USE64Bit);
                tool.RunExe(regPath, "/s /u \"" + filename + "\"");
                
                regPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\SysWOW64\\regsvr32.exe";
                filename = tool.getProfilerFullPath(USE32Bit);
                tool.RunExe(regPath, "/s /u \"" + filename + "\"");
            }
            else
            {
                string regPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\regsvr32.exe";
                string filename = tool.getProfilerFullPath(USE32Bit);
                tool.RunExe(regPath, "/s /u \"" + filename + "\"");
            }
        }
        public static void InstallProfiler()
        {
            // Mirrors UninstallProfiler without /u: the x64 DLL goes through the System regsvr32
            // and the x86 DLL through the SysWOW64 one, so both 32- and 64-bit processes can load
            // the profiler.
            if (tool.Is64BitOS())
            {
                string regPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\regsvr32.exe";
                string filename = tool.getProfilerFullPath(USE64Bit);
                tool.RunExe(regPath, "/s \"" + filename + "\"");

                regPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\SysWOW64\\regsvr32.exe";
                filename = tool.getProfilerFullPath(USE32Bit);
                tool.RunExe(regPath, "/s \"" + filename + "\"");
            }
            else
            {
                string regPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\regsvr32.exe";
                string filename = tool.getProfilerFullPath(USE32Bit);
                tool.RunExe(regPath, "/s \"" + filename + "\"");
            }
        }

        /// <summary>
        /// Groups lines of the form key/value into key -&gt; distinct values. Example: lines A/x,
        /// A/y, A/x, B/z, bad give {A:[x,y], B:[z]}. A line such as a/b/c splits into three parts
        /// and is skipped, as is any line without a slash.
        /// </summary>
        private static Dictionary<string, List<string>> GetUserCodeDic(string dataFilename, bool needlog)
        {
            Dictionary<string, List<string>> dics = new Dictionary<string, List<string>>();
            List<string> filelist = ReadFileContent(dataFilename);
            if (filelist != null && filelist.Count > 0)
            {
                if (needlog)
                    tool.Log("User Code Count: " + filelist.Count);
                foreach (String t in filelist)
                {
                    String[] parts = t.Split('/');
                    if (parts.Length == 2)
                    {
                        string key = parts[0], value = parts[1];
                        if (dics.ContainsKey(key))
                        {
                            List<string> val;
                            dics.TryGetValue(key,out val);
                            // Duplicate values under one key are kept once, in first-seen order.
                            if (val.IndexOf(value) == -1)
                            {
                                val.Add(value);
                            }
                        }
                        else
                        {
                            List<string> val = new List<string>();
                            val.Add(value);
                            dics.Add(key, val);
                        }
                    }
                }
            }
            return dics;
        }

        /// <summary>
        /// Turns the user-code map into JSON members. Example: {A:[x,y], B:[z]} becomes
        /// "A":[["x"],["y"]],"B":[["z"]]. Keys and values are inserted without escaping, and an
        /// empty map yields an empty string.
        /// </summary>
        private static string SetUserCodeToJson(string dataFilename, bool needlog)
        {
            Dictionary<string, List<string>> dics = GetUserCodeDic(dataFilename, needlog);
            if (dics != null && dics.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach(KeyValuePair<string, List<string>> dic in dics)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append('"');
                    sb.Append(dic.Key);
                    sb.Append('"');
                    sb.Append(":[");
                    bool first = true;

                    foreach(String s in dic.Value)
                    {
                        if (!first)
                        {
                            sb.Append(',');
                        }
                        sb.Append("[\"");
                        sb.Append(s);
                        sb.Append("\"]");
                        first = false;
                    }
                    sb.Append("]");

                }
                return sb.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads learning.dat lines of the form count&lt;TAB&gt;name and sums counts per name. It
        /// writes the merged totals back to the same file, keeps only the highest-count entries up
        /// to local.learn.count, and returns them grouped as JSON members.
        /// </summary>
        private static string codeToLearn(string dataFilename, bool needlog)
        {
            string[] arr;
            try
            {
                arr = File.ReadAllLines(dataFilename);
            }
            catch (Exception x)
            {
                // An unreadable or missing file yields no learning content, and the file is left
                // as it is.
                return string.Empty;
            }

            Dictionary<string, int> dics = new Dictionary<string, int>();
            foreach (String s in arr)
            {
                int n = s.IndexOf('\t');
                // n > 0 requires at least one character before the tab, so lines that start with a
                // tab or have no tab are ignored.
                if (n > 0)
                {
                    try
                    {
                        // A count that does not parse as an int throws here and is caught below,
                        // so only that line is dropped. Example: 3<TAB>A/x and 2<TAB>A/x merge
                        // into A/x = 5.
                        int count = int.Parse(s.Substring(0, n));
                        String name = s.Substring(n + 1);
                        int value;
                        if (dics.TryGetValue(name, out value))
                        {
                            dics[name] = value + count;
                        }
                        else
                        {
                            dics.Add(name, count);
                        }
                    }
                    catch (Exception x)
                    {
                    }
                }
            }

            StringBuilder sb = new StringBuilder(65536);
            foreach (KeyValuePair<string, int> d in dics)
            {
                sb.Append(d.Value);
                sb.Append('\t');
                sb.Append(d.Key);
                sb.Append('\n');
            }
            try
            {
                // The file is rewritten only when something was parsed, and it keeps every merged
                // name; the limit below applies only to the returned JSON.
                if (sb.Length > 0)
                {
                    using (StreamWriter w = new StreamWriter(dataFilename, false))
                    {
                        w.Write(sb.ToString());
                    }
                }
            }
            catch (Exception x)
            {
            }

            List<LearningItem> items = new List<LearningItem>(dics.Count);
            foreach (KeyValuePair<string, int> d in dics)
            {
                items.Add(new LearningItem(d.Key, d.Value));
            }

            string cntstr = tool.ReadConfig("local.learn.count");
            // A null or empty setting falls back to 1000, as on first install before the .ini
            // exists. A non-numeric value throws, and WriteJson's handler logs it.
            int learncount = !string.IsNullOrEmpty(cntstr) ? int.Parse(cntstr) : 1000;
            if (items.Count > learncount)
            {
                // LearningItem sorts by descending count, so RemoveRange drops the lowest counts.
                // Example: a limit of 2 with counts 9, 5, 7 keeps 9 and 7. The order among equal
                // counts is not fixed because List.Sort is unstable.
                items.Sort();
                items.RemoveRange(learncount, items.Count - learncount);
            }

            if (needlog)
                tool.Log("Learning Code Count: " + items.Count);

            Dictionary<string, List<string>> table = new Dictionary<string, List<string>>();
            foreach (LearningItem li in items)
            {
                // Unlike GetUserCodeDic, this splits at the first slash only, so a/b/c becomes key
                // a and value b/c. A name that starts with a slash or has none is skipped.
                int n = li.name.IndexOf('/');
                if (n > 0)
                {
                    string key = li.name.Substring(0, n);
                    string val = li.name.Substring(n + 1);

                    List<string> list;
                    if (table.TryGetValue(key, out list))
                    {
                        if (!list.Contains(val))
                        {
                            list.Add(val);
                        }
                    }
                    else
                    {
                        list = new List<string>();
                        list.Add(val);
                        table.Add(key, list);
                    }
                }
            }

            sb = new StringBuilder(65536);
            foreach (KeyValuePair<string, List<string>> d in table)
            {
                // Each key goes on its own indented line and ends with "],", so the result always
                // carries a trailing comma after the last member. Example: "A":[["x"],["y"]], on
                // one line.
                sb.Append("\n\t\t\t\"").Append(d.Key).Append("\":[");
                bool first = false;
                foreach (string v in d.Value)
                {
                    if (first)
                    {
                        sb.Append(',');
                    }
                    else
                    {
                        first = true;
                    }

                    sb.Append("[\"").Append(v).Append("\"]");
                }
                sb.Append("],");
            }

            return sb.ToString();
        }


        /// <summary>
        /// Builds the live JSON config by reading the template and inserting user-code and learned
        /// members right after two opening-brace markers, then overwriting the output JSON.
        /// </summary>
        public static void WriteJson(bool needlog)
        {
            try
            {
                string home = tool.GetHomePath();
                string usercodeContent = tool.SetUserCodeToJson(home + "\\log\\usercode.dat", needlog);
                string usercodeTemp = "\"JalveRel.Hook.BreakDown.UserCode\": {";
                // When there are no user codes, usercodeTemp equals the marker itself, so the
                // Replace below leaves that section of the template unchanged.
                if (usercodeContent.Length > 0)
                {
                    usercodeTemp += usercodeContent;
                }
                if (needlog)
                    tool.Log(usercodeTemp);
                string learningContent = tool.codeToLearn(home + "\\log\\learning.dat", needlog);
                string learningTemp = "\"JalveRel.Hook.BreakDown.Component\": {";
                learningTemp += learningContent;
                if (needlog)
                    tool.Log(learningTemp);
                string jsonTemplate = File.ReadAllText(home + "\\JalveRel.json.template");
                // Replace substitutes text equal to each marker, so the template must hold each
                // marker exactly as written, including the single space after the colon; otherwise
                // that section gets no content.
                jsonTemplate = jsonTemplate.Replace("\"JalveRel.Hook.BreakDown.UserCode\": {", usercodeTemp).Replace("\"JalveRel.Hook.BreakDown.Component\": {", learningTemp);
                File.WriteAllText(home + "\\JalveRel.json", jsonTemplate);
            }
            catch (Exception ex)
            {
                tool.Log(ex.ToString());
            }
        }

        public static bool IniExists()
        {
            return File.Exists(tool.GetHomePath() + "\\JalveRel.ini");
        }

        /// <summary>
        /// First-time setup: it publishes the home directory in a machine-level variable, prepares
        /// a writable log folder, generates the JSON and writes default .ini settings.
        /// Machine-level variables and ACL changes need administrator rights.
        /// </summary>
        public static void AddConfig(string license = null)
        {
            string homepath = tool.GetHomePath();
            Environment.SetEnvironmentVariable("JALVEREL_NET_HOME", homepath, EnvironmentVariableTarget.Machine);

            string logpath = homepath + "\\log";
            // The log folder must exist before WriteJson runs, because Log and the .dat readers
            // use it.
            Directory.CreateDirectory(logpath);
            AddDirectorySecurity(logpath, "EveryOne");

	        // Runs before the .ini defaults are written, so codeToLearn may find no learn-count
	        // setting and use its 1000 fallback.
	        tool.WriteJson(false);
                        
            Ini ini = new Ini(homepath + "\\JalveRel.ini");
            ini.Write("nbs.agent_log_file_name", logpath + "\\agent.log");
            // A null license is stored as an empty value rather than passed through.
            ini.Write("nbs.license", string.IsNullOrEmpty(license)?"": license);
            ini.Write("nbs.agent_log_level", "INFO");
            ini.Write("nbs.audit_mode", false.ToString());
            ini.Write("nbs.max_log_size", "32");
            ini.Write("nbs.max_log_count", "8");
            ini.Write("nbs.ssl", true.ToString());
            ini.Write("nbs.exception.type_max", "500");
            ini.Write("nbs.exception.loger_max", "0");
            ini.Write("local.computername", "");
            ini.Write("local.process", "");
            ini.Write("local.learn.count", "1000");
            ini.Write("local.named_by_pool", false.ToString());
            ini.Write("local.delay", "60");
        }

        public static String ReadConfig(String key)
        {
            Ini ini = new Ini(tool.GetHomePath() + "\\JalveRel.ini");
            return ini.Read(key);
        }

        /// <summary>
        /// Returns false only when the stored value already equals the new one, so callers can tell
        /// whether anything changed. A null value skips the comparison and is always written.
        /// </summary>
        public static bool WriteConfig(String key, String value)
        {
            Ini ini = new Ini(tool.GetHomePath() + "\\JalveRel.ini");
            if (value == null)
            {
                ini.Write(key, value);
                return true;
            }

            if (ini.Read(key).Equals(value))
            {
                return false;
            }

            ini.Write(key, value);
            return true;
        }

        /// <summary>
        /// Removes the .ini, the generated JSON and the machine-level home variable. Delete
        /// failures are ignored, so the variable is cleared even if a file is locked.
        /// </summary>
        public static void DelConfig()
        {
            string homepath = tool.GetHomePath();
            try
            {
                File.Delete(homepath + "\\JalveRel.ini");
            }
            catch
            {
            }

            try
            {
                File.Delete(homepath + "\\JalveRel.json");
            }
            catch
            {
            }

            Environment.SetEnvironmentVariable("JALVEREL_NET_HOME", null, EnvironmentVariableTarget.Machine);
        }

        public static void AddDirectorySecurity(string FileName, string Account)
        {
            FileSystemRights Rights = FileSystemRights.FullControl;
            //设置权限

            bool IsModified;
            DirectoryInfo dInfo = new DirectoryInfo(FileName);
            //Inheritance 作用域
            InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            // ContainerInherit plus ObjectInherit with no propagation limits applies the grant to
            // the directory, its subfolders and its files.
            FileSystemAccessRule AccessRule = new FileSystemAccessRule(Account, Rights, inheritance, PropagationFlags.None, AccessControlType.Allow);
            try
            {
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // Add merges this rule with any existing allow rule for the same account rather
                // than replacing the ACL; failures, for example an unknown account name, are
                // discarded.
                dSecurity.ModifyAccessRule(AccessControlModification.Add, AccessRule, out IsModified);
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception t)
            {
            }
        }

        public static RegistryKey GetServiceKey(string serviceName)
        {
            // Opens the service's key for writing; OpenSubKey returns null when the service is not
            // installed, and callers check for that.
            return Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, true);
        }

        public static void SetEnvironmentVariables(string serviceName, string[] environment)
        {
            try
            {
                using (RegistryKey keyServices = GetServiceKey(serviceName))
                {
                    if (keyServices != null)
                    {
                        // A string array is stored as REG_MULTI_SZ. Windows reads this Environment
                        // value as extra variables for the service when it starts, so running
                        // services see changes only after a restart.
                        keyServices.SetValue("Environment", environment);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        public static void DeleteEnvironmentVariables(string serviceName)
        {
            try
            {
                using (RegistryKey keyServices = GetServiceKey(serviceName))
                {
                    if (keyServices != null)
                    {
                        // DeleteValue throws when the value is absent, so a service without an
                        // Environment value is quietly skipped.
                        keyServices.DeleteValue("Environment");
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private static string getProfilerFullPath(int index)
        {
            string path = null;
            switch (index)
            {
                case USE32Bit:
                    path = "\\x86";
                    break;
                case USE64Bit:
                    path = "\\x64";
                    break;
            }
            // Example: USE64Bit gives <home>\x64\jalverel_profiler.dll and USE32Bit gives
            // <home>\x86\jalverel_profiler.dll.
            return tool.GetHomePath()+ path + "\\jalverel_profiler.dll";
        }

        public static int OperatingIndex()
        {
            return tool.Is64BitOS() ? USE64Bit : USE32Bit;
        }

        /// <summary>
        /// Rejects characters that cmd would treat as syntax in the generated batch file: a quote
        /// would end the quoted name, % expands variables, &amp;|&lt;&gt;^ are operators, and CR/LF
        /// would start new commands.
        /// </summary>
        private static bool IsSafeServiceName(string name)
        {
            return string.IsNullOrEmpty(name) || name.IndexOfAny(new char[] { '"', '%', '&', '|', '<', '>', '^', '\r', '\n' }) < 0;
        }

        /// <summary>
        /// Writes and runs a batch file that stops IIS, clears Temporary ASP.NET Files for every
        /// installed framework version, starts IIS, and restarts each service listed in
        /// local.process. It returns cmd's exit code.
        /// </summary>
        public static int ResetService()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("@ECHO OFF\r\n");
            sb.Append("iisreset /stop\r\n");

            // Clear Temporary ASP.NET Files to enforce ASP.NET refresh
            sb.Append("Echo.\r\n");
            sb.Append("Echo Deleting Temporary Files...\r\n");
            // Inside a batch file %% gives a single % for FOR loop variables, so the doubling is
            // required here but would be wrong on an interactive command line.
            sb.Append("for /d %%i in (\"%systemroot%\\Microsoft.Net\\Framework\\v*\") do for /d %%f in (\"%%i\\Temporary ASP.NET Files\\*\") do RD /q/s \"%%f\"\r\n");
            if (tool.Is64BitOS())
            {
                sb.Append("for /d %%i in (\"%systemroot%\\Microsoft.Net\\Framework64\\v*\") do for /d %%f in (\"%%i\\Temporary ASP.NET Files\\*\") do RD /q/s \"%%f\"\r\n");
            }
            sb.Append("Echo Deleted Temporary Files.\r\n");

            sb.Append("iisreset /start\r\n");

            // Names may be separated by commas or semicolons; empty entries are dropped, and names
            // with unsafe characters are skipped, not escaped.
            string[] process = tool.ReadConfig("local.process").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in process)
            {
                if (!IsSafeServiceName(s))
                    continue;
                sb.Append("Echo.\r\n");
                sb.Append("net stop \"");
                sb.Append(s);
                sb.Append("\"\r\nnet start \"");
                sb.Append(s);
                sb.Append("\"\r\n");
            }

            sb.Append("@ECHO ON\r\n");
            
            string homepath = tool.GetHomePath();
            // Both ResetService overloads write the same reset.bat, so one run must finish before
            // another starts. The file is deleted only after cmd exits.
            string path = homepath + "\\reset.bat";
            File.WriteAllText(path, sb.ToString());
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe");
            info.Arguments = string.Format("/c \"{0}\"", path);
            Process p = Process.Start(info);
            while (!p.HasExited)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            File.Delete(path);
            return p.ExitCode;
        }

        /// <summary>
        /// Strips the Environment value from each named service key. The array built by
        /// CreateProfilerEnvironment is not used here.
        /// </summary>
        public static void removeProfilerEnv(List<string> remove)
        {
            CreateProfilerEnvironment();

            foreach (string process in remove)
            {
                DeleteEnvironmentVariables(process);
            }
        }

        /// <summary>
        /// Restart-only variant: it restarts the given services without touching IIS or the ASP.NET
        /// temporary files, with the same name filter and batch-file handling.
        /// </summary>
        public static int ResetService(List<string> remove)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("@ECHO OFF\r\n");
            foreach (string s in remove)
            {
                if (!IsSafeServiceName(s))
                    continue;
                sb.Append("Echo.\r\n");
                sb.Append("net stop \"");
                sb.Append(s);
                sb.Append("\"\r\nnet start \"");
                sb.Append(s);
                sb.Append("\"\r\n");
            }

            sb.Append("@ECHO ON\r\n");

            string homepath = tool.GetHomePath();
            string path = homepath + "\\reset.bat";
            File.WriteAllText(path, sb.ToString());
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe");
            info.Arguments = string.Format("/c \"{0}\"", path);
            Process p = Process.Start(info);
            while (!p.HasExited)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            File.Delete(path);
            return p.ExitCode;
        }

        /// <summary>
        /// Per-service variables that turn on profiling. Without JALVEREL_NETCORE_HOME in this
        /// process's environment, only the .NET Framework flag is returned. With it, CoreCLR
        /// variables are added whose DLL path is under that home's x64 or x86 folder, chosen by OS
        /// bitness.
        /// </summary>
        public static string[] CreateProfilerEnvironment()
        {
            string netcoreHome = Environment.GetEnvironmentVariable("JALVEREL_NETCORE_HOME");
            if (string.IsNullOrEmpty(netcoreHome))
            {
                return new string[] { "Cor_Enable_Profiling=0x1"};
            }
            else
            {
                return new string[]{"Cor_Enable_Profiling=0x1", "CORECLR_ENABLE_PROFILING=0x1", 
                    "CORECLR_PROFILER={8BEB2128-D285-4E1D-91B6-11ACD43EC0EE}", "CORECLR_PROFILER_PATH=" + netcoreHome + "\\" + (tool.Is64BitOS()?"x64":"x86") + "\\jalverel_profiler.dll"};
            }
        }

        public static void addProfilerEnv()
        {
            // COR_PROFILER and the compatibility setting are machine-wide. The enabling flag goes
            // only into the per-service Environment values written below.
            Environment.SetEnvironmentVariable("COR_PROFILER", "{8BEB2128-D285-4E1D-91B6-11ACD43EC0EE}", EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable("COMPLUS_ProfAPI_ProfilerCompatibilitySetting", "DisableV2Profiler", EnvironmentVariableTarget.Machine);
            string[] env = tool.CreateProfilerEnvironment();

            tool.SetEnvironmentVariables("IISADMIN", env);
            tool.SetEnvironmentVariables("W3SVC", env);
            tool.SetEnvironmentVariables("WAS", env);

            // Services from local.process get the same variables as the IIS services; names that
            // are not installed are skipped because GetServiceKey returns null.
            string[] process = tool.ReadConfig("local.process").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in process)
            {
                tool.SetEnvironmentVariables(s, env);
            }
        }
        public static void removeProfilerEnv()
        {
            // Setting a machine variable to null deletes it; Cor_Enable_Profiling is cleared here
            // as well although addProfilerEnv does not set it machine-wide.
            Environment.SetEnvironmentVariable("COR_PROFILER", null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable("Cor_Enable_Profiling", null, EnvironmentVariableTarget.Machine);
            Environment.SetEnvironmentVariable("COMPLUS_ProfAPI_ProfilerCompatibilitySetting", null, EnvironmentVariableTarget.Machine);

            CreateProfilerEnvironment();

            tool.DeleteEnvironmentVariables("IISADMIN");
            tool.DeleteEnvironmentVariables("W3SVC");
            tool.DeleteEnvironmentVariables("WAS");

            string[] process = tool.ReadConfig("local.process").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in process)
            {
                tool.DeleteEnvironmentVariables(s);
            }
        }

        public static bool profilerEnabled()
        {
            // Looks only at the machine-level COR_PROFILER, so per-service Environment values do
            // not affect the result.
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("COR_PROFILER", EnvironmentVariableTarget.Machine));
        }

        public static int StopIIS()
        {
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe");
            // Major version 6 and above (Vista / Server 2008 onward) stops WAS, and older systems
            // stop IISADMIN. /y answers yes to stopping dependent services.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                info.Arguments = "/c net stop was /y";
            }
            else
            {
                info.Arguments = "/c net stop iisadmin /y";
            }
            Process p = Process.Start(info);
            while (!p.HasExited)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            return p.ExitCode;
        }

        public static int ResetIIS()
        {
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe");
            info.Arguments = "/c iisreset.exe";
            Process p = Process.Start(info);
            while (!p.HasExited)
            {
                Thread.Sleep(100);
                Application.DoEvents();
            }
            return p.ExitCode;
        }
        /// <summary>
        /// Overwrites the file with one line per item and returns true. A null or empty list
        /// returns false and leaves the file untouched, and an I/O error shows a message box and
        /// returns false.
        /// </summary>
        public static bool WriteFileContent(string filePath, List<string> list)
        {
            bool retval = false;
            try
            {
                if (list != null && list.Count > 0)
                {
                    using (StreamWriter sw = new StreamWriter(filePath, false))
                    {
                        foreach (String item in list)
                        {
                            sw.WriteLine(item);
                        }
                        retval = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retval = false;
                MessageBox.Show(ex.ToString());
            }
            return retval;
        }
        /// <summary>
        /// Never returns null: a missing or unreadable file gives an empty list.
        /// </summary>
        public static List<string> ReadFileContent(string filePath)
        {
            List<string> result = new List<string>();
            try
            {
                string[] list = File.ReadAllLines(filePath);
                if (list != null && list.Length > 0)
                {
                    foreach (var item in list)
                    {
                        result.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return result;
        }

        public static bool HasInvalidChar(string value)
        {
            return Strings.HasInvalidChar(value);
        }

        /// <summary>
        /// Returns false only for one slash, then at least one character, then one "::", then at
        /// least one character. Example: A/bc::d gives i=1, j=4, length 7, so it is accepted. A/b::
        /// has j equal to length minus 2 and is rejected, and text without a slash gets i=-1 and is
        /// rejected.
        /// </summary>
        public static bool WrongInputFormat(string value)
        {
            int i = value.IndexOf('/');
            int j = value.IndexOf("::");
            int a = value.Split(new string[] { "/" }, StringSplitOptions.None).Length -1;
            int b = value.Split(new string[] { "::" }, StringSplitOptions.None).Length - 1;
            if (i < 1 || j < 3 || j < i || j - i < 2 || j == value.Length - 2 || a > 1 || b > 1)
            {
                return true;
            }
            return false;
        }

        public static void LogEvents(int days)
        {
            string fileName = "wevtutil.exe";
            // Exports Application events of level below 5 (verbose) from the last days days into a
            // dated .evtx in the log folder, overwriting a same-day export. timediff works in
            // milliseconds, so days=7 gives 604800000; the product stays within int for days up to
            // 24.
            string arguments = "epl Application \"" + GetHomePath() + "\\log\\application-" + DateTime.Now.ToString("yyyy-MM-dd") + ".evtx\" /ow:true /q:\" *[System[(Level < 5) and TimeCreated[timediff(@SystemTime) <= " + days * 24 * 60 * 60 * 1000 + "]]]\"";
            RunExe(fileName, arguments);

            arguments = "epl System \"" + GetHomePath() + "\\log\\system-" + DateTime.Now.ToString("yyyy-MM-dd") + ".evtx\" /ow:true /q:\" *[System[(Level < 5) and TimeCreated[timediff(@SystemTime) <= " + days * 24 * 60 * 60 * 1000 + "]]]\"";
            RunExe(fileName, arguments);
        }

        /// <summary>
        /// Pairs a learned name with its summed count for trimming in codeToLearn.
        /// </summary>
        private class LearningItem : IComparable
        {
            public int count;
            public string name;

            public LearningItem(string name, int count)
            {
                this.count = count;
                this.name = name;
            }

            public int CompareTo(object other)
            {
                if (other == null)
                {
                    return 1;
                }
                // other.count minus this.count orders higher counts first. Example: comparing
                // count 5 with count 9 returns 4, so 5 sorts after 9.
                return (other as LearningItem).count - this.count;
            }
        }
    }
}
