/*
 * Each test copies the build output into a fresh temporary home folder and runs either
 * CALVELIO.exe or a job in CALVELIO.Tests.exe there under mono. It then checks the files the child
 * left behind: JalveRel.ini, JalveRel.json, the log folder and the command log named by
 * CMD_EXE_LOG. Run waits for the child to exit and asserts success, so a job passes only when
 * every check inside JobHost held. Some tests first run "CALVELIO.exe -i" so that the job starts
 * from an installed state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using JalveRel.Tool;
using Xunit;

namespace CALVELIO.Tests
{
    /// <summary>
    /// Each test starts the control panel, or a job on its real forms, in a fresh home folder.
    /// </summary>
    public class ControlPanelTests
    {
        readonly string home;

        /// <summary>
        /// Copies only the top-level files of the build folder, not its subfolders, so the copied
        /// exes run from home and find everything they load beside them.
        /// </summary>
        public ControlPanelTests()
        {
            home = Path.Combine(Path.GetTempPath(), "calvelio-" + Guid.NewGuid().ToString("N"));
            string build = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(home);
            foreach (string file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(home, Path.GetFileName(file)));
        }

        /// <summary>
        /// Walks up from the build folder until a folder holds JalveRel.sln; if none does, the walk
        /// reaches the root, GetDirectoryName gives null and the next Path.Combine throws.
        /// </summary>
        static string Stubs
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "JalveRel.sln"))) dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs");
            }
        }

        Process Start(string exe, string args)
        {
            // The exe path is quoted so that a home path with spaces stays one argument to mono.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(home, exe) + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = home;
            // Putting stubs/bin first, joined with the Unix ':' separator, makes a program found
            // there win over one of the same name later on PATH.
            info.EnvironmentVariables["PATH"] = Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["CMD_EXE_LOG"] = Path.Combine(home, "cmd.log");
            return Process.Start(info);
        }

        void Run(string exe, string args)
        {
            using (Process p = Start(exe, args))
            {
                // Standard error is read to its end before waiting, so the 60-second limit counts
                // only after the child closes that stream; its text becomes the failure message.
                string error = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "timed out");
                Assert.True(p.ExitCode == 0, error);
            }
        }

        void Job(string name)
        {
            // Runs the copied test exe, whose JobHost.Main invokes the static method with this
            // name.
            Run("CALVELIO.Tests.exe", name);
        }

        string Ini(string key)
        {
            // Reopens the file on every call, so it sees values the child wrote after an earlier
            // read.
            return new Ini(Path.Combine(home, "JalveRel.ini")).Read(key);
        }

        string CmdLog
        {
            get { return File.Exists(Path.Combine(home, "cmd.log")) ? File.ReadAllText(Path.Combine(home, "cmd.log")) : ""; }
        }

        IDictionary<string, object> Json()
        {
            return (IDictionary<string, object>)JsonDeserializer.Deserialize(File.ReadAllText(Path.Combine(home, "JalveRel.json")), 5);
        }

        [Fact]
        public void FirstStartOpensTheWindowAndCreatesTheSettings()
        {
            using (Process p = Start("CALVELIO.exe", ""))
            {
                // Polls up to 150 times 200 ms, or 30 s, for the settings file, then allows 3 s
                // more for the window to settle.
                for (int i = 0; i < 150 && !File.Exists(Path.Combine(home, "JalveRel.ini")); i++) System.Threading.Thread.Sleep(200);
                System.Threading.Thread.Sleep(3000);
                // Standard error is read only when the child has exited, because ReadToEnd on a
                // live process would block until it ends.
                Assert.False(p.HasExited, p.HasExited ? p.StandardError.ReadToEnd() : "");
                p.Kill();
            }
            Assert.Equal("INFO", Ini("nbs.agent_log_level"));
            Assert.True(Directory.Exists(Path.Combine(home, "log")));
            var json = Json();
            Assert.Empty((IDictionary<string, object>)json["JalveRel.Hook.BreakDown.UserCode"]);
        }

        [Fact]
        public void EnableAndDisableResetTheServicesThroughCmd()
        {
            Job("Monitoring");
            // The Monitoring job enables and then disables monitoring; exactly two logged lines
            // start with "cmd.exe /c", and one of them contains the iisreset start.
            Assert.Equal(2, CmdLog.Split('\n').Count(l => l.StartsWith("cmd.exe /c")));
            Assert.Contains("| iisreset /start", CmdLog);
            Assert.Equal("True", Ini("nbs.ssl"));
            Assert.False(File.Exists(Path.Combine(home, "reset.bat")));
        }

        [Fact]
        public void LeavingTheSettingsTabSavesThem()
        {
            Job("Settings");
            // The job typed " 7 ", so "7" shows that the value is trimmed before it is saved.
            Assert.Equal("7", Ini("nbs.max_log_size"));
            Assert.Equal("False", Ini("nbs.ssl"));
            Assert.NotNull(Json());
        }

        [Fact]
        public void ServicesAreAddedAndDeletedWithTheDeleteKey()
        {
            // All checks run inside JobHost.Services; the test passes when that job exits 0.
            Job("Services");
        }

        [Fact]
        public void TickedUserCodeIsSavedAndFoldedIntoTheJson()
        {
            Directory.CreateDirectory(Path.Combine(home, "log"));
            // Entries read "Assembly/Type::Method"; learning.dat holds "5", a tab and an entry.
            File.WriteAllLines(Path.Combine(home, "log", "shop.code"), new[] { "Shop/Shop.Cart::Buy", "Shop/Shop.Cart::Sell" });
            File.WriteAllText(Path.Combine(home, "log", "learning.dat"), "5\tShop/Shop.Cart::Sell\n");
            Run("CALVELIO.exe", "-i");
            Job("UserCodeDialog");
            Assert.Equal(new[] { "Shop/Shop.Cart::Buy", "Extra/Extra.Job::Run" }, File.ReadAllLines(Path.Combine(home, "log", "usercode.dat")));
            var json = Json();
            var user = (IDictionary<string, object>)json["JalveRel.Hook.BreakDown.UserCode"];
            // The JSON groups entries by assembly and drops the prefix: "Shop/Shop.Cart::Buy" is
            // stored under key "Shop" as "Shop.Cart::Buy".
            Assert.Equal("Shop.Cart::Buy", ((IList)((IList)user["Shop"])[0])[0]);
            Assert.True(user.ContainsKey("Extra"));
            var learned = (IDictionary<string, object>)json["JalveRel.Hook.BreakDown.Component"];
            Assert.Equal("Shop.Cart::Sell", ((IList)((IList)learned["Shop"])[0])[0]);
        }

        [Fact]
        public void LearningSetsTheEndTime()
        {
            Job("Learn");
            long epoch = long.Parse(Ini("local.learn.EPOCH"));
            // The end time is stored in Unix seconds and must lie between one minute and one day
            // after the test reads its own clock.
            Assert.InRange(epoch - Time.EPOCH, 60, 24 * 3600);
        }

        [Fact]
        public void LanguageToggleSwitchesTheTexts()
        {
            Job("Languages");
        }

        [Fact]
        public void PrivateDeploymentPromptWritesHostAndPort()
        {
            Job("PrivateDeployment");
            Assert.Equal("127.0.0.1", Ini("nbs.host"));
            Assert.Equal("8081", Ini("nbs.port"));
        }

        [Fact]
        public void ADumpStopsMonitoring()
        {
            Run("CALVELIO.exe", "-i");
            // Nothing here creates the log folder, so the "-i" run above must leave it in place
            // for this write to succeed.
            File.WriteAllText(Path.Combine(home, "log", "w3wp.dmp"), "");
            Job("Crash");
            Assert.Contains("cmd.exe /c", CmdLog);
        }

        [Fact]
        public void InstallWithLicenseUninstallAndOtherArguments()
        {
            // Neither -x nor -d may create the settings file; -u must remove both the settings
            // file and the JSON.
            Run("CALVELIO.exe", "-x");
            Assert.False(File.Exists(Path.Combine(home, "JalveRel.ini")));
            Run("CALVELIO.exe", "-d");
            Assert.False(File.Exists(Path.Combine(home, "JalveRel.ini")));
            Run("CALVELIO.exe", "-i -license=ABC-123");
            Assert.Equal("ABC-123", Ini("nbs.license"));
            Assert.Contains("cmd.exe /c", CmdLog);
            Run("CALVELIO.exe", "-u");
            Assert.False(File.Exists(Path.Combine(home, "JalveRel.ini")));
            Assert.False(File.Exists(Path.Combine(home, "JalveRel.json")));
        }
    }
}
