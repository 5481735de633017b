/*
 * Keeps one Agent for the whole process, and that Agent owns a name-keyed table of Application
 * objects and one ProfileService. GetApplication creates an application on first use and Shutdown
 * removes one. Both methods share a single lock over the table. When HttpRuntime reports no
 * AppDomainAppId, a process-exit handler stops every application and the profile service.
 */
using System;
using System.Collections.Generic;
using JalveRel.Tool;
using JalveRel.Metric;
using System.Web;
using System.Security.Policy;

namespace JalveRel.IO
{
    public sealed class Agent
    {
        /// <summary>
        /// Double-checked locking: the unlocked null test skips the lock once the instance exists.
        /// The second test inside the lock keeps two racing threads from each building an Agent.
        /// </summary>
        public static Agent Instance 
        {
            get 
            {
                if (instance == null)
                {
                    lock (syncAgent)
                    {
                        if (instance == null) instance = new Agent();
                    }
                }
                return instance;
            }
        }

        private static volatile Agent instance = null;
        private static object syncAgent = new object();

        /// <summary>
        /// Guarded by syncApp in every method that reads or changes it.
        /// </summary>
        Dictionary<string, Application> appList = new Dictionary<string, Application>(); 
        object syncApp = new object();
        ProfileService profile = new ProfileService();

        private Agent()
        {
            Startup();
        }

        void ProcessExit(object sender, System.EventArgs e)
        {  
            Notify.Info("process exit ...");

            if (profile != null) profile.NotifyStop();

            // Every application is told to stop before any is waited on, so they wind down
            // together rather than one after another. The profile service is signalled first and
            // awaited last.
            lock (syncApp)
            {
                foreach (KeyValuePair<string, Application> p in appList)
                {
                    p.Value.NotifyStop();
                }

                foreach (KeyValuePair<string, Application> p in appList)
                {
                    p.Value.WaitStop();
                }

                appList.Clear();
            }

            if (profile != null) profile.WaitStop();

            Notify.Info("process exit ok");
        }

        private void Startup()
        {
            Notify.SetLogLevel(Ini.GetRawString("nbs.agent_log_level", "INFO"));
            Notify.Info("agent startup, version 3.7.0");
            // The exit hook is attached only when HttpRuntime reports no AppDomainAppId.
            if (HttpRuntime.AppDomainAppId == null)
            {
                Notify.Info("attach process exit event");
                AppDomain.CurrentDomain.ProcessExit += ProcessExit;
            }
        }
        
        #region IAgent


        public void Shutdown(string appName)
        {
            Application app = null;

            lock (syncApp)
            {
                // The entry is removed under the lock but stopped after the lock is released, so
                // other callers are not held while WaitStop blocks.
                if (appList.TryGetValue(appName, out app))
                {
                    appList.Remove(appName);
                }
            }

            if (app != null)
            {
                Notify.Info(string.Format("application[{0}] shutdown ...", appName));

                app.NotifyStop();
                app.WaitStop();

                Notify.Info(string.Format("application[{0}] shutdown ok", appName));
            }
        }

        public Application GetApplication(string appName)
        {
            Application app = null;

            lock (syncApp)
            {
                // Get-or-create: the first call for a name builds the Application, which starts
                // its services, and later calls return that same object.
                if (!appList.TryGetValue(appName, out app))
                {
                    app = new Application(appName);
                    appList.Add(appName, app);
                }
            }

            return app;
        }

        public bool StartProfile(JsonRequest request, string session, string commandId,object args)
        {
            if (profile != null) 
                return profile.StartProfile(request, session, commandId, args);

            Notify.Error("profile service is null");
            return false;
        }

        #endregion
    }
}
