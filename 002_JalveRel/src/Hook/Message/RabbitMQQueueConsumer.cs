/*
 * Turns RabbitMQ message consumption into actions of its own. The queue-consumer and basic-get
 * hooks first finish, queue and clear any open action named ByMQ, and return null when any other
 * action is open. On a non-null result they create a new ByMQ context action, fill it from the
 * message and store the Consume record. That action stays open after Leave. The eventing hook
 * opens its action at delivery and finishes it in Leave.
 */
using System;
using System.Collections.Generic;
using JalveRel.Metric;
using JalveRel.Tool;

namespace JalveRel.Hook.Message
{
    public class RabbitMQQueueConsumer
    {
		/// <summary>
		/// One Application per thread, fetched by app name the first time a hook on that thread
		/// needs it.
		/// </summary>
		[ThreadStatic]
		static JalveRel.IO.Application app = null;
		MQ mq;

		public void Init(string machineName, string queueName, string methodName)
		{
			mq = new MQ(MQ.Library.RabbitMQ, machineName, MQ.MessgeType.Queue, queueName, MQ.OperationType.Consume, methodName);
		}

		public static object Enter(String methodName, String signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >= 1)
				{
					TAction action = TAction.GetContextAction();
					if (action != null)
					{
						// A leftover ByMQ action, as opened by _Leave below, is finished and
						// queued before the next receive; any other open action means the receive
						// runs inside other work and is not tracked.
						if (action.NamingLevel == TAction.NameLevel.ByMQ)
						{
							action.Finish();
							action.Server = Time.DiffTicks(action.StartTicks);
							action.addMetricToQueue();
							TAction.ClearContextAction();
							action = null;
						}
						else
						{
							return null;
						}
					}

					// The first argument's hash leads through the queue table to a consumer hash
					// and then to [machine, queue]; a miss gives a null machine and the queue name
					// "Unknown".
					string[] consumer = MQGlobal.GetConsumer(MQGlobal.GetQueue(args[0].GetHashCode()));
					var machineName = consumer != null ? consumer[0] : null;
					var queueName = consumer != null ? consumer[1] : "Unknown";
					RabbitMQQueueConsumer wrapper = new RabbitMQQueueConsumer();
					wrapper.Init(machineName, queueName, methodName);
					return wrapper;
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
			return null;
		}

		void _Leave(object returnValue)
		{
			try
			{
				TAction action = TAction.GetContextAction();
				// A new action is opened only when none is current and the agent is enabled, so
				// each message starts its own action.
				if (action == null && Strings.GetAgentEnabled())
				{
					if (app == null)
					{
						app = IO.Agent.Instance.GetApplication(Strings.GetAppName());
					}
					// Both agent and MQ collection must be on in the application's config.
					if (app.Config.agent_enabled && app.Config.mq_enabled)
					{
						action = TAction.CreateContextAction(app);
						action.NamingLevel = TAction.NameLevel.ByMQ;
						action.URI = "QueueingBasicConsumer";
						mq.RabbitMQAction(returnValue, action);
						action.SetMQ(mq);
					}
				}
           }
			catch (Exception ex)
           {
				Notify.Error(ex.ToString());
           }
		}

		public void Leave(object returnValue)
		{
			// A null result opens no action.
			if (returnValue != null)
			{
				_Leave(returnValue);
			}
		}

		public void Leave(Exception exception)
		{

		}
    }

	public class RabbitMQEventingConsumer
	{
		[ThreadStatic]
		static JalveRel.IO.Application app = null;
		public static object Enter(String methodName, String signature, object[] args)
		{
			try
			{
				// Only delivery calls with at least eight arguments are handled; indices 4 to 7 go
				// to RabbitMQAction, the last as a byte array.
				if (args!=null && args.Length >= 8 && Strings.GetAgentEnabled())
				{
					if (app == null)
					{
						app = JalveRel.IO.Agent.Instance.GetApplication(Strings.GetAppName());
					}
					if (app.Config.agent_enabled && app.Config.mq_enabled)
					{
						TAction action = TAction.CreateContextAction(app);
						action.NamingLevel = TAction.NameLevel.ByMQ;
						action.URI = "EventingBasicConsumer";

						// Here the consumer table is keyed by the first argument's hash directly,
						// without the queue lookup.
						string[] consumer = MQGlobal.GetConsumer(args[0].GetHashCode());
						var machineName = consumer != null ? consumer[0] : null;
						var queueName = consumer != null ? consumer[1] : "Unknown";
						RabbitMQEventingConsumer wrapper = new RabbitMQEventingConsumer();
						MQ mq = new MQ(MQ.Library.RabbitMQ, machineName, MQ.MessgeType.Queue, queueName, MQ.OperationType.Consume, methodName);
						mq.RabbitMQAction(args[4] as string, args[5] as string, args[6], args[7] as byte[], action);
						action.SetMQ(mq);
						return wrapper;
					}
				}
            }
			catch (Exception ex)
            {
				Notify.Error(ex.ToString());
            }
			return null;
		}

		void _Leave(Exception exception)
		{
			try
			{
				TAction action = TAction.GetContextAction();
				if (action != null)
				{
					if (exception != null && action.Config.error_collector_enabled)
					{
						// A TargetInvocationException is unwrapped one level so that the handler's
						// own exception is recorded.
						if (exception is System.Reflection.TargetInvocationException && exception.InnerException != null)
						{
							exception = exception.InnerException;
						}
						action.SetError(exception, "");
					}
					// Server time is taken before Finish; the action is then queued and cleared
					// from the context.
					action.Server = Time.DiffTicks(action.StartTicks);
					action.Finish();
					action.addMetricToQueue();
					TAction.ClearContextAction();
				}
            }
			catch (Exception ex)
            {
				Notify.Error(ex.ToString());
            }
		}

		public void Leave(object returnValue)
		{
			_Leave(null);
		}

		public void Leave(Exception exception)
		{
			_Leave(exception);
		}
	}

	public class RabbitMQBasicGet
	{
		[ThreadStatic]
		static JalveRel.IO.Application app = null;
		MQ mq;

		public void Init(string machineName, MQ.MessgeType messageType, string messageName, string methodName)
		{
			mq = new MQ(MQ.Library.RabbitMQ, machineName, messageType, messageName, MQ.OperationType.Consume, methodName);
		}

		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if(args!=null && args.Length >=2)
				{ 
					TAction action = TAction.GetContextAction();
					if (action != null)
					{
						// Same rule as the queue consumer: a leftover ByMQ action is closed, and
						// the hook skips when any other action is open.
						if (action.NamingLevel == TAction.NameLevel.ByMQ)
						{
							action.Server = Time.DiffTicks(action.StartTicks);
							action.Finish();
							action.addMetricToQueue();
							TAction.ClearContextAction();
							action = null;
						}
						else
						{
							return null;
						}
					}
					var session = Reflection.GetProperty(args[0], "Session");
					if (session == null)
					{
						session = Reflection.GetField(args[0], "m_session");
					}
					var endPoint = Reflection.GetProperty(Reflection.GetProperty(session, "Connection"),"Endpoint");
					var arg2 = args[1];
					// The second argument is the queue name; recording needs both it and an
					// endpoint.
					if(endPoint != null && arg2 != null)
					{
						string machineName = endPoint.ToString();
						int index = machineName.IndexOf("://");
						if (index > 0){ machineName = machineName.Substring(index + 3); }else { machineName = null; }
					
						RabbitMQBasicGet wrapper = new RabbitMQBasicGet();
						wrapper.Init(machineName, MQ.MessgeType.Queue, arg2 as string, methodName);
						return wrapper;
					}
				}
            }
			catch (Exception ex)
            {
				Notify.Error(ex.ToString());
            }
			return null;
		}


		void _Leave(object returnValue)
		{
			try
			{
				TAction action = TAction.GetContextAction();
				if (action == null && Strings.GetAgentEnabled())
				{
					if (app == null)
					{
						app = IO.Agent.Instance.GetApplication(Strings.GetAppName());
					}
					if (app.Config.agent_enabled && app.Config.mq_enabled)
					{
						action = TAction.CreateContextAction(app);
						action.NamingLevel = TAction.NameLevel.ByMQ;
						action.URI = "BasicGet";
						mq.RabbitMQAction(returnValue, action);
						action.SetMQ(mq);
					}
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}	

		public void Leave(object returnValue)
		{
			// A null result opens no action.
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
