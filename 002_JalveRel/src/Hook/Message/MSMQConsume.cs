/*
 * Turns each consumed MSMQ message into a new per-thread action named after its queue. Enter reads
 * MachineName and QueueName from the first argument. Before doing so it closes any earlier action
 * that was itself started by a queue receive, then returns an MSMQConsume carrying an MQ
 * descriptor. When Leave gets a non-null result and no action is active on the thread, _Leave
 * creates a context action at the ByMQ level, names it after the queue and attaches the
 * descriptor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using JalveRel.Metric;
using JalveRel.Tool;
namespace JalveRel.Hook.Message
{
    public class MSMQConsume
    {
        /// <summary>
        /// ThreadStatic: each thread looks up its Application once and reuses it for later
        /// messages.
        /// </summary>
        [ThreadStatic]
        private static JalveRel.IO.Application app;
        MQ mq;

        public void Init(String machineName, String queueName, string methodName)
        {
            mq = new JalveRel.Metric.MQ(JalveRel.Metric.MQ.Library.MSMQ, machineName, JalveRel.Metric.MQ.MessgeType.Queue, queueName, JalveRel.Metric.MQ.OperationType.Consume, methodName);
        }

        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if(null != args && args.Length >= 1)
                {
			        // An action at the ByMQ level belongs to the previous message, so it is timed,
			        // finished, queued and cleared before the next one. Any other action means the
			        // receive runs inside other tracked work, so nothing is started.
			        TAction action = TAction.GetContextAction();
			        if(null != action)
                    {
                        if(action.NamingLevel == TAction.NameLevel.ByMQ){
                            action.Server = Time.DiffTicks(action.StartTicks);
                            action.Finish();
                            action.addMetricToQueue();
                            TAction.ClearContextAction();
                            action = null;
                        }else{
                            return null;
                        }
                    }
                    object mname = Tool.Reflection.GetProperty(args[0], "MachineName");
                    object qname = Tool.Reflection.GetProperty(args[0], "QueueName");
                    // Without a queue name nothing is tracked. A null machine name is still passed
                    // on.
                    if (null != qname)
                    {
                        MSMQConsume consumer = new MSMQConsume();
                        consumer.Init(mname as string, MQ.MSMQName(qname as string), methodName);
                        return consumer;
                    }
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
            return null;
        }

        private void _Leave(Object returnValued)
        {
            try
            {
                TAction action = TAction.GetContextAction();
		        // A new action starts only when none is active, the agent switch is on, and the
		        // application config enables both agent and mq.
		        if(null == action && Strings.GetAgentEnabled()){
                    if (null == app)
                    {
                        app = JalveRel.IO.Agent.Instance.GetApplication(Tool.Strings.GetAppName());
                    }
            		if(app.Config.agent_enabled && app.Config.mq_enabled){
				        action = TAction.CreateContextAction(app);
				        action.NamingLevel = TAction.NameLevel.ByMQ;
				        action.URI = mq.MethodName;
				        // For example, mq.MName "orders" gives "MSMQ/Queue%2Forders".
				        action.ActionName = "MSMQ/Queue%2F" +  mq.MName;
				        mq.StartAction(action);
				        action.SetMQ(mq);
				    }
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
	    }

        public void Leave(Object returnValue)
        {
            // A null result means no message was received, so no action starts.
            if (returnValue != null)
            {
                _Leave(returnValue);
            }
        }


        public void Leave(Exception exception)
        {

        }
    }
}
