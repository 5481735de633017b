/*
 * Hooks that flag, start or end a transaction for background work. IgnoreAction sets the Ignored
 * flag on the transaction in the current context and returns null, so it keeps no state.
 * NServiceBus and Quartz each create a new context transaction on Enter when the agent is enabled,
 * name it and return an instance. That instance's Leave overloads record any error, set server
 * time from the start ticks, finish the transaction, queue its metric and clear the context.
 * Exceptions inside the hooks are only reported through Tool.Notify and are not rethrown.
 */
using System;
using System.Reflection;

namespace JalveRel.Hook.App
{
    public class IgnoreAction
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                var action = Metric.TAction.GetContextAction();
                if (action != null)
                {
                    // Only the flag is set here; this hook neither finishes nor clears the
                    // transaction.
                    action.Ignored = true;
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }

        public void Leave(Object returnValue)
        {
        }

        public void Leave(System.Exception exception)
        {
        }
    }

    public class NServiceBus
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                if (Tool.Strings.GetAgentEnabled() == false)
                {
                    return null;
                }

                var app = IO.Agent.Instance.GetApplication(Tool.Strings.GetAppName());
                // Both the agent switch and the message-queue switch must be on; otherwise no
                // transaction is made and null is returned.
                if (app.Config.agent_enabled && app.Config.mq_enabled)
                {
                    // The name starts as NServiceBus/Background; the BreakDown NServiceBus hook
                    // can replace it by message type while the naming level is still below Frozen.
                    Metric.TAction.CreateContextAction(app).ActionName = "NServiceBus/Background";
                    Tool.Notify.Debug("JalverelBeginNServiceBus");
                    return new NServiceBus();
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }

        private void LeaveNServiceBus(System.Exception exception)
        {
            try
            {
                var mTAction = Metric.TAction.GetContextAction();
                if (mTAction != null)
                {
                    // Only the first error is kept, so an error already on the transaction is not
                    // overwritten. Any inner exception is taken, one level deep, whatever the
                    // wrapping type is.
                    if (exception != null && mTAction.Error == null && mTAction.Config.error_collector_enabled)
                    {
                        if (exception.InnerException != null)
                        {
                            exception = exception.InnerException;
                        }

                        mTAction.SetError(exception, "");
                    }
                    // Server time is measured before Finish and the metric is queued after it; the
                    // context is cleared last.
                    mTAction.Server = Tool.Time.DiffTicks(mTAction.StartTicks);
                    mTAction.Finish();
                    mTAction.addMetricToQueue();
                    Metric.TAction.ClearContextAction();
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }
        }

        public void Leave(Object returnValue)
        {
            LeaveNServiceBus(null);
        }

        public void Leave(System.Exception exception)
        {
            LeaveNServiceBus(exception);
        }

    }

    public class Quartz
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                // Without at least one argument nothing is traced; args[0] is read for its jec
                // field.
                if (args != null && args.Length >= 1)
                {
                    if (Tool.Strings.GetAgentEnabled() == false)
                    {
                        return null;
                    }

                    var app = IO.Agent.Instance.GetApplication(Tool.Strings.GetAppName());
                    if (app.Config.agent_enabled)
                    {
                        // Reaches jec.JobDetail.JobType through reflection; if any link is missing
                        // no transaction is made and null is returned.
                        var jobDetail = Tool.Reflection.GetProperty(Tool.Reflection.GetProperty(Tool.Reflection.GetField(args[0], "jec"), "JobDetail"), "JobType");
                        if (jobDetail != null)
                        {
                            var action = Metric.TAction.CreateContextAction(app);
                            action.ActionName = string.Format("Quartz/{0}", jobDetail.ToString());
                            // Frozen naming keeps the job-type name, for example
                            // Quartz/MyJobs.Cleanup; the BreakDown NServiceBus hook renames only
                            // below Frozen.
                            action.NamingLevel = Metric.TAction.NameLevel.Frozen;
                            return new Quartz();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }

        private void LeaveQuartz(System.Exception exception)
        {
            try
            {
                var mTAction = Metric.TAction.GetContextAction();
                if (mTAction != null)
                {
                    if (exception != null && mTAction.Error == null && mTAction.Config.error_collector_enabled)
                    {
                        // Unlike the NServiceBus hook, this unwraps only a
                        // TargetInvocationException, and only one level.
                        if (exception is TargetInvocationException && exception.InnerException != null)
                        {
                            exception = exception.InnerException;
                        }

                        mTAction.SetError(exception, "");
                    }
                    mTAction.Server = Tool.Time.DiffTicks(mTAction.StartTicks);
                    mTAction.Finish();
                    mTAction.addMetricToQueue();
                    Metric.TAction.ClearContextAction();
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }
        }

        public void Leave(Object returnValue)
        {
            LeaveQuartz(null);
        }

        public void Leave(System.Exception exception)
        {
            LeaveQuartz(exception);
        }
    }

}
