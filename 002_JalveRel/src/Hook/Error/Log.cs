/*
 * Hooks five logging entry points and turns error entries into exceptions on the current action
 * when error collection is on. Where a log call carries an Exception, that exception is recorded.
 * A message on its own is recorded only while the shared config counter ExceptionFromLogCount is
 * positive, and each such record decrements the counter. Every Enter returns null and every Leave
 * is empty.
 */
using System;
using JalveRel.Tool;
using JalveRel.Metric;
using System.Diagnostics;

namespace JalveRel.Hook.Error
{
	public class NLog
	{
		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				// Only the four-argument overload is handled; the third argument is taken as the
				// log event.
				if (args != null && args.Length == 4)
				{
					var logEvent = args[2];
					if (logEvent != null)
					{
						var level = Convert.ToString(Reflection.GetProperty(logEvent, "Level"));
						// Levels are compared by their string form, so only "Error" and "Fatal"
						// pass; any other level, or a missing one, returns early.
						if (level == null || (!level.Equals("Error") && !level.Equals("Fatal")))
						{
							return null;
						}
						var formattedMessage = Reflection.GetProperty(logEvent, "FormattedMessage") as string;
						var excepionObj = Reflection.GetProperty(logEvent, "Exception") as Exception;
						TAction action = TAction.GetContextAction();
						if (action!=null && action.Config.error_collector_enabled)
						{
							if (excepionObj != null)
							{
								action.SetLogException(excepionObj, methodName, "");
							}
							else if (formattedMessage != null && action.Config.ExceptionFromLogCount > 0)
							{
								action.SetLogException(formattedMessage, methodName);
								// Each message-only record uses up one unit of the shared count,
								// e.g. a count of 2 allows two messages and then no more.
								action.Config.ExceptionFromLogCount--;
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

	public class Trace
	{
		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >=1 && args[0] != null)
				{
					string message = args[0].ToString();
					// With exactly two arguments, the second supplies format values, e.g. "{0}
					// failed" with {"save"} becomes "save failed".
					if (args.Length == 2 && args[1] != null)
					{
						message = string.Format(message, args[1] as object[]);
					}
					if (message != null)
					{
						TAction action = TAction.GetContextAction();
						if (action != null && action.Config.error_collector_enabled && action.Config.ExceptionFromLogCount >0)
						{
							action.SetLogException(message, methodName);
							action.Config.ExceptionFromLogCount--;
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

	public class EventLog
	{

		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				// The third argument is unboxed as an EventLogEntryType; only Error entries that
				// carry a message in the second argument go on.
				if (args != null && args.Length >= 3 && (EventLogEntryType)args[2] == EventLogEntryType.Error && args[1] != null)
				{
					string message = args[1].ToString();
					TAction action = TAction.GetContextAction();
					if (action != null && action.Config.error_collector_enabled && action.Config.ExceptionFromLogCount > 0)
					{
						action.SetLogException(message, methodName);
						action.Config.ExceptionFromLogCount--;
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

	public class TraceContext
	{
		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >= 2 )
				{
					string bodyPrefix = methodName;
					string message = null;
					Exception ex = null;

					// Two arguments mean a bare message. Three or more mean category then message,
					// and a fourth argument that is an Exception takes precedence over the
					// message.
					if (args.Length == 2)
					{
						if (args[1] != null)
						{
							message = args[1].ToString();
						}
					}
					else if (args.Length >= 3)
					{
						if(args[1] != null)
						{
							bodyPrefix = bodyPrefix + " " + args[1].ToString();
						}
						if (args[2] != null)
						{
							message = args[2].ToString();
						}
						if(args.Length == 4 && args[3] != null && args[3] is Exception)
						{
							ex = args[3] as Exception;
						}
					}
					if(message != null)
					{
						TAction action = TAction.GetContextAction();
						if(action != null && action.Config.error_collector_enabled)
						{
							if (ex != null)
							{
								// A present exception is recorded without using up the message
								// count.
								action.SetLogException(ex, methodName, "");
							}
							else if (action.Config.ExceptionFromLogCount > 0)
							{
								action.SetLogException(message, methodName);
								action.Config.ExceptionFromLogCount--;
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

	public class Log4net
    {
		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >= 2 )
				{
					string message = null;
					Exception ex = null;
					if (args[1] != null)
					{
						message = args[1].ToString();
					}
					// A third argument is used as the exception only when exactly three arguments
					// are passed; it then replaces the message record.
					if (args.Length == 3 && args[2] != null && args[2] is Exception)
					{
						ex = args[2] as Exception;
					}
					TAction action = TAction.GetContextAction();
					if (action != null && action.Config.error_collector_enabled)
					{
						if (ex != null)
						{
							action.SetLogException(ex, methodName, "");
						}
						else if (message != null && action.Config.ExceptionFromLogCount > 0)
						{
							action.SetLogException(message, methodName);
							action.Config.ExceptionFromLogCount--;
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
