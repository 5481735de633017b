/*
 * Names the current action "HttpHandler/" plus the full type name of the handler held in the first
 * argument's _originalHandler field, when that field is set. It acts only while the naming level
 * is below ByFrame, then raises it to ByFrame. Enter always returns null.
 */
using System;

using JalveRel.Tool;
using JalveRel.Metric;
namespace JalveRel.Hook.Naming
{
    public class ScriptHandler
    {
        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if (null != args && args.Length >= 1)
                {
                    object handler = Tool.Reflection.GetField(args[0], "_originalHandler");
                    if (null != handler)
                    {
                        TAction action = TAction.GetContextAction();
                        if (null != action && action.NamingLevel < TAction.NameLevel.ByFrame)
                        {
							action.ActionName = String.Format("HttpHandler/{0}", handler.GetType().FullName);
							action.NamingLevel = TAction.NameLevel.ByFrame;
						}
					}
				}
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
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
