/*
 * Tracks RabbitMQ consumption by chaining three hooks through MQGlobal hash tables.
 * RabbitMQBasicConsume stores the endpoint host and queue name under the hash of its eighth
 * argument. RabbitMQQueueing maps the hash of the object it returns to the hash of its first
 * argument. RabbitMQQueueConsumer1 follows that chain from its own first argument to recover host
 * and queue. When the dequeue call returns true with a non-empty Body, it opens a per-thread ByMQ
 * action, which its next Enter closes.
 */
using System;
using System.Collections.Generic;

using JalveRel.Tool;
using JalveRel.Metric;
namespace JalveRel.Hook.Message
{
    public class RabbitMQQueueConsumer1
    {
	    /// <summary>
	    /// ThreadStatic: the Application is looked up once per thread and reused.
	    /// </summary>
	    [ThreadStatic]
  	    static JalveRel.IO.Application app;

		MQ mq;

        public void Init(string machineName, string queueName, string methodName)
        {
            mq = new JalveRel.Metric.MQ(JalveRel.Metric.MQ.Library.RabbitMQ, machineName, JalveRel.Metric.MQ.MessgeType.Queue, queueName, JalveRel.Metric.MQ.OperationType.Consume, methodName);
        }

        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if(null != args && args.Length >= 1)
                {
					TAction action = TAction.GetContextAction();
					// An open ByMQ action belongs to the previous message, so it is timed,
					// finished, queued and cleared first. Any other action means this call runs
					// inside other tracked work and is skipped.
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
                    // Two lookups recover the queue details. The hash of args[0] leads to the hash
                    // stored by RabbitMQQueueing, which leads to the host and queue pair stored by
                    // RabbitMQBasicConsume. When the lookup yields null, the host is null and the
                    // queue is "Unknown".
                    string[] mqinfo = MQGlobal.GetConsumer(MQGlobal.GetQueue(args[0].GetHashCode()));
					string mname = null == mqinfo ? null : mqinfo[0];
					string qname = null == mqinfo ? "Unknown" : mqinfo[1];

					object body = Tool.Reflection.GetProperty(args[2], "Body");

					RabbitMQQueueConsumer1 consumer = new RabbitMQQueueConsumer1();
					consumer.Init(mname, qname, methodName);
                    return consumer;
                }
            }catch(Exception e){
                JalveRel.Tool.Notify.Error(e.ToString());
            }
            return null;
        }

        private void _Leave(object returnValue)
        {
            try
            {
		        TAction action = TAction.GetContextAction();
		        if(null == action && Strings.GetAgentEnabled()){
                    if (null == app)
                    {
                        app = JalveRel.IO.Agent.Instance.GetApplication(Tool.Strings.GetAppName());
                    }
                    if (app.Config.agent_enabled && app.Config.mq_enabled)
                    {
                        action = TAction.CreateContextAction(app);
                        action.NamingLevel = TAction.NameLevel.ByMQ;
                        // The URI is fixed, and RabbitMQAction fills the rest of the action from
                        // the delivered message passed in returnValue.
                        action.URI = "QueueingBasicConsumer";
                        mq.RabbitMQAction(returnValue, action);
                        action.SetMQ(mq);
					}
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
        }

        /// <summary>
        /// Does nothing; the dequeue result is handled by the overload that also receives the out
        /// values.
        /// </summary>
        public void Leave(object returnValue)
        {
        }

        public void Leave(object returnValue, object[] outValues)
        {
            try
            {
                // returnValue is cast to bool, so a non-boolean value throws and is only logged. A
                // false result, a missing Body or an empty Body means nothing was consumed, so no
                // action starts.
                if (null != returnValue && null != outValues && (bool)returnValue)
                {
                    byte[] body = Tool.Reflection.GetProperty(outValues[2], "Body") as byte[];
                    if (null != body && body.Length > 0)
                    {
                        _Leave(outValues[2]);
                    }
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
        }

        public void Leave(Exception exception)
        {
        }
    }

    public class RabbitMQQueueing
    {
        /// <summary>
        /// Hash of the hooked call's first argument, written to MQGlobal against the returned
        /// object's hash in Leave.
        /// </summary>
        int hash;
        public RabbitMQQueueing(int h)
        {
            hash = h;
        }

        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                if(null != args && args.Length > 0){
			        return new RabbitMQQueueing(args[0].GetHashCode());
                }
            }catch(Exception e){
                JalveRel.Tool.Notify.Error(e.ToString());
            }
            return null;
        }

        public void Leave(object returnValue)
        {
            try
            {
                if (null != returnValue)
                {
                    // Keys the returned object's hash to the stored hash, so a consumer built on
                    // that object can walk back to its consume details.
                    MQGlobal.SetQueue(returnValue.GetHashCode(), hash);
                }
            }catch(Exception e){
                JalveRel.Tool.Notify.Error(e.ToString());
            }
        }

        public void Leave(Exception exception)
        {
        }
    }

    public class RabbitMQBasicConsume
    {
		public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                // Proceeds only with at least eight arguments and a non-null eighth, whose hash
                // becomes the key for this queue's details.
                if (null != args && args.Length >= 8 && null != args[7]){
                    // The session comes from the Session property, falling back to the m_session
                    // field when the property yields null.
                    object session = Tool.Reflection.GetProperty(args[0], "Session");
                    if(null == session){
                        session = Tool.Reflection.GetField(args[0], "m_session");
                    }
                    object endpoint = Tool.Reflection.GetProperty(Tool.Reflection.GetProperty(session, "Connection"), "Endpoint");
                    object qname = args[1];
                    if (null != endpoint && null != qname)
                    {
                        string uri = endpoint.ToString();
                        int loc = uri.IndexOf("://");
                        if (loc > 0) { uri = uri.Substring(loc + 3); } else { uri = null; }
                        MQGlobal.SetConsumer(args[7].GetHashCode(), new string[] { uri, qname.ToString() });
                    }
                }
            }catch(Exception e){
                JalveRel.Tool.Notify.Error(e.ToString());
            }
            return null;
        }

		public void Leave(Object returnValue) {
		}

        public void Leave(Exception exception)
        {
        }
    }
}
