/*
 * On entry to the hooked three-argument call, takes the second argument as an Exception and sets
 * it as the action's error. This happens only when no error is set yet and error collection is on,
 * so the first error reported wins.
 */
using System;
using JalveRel.Tool;
using JalveRel.Metric;

namespace JalveRel.Hook.Error
{
	public class RestHandler
	{

		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length == 3)
				{
					Exception e = args[1] as Exception;
					if (e != null)
					{
						TAction action = TAction.GetContextAction();
						if (action != null && action.Error==null && action.Config.error_collector_enabled)
						{
							action.SetError(e, "");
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

		public void Leave(object returnValue)
		{
		}

		public void Leave(Exception exception)
		{
		}
	}
}
