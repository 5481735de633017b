/*
 * Times RabbitMQ publishes for two client call shapes. RabbitMQPublish3 finds the session through
 * a Session property or an m_session field and takes basic properties from the sixth argument.
 * RabbitMQPublish4 reads Session directly and takes properties from the fifth. Both take the host
 * from the connection endpoint, name the target by exchange or routing key, and push a Produce MQ
 * record. When transaction tracing is on, they hand the properties to RabbitMQHeader. Leave times
 * the record, pops it and stores it.
 */
using System;
using System.Collections.Generic;
using JalveRel.Tool;
using JalveRel.Metric;

namespace JalveRel.Hook.Message
{
	public class RabbitMQPublish3
	{
		/// <summary>
		/// Public so Enter can pass properties to RabbitMQHeader on the record after Init.
		/// </summary>
		public MQ mq;

		public void Init(TAction action, string machineName, string exchangeName, string routingKey, string methodName)
		{
			// Defaults to the routing key as a queue, and a non-empty exchange replaces both, e.g.
			// exchange "orders" with key "new" is recorded as Exchange "orders", while an empty
			// exchange with key "new" is recorded as Queue "new".
			MQ.MessgeType messageType = MQ.MessgeType.Queue;
			string messageName = routingKey;
			if (string.IsNullOrEmpty(exchangeName))
            {
				messageType = MQ.MessgeType.Queue;
				messageName = routingKey;
			}
            else
            {
				messageType = MQ.MessgeType.Exchange;
				messageName = exchangeName;
            }
			mq = new MQ(MQ.Library.RabbitMQ, machineName, messageType, messageName, MQ.OperationType.Produce, methodName);
			action.FunctionEnter(mq);
		}

		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if(args!=null && args.Length >= 3)
				{ 
					TAction action = TAction.GetContextAction();
					if (action != null)
					{
						var session = Reflection.GetProperty(args[0], "Session");
						if(session == null)
                        {
							// Falls back to the private m_session field when the Session property
							// yields null.
							session = Reflection.GetField(args[0], "m_session");
						}
						var endPoint = Reflection.GetProperty(Reflection.GetProperty(session, "Connection"),"Endpoint");
						if(endPoint != null)
						{
							string machineName = endPoint.ToString();
							int index = machineName.IndexOf("://");
							if (index > 0){ machineName = machineName.Substring(index + 3); }else { machineName = null; }
					
							RabbitMQPublish3 wrapper = new RabbitMQPublish3();
							wrapper.Init(action, machineName, args[1] as string, args[2] as string, methodName);
							// Properties are read only when transaction tracing is on and at least
							// six arguments exist.
							if (action.Config.transaction_tracer_enabled && args.Length>=6)
							{
								var  basic = args[5];
								if (basic != null)
								{
									wrapper.mq.RabbitMQHeader(basic, action);
								}
							}
							return wrapper;
						}
					}
				}
            }
			catch (Exception ex)
            {
				Notify.Error(ex.ToString());
            }
			return null;
		}

		void Leave()
		{
			try
			{
				TAction action = TAction.GetContextAction();
				if (action != null)
				{
					mq.EndTicks = Time.CurrentTicks;
					mq.Metric = Time.DiffTicks(mq.StartTicks, mq.EndTicks);
					action.FunctionLeave(mq);
					action.SetMQ(mq);
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}

		public void Leave(object returnValue)
		{
			Leave();
		}

		public void Leave(Exception exception)
		{
			Leave();
		}
	}

	public class RabbitMQPublish4
	{
		public MQ mq;

		public void Init(TAction action, string machineName, string exchangeName, string routingKey, string methodName)
		{
			MQ.MessgeType messageType = MQ.MessgeType.Queue;
			string messageName = routingKey;
			if (string.IsNullOrEmpty(exchangeName))
			{
				messageType = MQ.MessgeType.Queue;
				messageName = routingKey;
			}
			else
			{
				messageType = MQ.MessgeType.Exchange;
				messageName = exchangeName;
			}
			mq = new MQ(MQ.Library.RabbitMQ, machineName, messageType, messageName, MQ.OperationType.Produce, methodName);
			action.FunctionEnter(mq);
		}

		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >= 3)
				{
					TAction action = TAction.GetContextAction();
					if (action != null)
					{
						
						// Unlike RabbitMQPublish3, there is no m_session fallback in this shape.
						var connectEndPoint = Reflection.GetProperty(Reflection.GetProperty(Reflection.GetProperty(args[0], "Session"), "Connection"), "Endpoint");
						if (connectEndPoint != null)
						{
							string machineName = connectEndPoint.ToString();
							int index = machineName.IndexOf("://");
							if (index > 0) { machineName = machineName.Substring(index + 3); }
							else { machineName = null; }

							RabbitMQPublish4 wrapper = new RabbitMQPublish4();
							wrapper.Init(action, machineName, args[1] as string, args[2] as string, methodName);
							// In this shape the basic properties sit in the fifth argument, index
							// 4.
							if (action.Config.transaction_tracer_enabled && args.Length >= 5)
							{
								var basic = args[4];
								if (basic != null)
								{
									wrapper.mq.RabbitMQHeader(basic, action);
								}
							}
							return wrapper;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
			return null;
		}

		void Leave()
		{
			try
			{
				TAction action = TAction.GetContextAction();
				if (action != null)
				{
					mq.EndTicks = Time.CurrentTicks;
					mq.Metric = Time.DiffTicks(mq.StartTicks, mq.EndTicks);
					action.FunctionLeave(mq);
					action.SetMQ(mq);
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}

		public void Leave(object returnValue)
		{
			Leave();
		}

		public void Leave(Exception exception)
		{
			Leave();
		}
	}
}
