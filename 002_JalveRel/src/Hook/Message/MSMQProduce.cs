/*
 * Times a send to an MSMQ queue inside the current action. Enter reads MachineName and QueueName
 * from the first argument by reflection, normalises the queue name with MQ.MSMQName and pushes a
 * Produce MQ record. Both Leave overloads share one body that sets end ticks and elapsed time,
 * stores the record and pops it, so a failed send is timed the same way as a successful one.
 */
using System;
using System.Collections.Generic;
using JalveRel.Tool;
using JalveRel.Metric;

namespace JalveRel.Hook.Message
{
	public class MSMQProduce
	{
		MQ mq;

		public void Init(TAction action, string machineName, string queueName, string methodName)
		{
			mq = new MQ(MQ.Library.MSMQ, machineName, MQ.MessgeType.Queue, queueName, MQ.OperationType.Produce, methodName);
			action.FunctionEnter(mq);
		}

		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args!=null && args.Length >= 1)
				{
					TAction action = TAction.GetContextAction();
					if (action != null)
					{
						var machineName = Reflection.GetProperty(args[0], "MachineName");
						var queueName = Reflection.GetProperty(args[0], "QueueName");
						// A missing queue name skips recording, while a null machine name is still
						// passed on.
						if (queueName != null)
						{
							var queueName2 = MQ.MSMQName(queueName as string);
							MSMQProduce wrapper = new MSMQProduce();
							wrapper.Init(action, machineName as string, queueName2, methodName);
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
					action.SetMQ(mq);
					action.FunctionLeave(mq);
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
