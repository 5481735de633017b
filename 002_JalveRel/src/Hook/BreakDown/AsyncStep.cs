/*
 * Checks an asynchronous pipeline step by reflection. It reads the step's private end handler and
 * its owning application. When the handler's declaring type lies outside the JalveRel namespace
 * and matches the Module frame on top of the current action's call stack, it closes that frame.
 * Enter returns null in every path and both Leave overloads are empty, so all the work happens at
 * entry.
 */
using System;
using System.Web;
using JalveRel.Tool;
using static JalveRel.Tool.Constant;
using JalveRel.Metric;

namespace JalveRel.Hook.BreakDown
{
	public class AsyncStep
	{
		private static Delegate GetEventHandler(object step)
		{
			// Reads the private field by name; the as cast turns any value that is not an
			// EndEventHandler into null.
			var eventHandlerObj = Reflection.GetField(step, "_endHandler");
			return eventHandlerObj != null ? eventHandlerObj as EndEventHandler : null;
		}

		private static HttpApplication GetHttpApplication(object step)
		{
			var httpApplicationObj = Reflection.GetField(step, "_application");
			return httpApplicationObj != null ? httpApplicationObj as HttpApplication : null;
		}

		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >= 1)
				{
					Delegate ep = GetEventHandler(args[0]);
					if (ep != null)
					{
						HttpApplication ha = GetHttpApplication(args[0]);
						if (ha != null)
						{
							TAction action = TAction.GetContextAction(ha.Context);
							if (action != null)
							{
								string customerDeclaringType = ep.Method.DeclaringType.FullName;
								// Handlers declared in agent types are skipped, so only
								// application code can end a Module frame.
								if (!customerDeclaringType.StartsWith("JalveRel."))
								{
									Function func = action.CallStackTop;
									// The frame closes only when its method name starts with the
									// handler type's full name, e.g. a frame "App.Mod.Begin"
									// matches a handler declared on "App.Mod".
									if (func.FunctionType == FunctionType.Module && func.MethodName.StartsWith(customerDeclaringType))
									{
										action.FunctionLeave(func);
									}
								}
							}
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
