/*
 * Names the current action after the ServiceStack route template of the request in the first
 * argument, read from its restPath field. ReplaceWildchar turns template variables into "*", so
 * requests for different ids share one name. Naming happens only below ByRoute and raises the
 * level to ByRoute. Enter always returns null.
 */
using System;
using System.Linq;

using JalveRel.Tool;
using JalveRel.Metric;
namespace JalveRel.Hook.Naming
{
    public class ServiceStack
    {
        public static String ReplaceWildchar(String restpath)
        {
            String wildpath = "";
            foreach (String part in restpath.Split(new Char[]{'/'})){
                if (!String.IsNullOrEmpty(part))
                {
                    wildpath += "/";
                    if (part.Contains("{"))
                    {
                        wildpath += "*";
                    }
                    else
                    {
                        wildpath += part;
                    }
                }
            }
            return wildpath;
        }

        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if (null != args && args.Length >= 1)
                {
                    object request = args[0];
                    if (null == request)
                    {
                        return null;
                    }
                    TAction action = TAction.GetContextAction();
                    if (null != action && action.NamingLevel < TAction.NameLevel.ByRoute)
                    {
                        object restPath = Tool.Reflection.GetField(request, "restPath");
                        if (null != restPath)
                        {
                            // restPath is formatted through its ToString text, so the route
                            // template must appear there.
                            action.ActionName = String.Format("ServiceStack/{0}", ReplaceWildchar(restPath.ToString()));
                            action.NamingLevel = TAction.NameLevel.ByRoute;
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
