/*
 * Aggregates one application's actions on a dedicated background thread. Producers enqueue TAction
 * objects and signal an auto-reset event, and the worker drains the queue into the current
 * PerformanceData. HarvestData swaps that object for a fresh one under dataLock and finishes the
 * old one. MergeData hands earlier data back for the worker to fold in on its next wake.
 * NotifyStop must come before WaitStop, which joins the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JalveRel.IO.Data;
using JalveRel.Metric;
using JalveRel.Tool;

namespace JalveRel.IO
{
    public class ProcessService : IService
    {
        /// <summary>
        /// Volatile so the worker and producers see a stop request without taking a lock.
        /// </summary>
        volatile bool _shouldStop = false;
        Thread workerThread;

        Application application;
        /// <summary>
        /// Locked on itself by both the producers and the worker.
        /// </summary>
        Queue<TAction> workQueue = new Queue<TAction>();
        PerformanceData Data = new PerformanceData();
        /// <summary>
        /// A single pending slot for data handed back by MergeData; a later call made before the
        /// worker consumes it replaces it.
        /// </summary>
        PerformanceData merge = null;
        /// <summary>
        /// Held while the worker writes to Data and while HarvestData swaps it out.
        /// </summary>
        readonly object dataLock = new object();
        /// <summary>
        /// Auto-reset: several Set calls before the worker wakes release it only once, which is why
        /// the worker drains the whole queue on each wake-up.
        /// </summary>
        EventWaitHandle waitEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// The worker thread starts here, and the constructor returns only after the thread reports
        /// alive. It is a background thread, so it does not keep the process running.
        /// </summary>
        public ProcessService(Application app)
        {
            application = app;

            _shouldStop = false;
            workerThread = new Thread(DoWork)
            {
                IsBackground = true,
                Name = string.Format("JalveRel Agent Process {0}", app.Name)
            };
            workerThread.Start();//启动工作线程，该线程实际为下面的DoWork方法

            while (!workerThread.IsAlive) ;
        }

        #region IService
        /// <summary>
        /// The Set wakes a worker blocked in WaitOne. The worker then drains whatever is still
        /// queued and handles any pending merge before the loop test sees the flag and exits.
        /// </summary>
        public void NotifyStop()
        {
            _shouldStop = true;
            waitEvent.Set();
        }

        public void WaitStop()
        {
            workerThread.Join();
        }
        #endregion

        /// <summary>
        /// Actions offered after NotifyStop are dropped.
        /// </summary>
        public void addMetricToQueue(TAction action)
        {
            if (_shouldStop) return;

            if (Notify.DebugEnabled)
                Notify.Debug(string.Format("workQueue.Enqueue:{0} {1} ...", action.GetHashCode(), action.ActionName));

            lock (workQueue)
            {
                workQueue.Enqueue(action);
            }

            if (Notify.DebugEnabled)
                Notify.Debug(string.Format("workQueue.Enqueue:{0} {1} ok", action.GetHashCode(), action.ActionName));

            waitEvent.Set();
        }

        
        private void DoWork()
        {
            Notify.Info(string.Format("process thread[{0}] start", application.Name));
            int i = 0;
            try
            {
                while (!_shouldStop)
                {
                    waitEvent.WaitOne();//阻塞等待

                    bool hasAction;
                    // Each pass dequeues one action under the queue lock but records it outside
                    // that lock, so producers are not held while SetAction runs. The loop ends
                    // when a pass finds the queue empty.
                    do
                    {
                        hasAction = false;
                        TAction action = null;
                        if (Notify.DebugEnabled)
                            Notify.Debug("workQueue.Dequeue ...");

                        lock (workQueue)
                        {
                            if (workQueue.Count > 0)
                            {
                                action = workQueue.Dequeue();
                                hasAction = true;
                            }
                        }

                        if (Notify.DebugEnabled)
                            Notify.Debug("workQueue.Dequeue ok");

                        if (hasAction)
                        {
                            try
                            {
                                if (Notify.DebugEnabled)
                                    Notify.Debug(string.Format("ProcessAction:{0} {1} ...", action.GetHashCode(), action.ActionName));

                                lock (dataLock)
                                {
                                    Data.SetAction(action);
                                }

                                if (Notify.DebugEnabled)
                                    Notify.Debug(string.Format("ProcessAction:{0} {1} ok", action.GetHashCode(), action.ActionName));
                            }
                            catch (Exception e)
                            {
                                // A failing action is logged and skipped, so the rest of the queue
                                // is still processed.
                                Notify.Error(e.ToString());
                            }
                        }
                    } while (hasAction);

                    // Counts wake-ups, not actions.
                    i++;
                    if (i == 10000)//每到10000做一次队列空间平衡，释放内存
                    {
                        i = 0;
                        Notify.Debug("workQueue.TrimExcess ...");

                        lock (workQueue)
                        {
                            workQueue.TrimExcess();
                        }

                        Notify.Debug("workQueue.TrimExcess ok");
                    }
                    if (merge != null)//传递过来的上次未发送成功的数据，再次合并到当前数据里
                    {
                        try
                        {
                            Notify.Info("merge data");
                            lock (dataLock)
                            {
                                Data.Merge(merge);
                            }
                        }
                        catch (Exception e)
                        {
                            Notify.Error(e.ToString());
                        }
                        merge = null;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Notify.Info(string.Format("process thread[{0}] aborted", application.Name));
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
            finally
            {
                Notify.Info(string.Format("process thread[{0}] terminated", application.Name));
            }
        }

        #region harvest data
        /// <summary>
        /// Only the swap runs under dataLock; Finish runs on the detached object afterwards, so the
        /// worker keeps recording into the new one meanwhile. ResetData then re-reads the
        /// exception-log limit for the next interval.
        /// </summary>
        public PerformanceData HarvestData()
        {
            PerformanceData result;
            lock (dataLock)
            {
                result = Data;
                Data = new PerformanceData();
            }

            result.Finish(application.Config);
            application.Config.ResetData();

            return result;
        }

        /// <summary>
        /// Ignored once stopping; otherwise the worker merges this data into Data when it next
        /// wakes.
        /// </summary>
        public void MergeData(PerformanceData old)
        {
            if (_shouldStop) return;

            merge = old;
            waitEvent.Set();
        }

        public void ClearData()
        {
            // Discards everything accumulated so far.
            Data = new PerformanceData();
        }
        #endregion harvest data
    }
}
