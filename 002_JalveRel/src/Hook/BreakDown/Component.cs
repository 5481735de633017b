/*
 * Opens a Component record for the current action on entry. The record is named by turning the
 * hooked method name's "::" into "/" under a "DotNet/" prefix, e.g. "A.B::Run" becomes
 * "DotNet/A.B/Run".
 */
using System;
using JalveRel.Tool;
using JalveRel.IO;
using JalveRel.Metric;


namespace JalveRel.Hook.BreakDown
{
	public class Component : Code
	{
		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				TAction action = TAction.GetContextAction();
				if (action != null)
				{
					Component wrapper = new Component();
					wrapper.Init(action, methodName, 
						string.Format("DotNet/{0}", methodName.Replace("::", "/")));
					return wrapper;
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
			return null;
		}
	}
}
