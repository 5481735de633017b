/*
 * Bundles one named application's ConfigItem with its ProcessService and HarvestService. The
 * harvest service is handed the process service, so the process service is built first. Stopping
 * signals both services before joining either, with harvest first in each step.
 */
using System.Collections.Concurrent;
using System.Web.Hosting;
using JalveRel.IO.Data;
using JalveRel.Metric;
using JalveRel.Tool;
using System.Web;

namespace JalveRel.IO
{
    public sealed class Application : IService
    {
        public string Name;
        public ConfigItem Config;
        
        private ProcessService processService;
        private HarvestService harvestService;
        
        public Application(string appName)
        {
            Notify.Info("create application: " + appName);
            Name = appName;

           
            Config = new ConfigItem(appName);

            processService = new ProcessService(this);
            harvestService = new HarvestService(this, processService);
        }

        /// <summary>
        /// Forwards to the process service, which drops actions once it is stopping.
        /// </summary>
        public void AddMetricToQueue(TAction action)
        {
            processService.addMetricToQueue(action);
        }

        #region IService

        public void NotifyStop()
        {
            harvestService.NotifyStop();
            processService.NotifyStop();
        }

        public void WaitStop()
        {
            harvestService.WaitStop();
            processService.WaitStop();
        }

        #endregion        
    }
}
