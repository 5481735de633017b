/*
 * Runs one background thread per application that talks to a collector service once per
 * periodInMillis cycle. While disconnected, a cycle calls Connect and then Login. Connect asks the
 * configured host for a data-center host through getRedirectHost and keeps it in dcHost. Login
 * sends the application config to initAgentApp, applies the returned settings, clears collected
 * data and sets _connected. While connected, a cycle uploads harvested data and writes a one-time
 * method listing. If the upload kept the connection, it also polls for agent commands and may
 * start a learning profile. NotifyStop wakes the waiting thread and WaitStop joins it.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Collections;

namespace JalveRel.IO
{
    public class HarvestService : IService
    {
        /// <summary>
        /// Volatile because NotifyStop sets it from another thread while DoWork polls it.
        /// </summary>
        private volatile bool _shouldStop = false;
        private Thread workerThread = null;

        private Application application;
        private string serviceName;
        /// <summary>
        /// Set only by a completed Login. Connect and a failed upload response clear it, which
        /// sends the next cycle back through Connect.
        /// </summary>
        private bool _connected = false;
        /// <summary>
        /// The data-center host from getRedirectHost. It may end in a ":port" suffix, which Login,
        /// DoUpload and GetCommand split off.
        /// </summary>
        private string dcHost;
        private ProcessService processService;

        /// <summary>
        /// The length of one harvest cycle in milliseconds; DoWork aligns its sleep to it.
        /// </summary>
        private int periodInMillis = 60000;
        /// <summary>
        /// Name-to-id pairs returned by uploads, passed back into the ToJson of each later upload.
        /// </summary>
        private ConcurrentDictionary<string, long> NameIdMap = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Auto-reset and used as an interruptible sleep: NotifyStop sets it so that a pending wait
        /// returns at once instead of running out.
        /// </summary>
        private EventWaitHandle waitEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        public HarvestService(Application app, ProcessService process)
        {
            this.application = app;
            this.processService = process;
            this.serviceName = string.Format("Harvest[{0}]", app.Name);
            this._shouldStop = false;
            // The thread starts here, before the constructor returns, so every field it reads is
            // assigned above. The loop below spins until the thread reports that it is alive.
            this.workerThread = new Thread(DoWork);
            this.workerThread.IsBackground = true;
            this.workerThread.Name = string.Format("JalveRel Agent {0}", this.serviceName);
            this.workerThread.Start();
            //wait for starting
            do
            {
            }
            while (!this.workerThread.IsAlive);
        }

        public void NotifyStop()
        {
            // The flag is set before the event, so the woken thread sees it and leaves its loop.
            this._shouldStop = true;
            waitEvent.Set();
        }

        public void WaitStop()
        {
            this.workerThread.Join();
        }

        private void NameToID(Data.PerformanceData data)
        {
        }

        /// <summary>
        /// Expects a dictionary whose list values hold two-element pairs of a name object and an
        /// id. The name object is serialized back to JSON text as the key, and TryAdd keeps the
        /// first id seen for that key. Values that are not lists and pairs of another length are
        /// ignored. An id that does not parse skips only that pair; any other exception stops the
        /// walk and is logged.
        /// </summary>
        private void UpdateNameMap(IDictionary<string, object> data)
        {
            try
            {
                foreach (var item in data)
                {
                    if (item.Value is IList)
                    {
                        IList list = item.Value as IList;
                        foreach (var l in list)
                        {
                            IList kv = l as IList;
                            if (kv.Count == 2)
                            {
                                string key = Tool.JsonSerialize.From(kv[0] as IDictionary<string, object>);
                                try
                                {
                                    NameIdMap.TryAdd(key, long.Parse(kv[1].ToString()));
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Handles each command dictionary from getAgentCommands. A command without an id is logged
        /// and ends handling of the whole list, not just that entry. Only StartProfiler with args
        /// does anything: it starts a profile that later reports back using request and session.
        /// </summary>
        private void ParseCommands(Tool.JsonRequest request, string session, IList list)
        {
            foreach (IDictionary<string, object> item in list)
            {
                object id;
                if (!item.TryGetValue("id", out id))
                {
                    Tool.Notify.Error("id not exists in commands");
                    return;
                }
                object name, args;
                if (item.TryGetValue("name", out name))
                {
                    if (name.ToString().Equals("StartProfiler") && item.TryGetValue("args", out args))
                    {
                        Agent.Instance.StartProfile(request, session, id.ToString(), args);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the proxy from the nbs.proxy_* settings, or returns null when no proxy host is
        /// set. The port defaults to 80, and credentials are added only when a user name is given.
        /// </summary>
        private WebProxy GetWebProxy()
        {
            WebProxy proxy = null;
            string host = Tool.Ini.GetString("nbs.proxy_host", "");
            if (!string.IsNullOrEmpty(host))
            {
                proxy = new WebProxy(host, Tool.Ini.GetInteger("nbs.proxy_port", 80));
                string user = Tool.Ini.GetString("nbs.proxy_user", "");
                if (!string.IsNullOrEmpty(user))
                {
                    proxy.Credentials = new NetworkCredential(user, Tool.Ini.GetString("nbs.proxy_password", ""));
                }
            }
            return proxy;
        }

        private void Connect()
        {
            // Both are reset first, so any failure below leaves dcHost empty, and Harvest then
            // skips Login for this cycle.
            _connected = false;
            try
            {
                dcHost = string.Empty;
                // A flag counts as set only when its text equals true.ToString() exactly. ssl
                // defaults to on and picks both the scheme and the default port, 443 or 80.
                bool ssl = Tool.Ini.GetString("nbs.ssl", true.ToString()).Equals(true.ToString());
                string key = Tool.Ini.GetString("nbs.license", "");
                bool audit_mode = Tool.Ini.GetString("nbs.audit_mode", false.ToString()).Equals(true.ToString());
                string host = Tool.Ini.GetString("nbs.host", "redirect.collector.example");
                int port = Tool.Ini.GetInteger("nbs.port", ssl ? 443 : 80);
                Tool.JsonRequest request = new Tool.JsonRequest(ssl ? "https" : "http",
                    host, port, GetWebProxy(), audit_mode);
                string query = string.Format("?app={0}&licenseKey={1}&version={2}",
                    application.Name, key, Tool.Constant.DATA_VERSION);
                // An empty response returns quietly without logging and leaves dcHost empty.
                // Malformed or unsuccessful responses throw and are logged by the catch below.
                string response = request.Post("getRedirectHost", query, "");
                if (string.IsNullOrEmpty(response))
                {
                    return;
                }
                object responseObj = Tool.JsonDeserializer.Deserialize(response, 10);
                IDictionary<string, object> rootObj = responseObj as IDictionary<string, object>;
                if (rootObj == null)
                {
                    throw new Exception("getRedirectHost response has not json, " + response);
                }
                if (!rootObj.TryGetValue("status", out responseObj))
                {
                    throw new Exception("getRedirectHost response has not status, " + response);
                }
                if (!responseObj.ToString().Equals("success"))
                {
                    throw new Exception("getRedirectHost response status!=success, " + response);
                }
                if (rootObj.TryGetValue("result", out responseObj))
                {
                    // The result text is kept as it is and may include a port.
                    dcHost = responseObj.ToString();
                }
                else
                {
                    throw new Exception("getRedirectHost result has not data");
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }
        }

        private void Login()
        {
            try
            {
                bool ssl = Tool.Ini.GetString("nbs.ssl", true.ToString()).Equals(true.ToString());
                string key = Tool.Ini.GetString("nbs.license", "");
                bool audit_mode = Tool.Ini.GetString("nbs.audit_mode", false.ToString()).Equals(true.ToString());
                string host = dcHost;
                int port = ssl ? 443 : 80;
                // dcHost is split at its first colon: "abc:8080" gives host abc and port 8080.
                // With no colon, or a colon at position 0, the SSL default port applies.
                int pos = dcHost.IndexOf(':');
                if (pos > 0)
                {
                    port = int.Parse(host.Substring(pos + 1));
                    host = host.Substring(0, pos);
                }
                Tool.JsonRequest request = new Tool.JsonRequest(ssl ? "https" : "http",
                    host, port, GetWebProxy(), audit_mode);
                string query = string.Format("?app={0}&licenseKey={1}&version={2}",
                    application.Name, key, Tool.Constant.DATA_VERSION);
                // The body is the application config as JSON, and a successful result is applied
                // back onto that config.
                string response = request.Post("initAgentApp", query, application.Config.ToJson());
                if (string.IsNullOrEmpty(response))
                {
                    return;
                }
                object responseObj = Tool.JsonDeserializer.Deserialize(response, 10);
                IDictionary<string, object> rootObj = responseObj as IDictionary<string, object>;
                if (rootObj == null)
                {
                    throw new Exception("initAgentApp response has not json, " + response);
                }
                if (!rootObj.TryGetValue("status", out responseObj))
                {
                    throw new Exception("initAgentApp response has not status, " + response);
                }
                if (!responseObj.ToString().Equals("success"))
                {
                    throw new Exception("initAgentApp response status!=success, " + response);
                }
                if (rootObj.TryGetValue("result", out responseObj))
                {
                    application.Config.Apply(responseObj as IDictionary<string, object>);
                }
                else
                {
                    throw new Exception("initAgentApp result has not data");
                }
                // Data gathered before the connection is discarded, and only then does _connected
                // turn true, so the next cycle uploads fresh data.
                processService.ClearData();
                _connected = true;
            }
            catch (Exception ex)
            {
                // Any failure, including a parse error, leaves _connected false, so the next cycle
                // starts again from Connect.
                Tool.Notify.Error(ex.ToString());
            }
        }

        private void DoUpload()
        {
            // Harvested first, so the data can be merged back if the upload does not succeed.
            Data.PerformanceData data = processService.HarvestData();
            bool ssl = Tool.Ini.GetString("nbs.ssl", true.ToString()).Equals(true.ToString());
            string key = Tool.Ini.GetString("nbs.license", "");
            bool audit_mode = Tool.Ini.GetString("nbs.audit_mode", false.ToString()).Equals(true.ToString());
            string host = dcHost;
            int port = ssl ? 443 : 80;
            int pos = dcHost.IndexOf(':');
            if (pos > 0)
            {
                port = int.Parse(host.Substring(pos + 1));
                host = host.Substring(0, pos);
            }
            Tool.JsonRequest request = new Tool.JsonRequest(ssl ? "https" : "http",
                host, port, GetWebProxy(), audit_mode);
            // Unlike Connect and Login, the upload adds the application's session key to the
            // query.
            string query = string.Format("?app={0}&licenseKey={1}&version={2}&appSessionKey={3}",
                application.Name, key, Tool.Constant.DATA_VERSION, application.Config.SessionKey);
            string response = request.Post("upload", query, data.ToJson(NameIdMap));
            bool success = false;
            if (!string.IsNullOrEmpty(response))
            {
                try
                {
                    object responseObj = Tool.JsonDeserializer.Deserialize(response, 10);
                    IDictionary<string, object> rootObj = responseObj as IDictionary<string, object>;
                    if (rootObj == null)
                    {
                        throw new Exception("upload response is not json, " + response);
                    }
                    if (!rootObj.TryGetValue("status", out responseObj))
                    {
                        throw new Exception("upload response has not status, " + response);
                    }
                    if (!responseObj.ToString().Equals("success"))
                    {
                        throw new Exception("upload response status!=success, " + response);
                    }
                    if (rootObj.TryGetValue("result", out responseObj))
                    {
                        // Ids the server assigned to names are stored for later uploads.
                        UpdateNameMap(responseObj as IDictionary<string, object>);
                    }
                    success = true;
                }
                catch (Exception ex)
                {
                    Tool.Notify.Error(ex.ToString());
                    // A rejected or unreadable response drops the connection. Because _connected
                    // is now false, the data below is not merged back.
                    _connected = false;
                }
            }
            // Only an empty response while still connected puts the data back into processService
            // for the next upload. Login clears it anyway after a reconnect.
            if (!success && _connected)//ReMerge
            {
                processService.MergeData(data);
            }
        }

        private void GetCommand()
        {
            bool ssl = Tool.Ini.GetString("nbs.ssl", true.ToString()).Equals(true.ToString());
            string key = Tool.Ini.GetString("nbs.license", "");
            bool audit_mode = Tool.Ini.GetString("nbs.audit_mode", false.ToString()).Equals(true.ToString());
            string host = dcHost;
            int port = ssl ? 443 : 80;
            int pos = dcHost.IndexOf(':');
            if (pos > 0)
            {
                port = int.Parse(host.Substring(pos + 1));
                host = host.Substring(0, pos);
            }
            Tool.JsonRequest request = new Tool.JsonRequest(ssl ? "https" : "http",
                host, port, GetWebProxy(), audit_mode);
            string query = string.Format("?app={0}&licenseKey={1}&version={2}&appSessionKey={3}",
                application.Name, key, Tool.Constant.DATA_VERSION, application.Config.SessionKey);
            string response = request.Post("getAgentCommands", query, "");
            if (!string.IsNullOrEmpty(response))
            {
                try
                {
                    object responseObj = Tool.JsonDeserializer.Deserialize(response, 10);
                    IDictionary<string, object> rootObj = responseObj as IDictionary<string, object>;
                    if (rootObj == null)
                    {
                        throw new Exception("Commands response has not data");
                    }
                    // Only an explicit error status fails here; a missing status is accepted,
                    // unlike in the other calls.
                    if (rootObj.TryGetValue("status", out responseObj) && responseObj.ToString().Equals("error"))
                    {
                        throw new Exception(response);
                    }
                    if (rootObj.TryGetValue("result", out responseObj) && responseObj is IList)
                    {
                        // The query string is passed as the session, so a profiler started by a
                        // command posts its result with the same app, license and session
                        // parameters.
                        ParseCommands(request, query, responseObj as IList);
                    }
                }
                catch (Exception ex)
                {
                    Tool.Notify.Error(ex.ToString());
                }
            }
        }

        private void DoLearn()
        {
            // local.learn.EPOCH is compared with Tool.Time.EPOCH. A value of 0 disables learning,
            // and nothing starts once the current value reaches the setting. Example: a setting of
            // 1000 with a current value of 900 starts a profile; at 1000 it does not. Text that is
            // not a number throws out to the catch in DoWork.
            int epoch = int.Parse(Tool.Ini.GetString("local.learn.EPOCH", "0"));
            if (epoch == 0 || Tool.Time.EPOCH >= epoch)
            {
                return;
            }
            Dictionary<string, object> args = new Dictionary<string, object>();
            // A profileId of 0 with an empty command id makes ProfileService pass the result to
            // learning rather than upload it. It also lets a later call replace a still-running
            // session of this kind, and this runs in every connected cycle until the deadline.
            args.Add("profileId", 0);
            args.Add("duration", 60);
            args.Add("interval", Tool.Ini.GetString("local.learn.interval", "1000"));
            Agent.Instance.StartProfile(null, null, string.Empty, args);
        }

        private void DoUserCode()
        {
            // The listing is written once per application: an existing file, even one from an
            // earlier run, skips the whole step.
            string filename = Tool.Strings.JalveRelHome + "\\log\\" + application.Name + ".code";
            if (File.Exists(filename))
            {
                return;
            }
            try
            {
                using (StreamWriter code = new StreamWriter(filename, false))
                {
                    Tool.Notify.Info("Start record " + application.Name + ".code");
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (assembly.GlobalAssemblyCache)
                        {
                            continue;
                        }
                        string assembly_name = assembly.GetName().Name;
                        if (Tool.Strings.IsReservedAssembly(assembly_name))
                        {
                            continue;
                        }
                        // App_ assembly names are collapsed to a wildcard: App_Code.abc becomes
                        // App_Code.*, and a name without a dot that starts with App_Web_ becomes
                        // App_Web_*.
                        if (assembly_name.StartsWith("App_"))
                        {
                            int index = assembly_name.IndexOf('.');
                            if (index > 0)
                            {
                                assembly_name = assembly_name.Substring(0, index) + ".*";
                            }
                            else if (assembly_name.StartsWith("App_Web_"))
                            {
                                assembly_name = "App_Web_*";
                            }
                        }
                        foreach (System.Reflection.Module module in assembly.GetModules())
                        {
                            try
                            {
                                // GetTypes can throw for a module whose types fail to load. The
                                // catch below logs that module and moves on to the next one.
                                foreach (Type type in module.GetTypes())
                                {
                                    string nameSpace = type.Namespace;
                                    // Types in System. or Microsoft. namespaces, or whose
                                    // namespace or name has an invalid character, are left out. A
                                    // type with no namespace is kept.
                                    if (!string.IsNullOrEmpty(nameSpace) && (nameSpace.StartsWith("System.") || nameSpace.StartsWith("Microsoft.") || Tool.Strings.HasInvalidChar(nameSpace)))
                                    {
                                        continue;
                                    }
                                    if (Tool.Strings.HasInvalidChar(type.Name))
                                    {
                                        continue;
                                    }
                                    foreach (MethodInfo method in type.GetMethods())
                                    {
                                        // GetMethods also returns inherited public methods, so
                                        // only the methods the type declares itself are listed.
                                        if (!method.DeclaringType.Equals(type))
                                        {
                                            continue;
                                        }
                                        if (Tool.Strings.HasInvalidChar(method.Name) || method.Name.Contains("__"))
                                        {
                                            continue;
                                        }
                                        if (string.IsNullOrEmpty(nameSpace))
                                        {
                                            // Lines read assembly/Type::Method, or
                                            // assembly/Namespace.Type::Method when a namespace
                                            // exists.
                                            code.WriteLine(string.Format("{0}/{1}::{2}", assembly_name, type.Name, method.Name));
                                        }
                                        else
                                        {
                                            code.WriteLine(string.Format("{0}/{1}.{2}::{3}", assembly_name, nameSpace, type.Name, method.Name));
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Tool.Notify.Warning(string.Format("record {0}/{1}: {2}", assembly_name, module.Name, ex.ToString()));
                            }
                        }
                    }
                    Tool.Notify.Info("Finish record " + application.Name + ".code");
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Warning(ex.ToString());
            }
        }

        private void Harvest()
        {
            if (_connected)
            {
                DoUpload();
                DoUserCode();
                // This second check matters because DoUpload can clear _connected; commands and
                // learning then wait for the reconnect.
                if (_connected)
                {
                    GetCommand();
                    DoLearn();
                }
            }
            else
            {
                // A reconnect takes one cycle, so uploads resume in the cycle after Login
                // succeeds.
                Connect();
                if (!string.IsNullOrEmpty(dcHost))
                {
                    Login();
                }
            }
        }

        /// <summary>
        /// Worker thread execution
        /// </summary>
        private void DoWork()
        {
            Tool.Notify.Info(string.Format("harvest thread[{0}] start", application.Name));
            try
            {
                // The first wait lasts local.delay seconds, 60 by default, and NotifyStop can cut
                // it short.
                waitEvent.WaitOne(1000 * Tool.Ini.GetInteger("local.delay", 60), false);
                if (!_shouldStop)
                {
                    Tool.Notify.Info(string.Format("harvest thread[{0}] working", application.Name));
                }

                while (!_shouldStop)
                {
                    int wasteTime = 0;
                    Stopwatch sw = Stopwatch.StartNew();
                    try
                    {
                        // Ini.Clear runs before any setting is read in this cycle, and the log
                        // level is read again from nbs.agent_log_level every time.
                        Tool.Ini.Clear();
                        Tool.Notify.SetLogLevel(Tool.Ini.GetRawString("nbs.agent_log_level", "INFO"));
                        Harvest();
                    }
                    catch (Exception ex)
                    {
                        Tool.Notify.Error(ex.ToString());
                    }
                    finally
                    {
                        sw.Stop();
                        // The modulo keeps the next start on a period boundary. A 15000 ms cycle
                        // sleeps 45000 ms. A 70000 ms cycle gives 10000 and sleeps 50000, so the
                        // next cycle begins 120000 ms after this one started.
                        wasteTime = (int)sw.ElapsedMilliseconds % periodInMillis;
                    }

                    int sleepTime = periodInMillis - wasteTime;
                    if (!_shouldStop && sleepTime > 0)
                    {
                        waitEvent.WaitOne(sleepTime, false);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // An aborted thread is logged as such rather than as an error.
                Tool.Notify.Info(string.Format("harvest thread[{0}] aborted", application.Name));
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }
            finally
            {
                Tool.Notify.Info(string.Format("harvest thread[{0}] terminated", application.Name));
            }
        }
    }
}
