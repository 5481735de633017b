/*
 * Hooks on the web application's lifetime. HttpBegin builds a new Module.HttpModule and
 * initialises it with args[0] taken as an HttpApplication. HttpEnd asks the agent to shut down the
 * application named by Tool.Strings.GetAppName. Both return null from Enter, and their exceptions
 * are only reported.
 */
using System;

namespace JalveRel.Hook.App
{
    public class HttpEnd
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                IO.Agent.Instance.Shutdown(Tool.Strings.GetAppName());
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }

        public void Leave(Object returnValue)
        {
        }

        public void Leave(System.Exception exception)
        {
        }
    }

    public class HttpBegin
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                if (args != null && args.Length >= 1)
                {
                    var e = new Module.HttpModule();
                    e.Init(args[0] as System.Web.HttpApplication);
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }

        public void Leave(Object returnValue)
        {
        }

        public void Leave(System.Exception exception)
        {
        }
    }
}
