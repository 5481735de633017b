/*
 * Names the current action after the ASP.NET page being processed and times the page as a Module
 * function. Enter casts the first argument to Page. While the action's naming level is below
 * ByASP, it strips a leading "~/" from the app-relative path, formats it with ToActionName and
 * raises the level to ByASP. Whenever an action exists it returns an ASP instance, whose Init,
 * hiding Code's, pushes the function.
 */
using System;
using System.Web;
using System.Web.UI;

using JalveRel.Tool;
using JalveRel.Metric;
using JalveRel.Hook.BreakDown;
namespace JalveRel.Hook.Naming
{
    public class ASP : Code
    {
        new public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if (null != args && args.Length >= 1)
                {
                    TAction action = TAction.GetContextAction();

                    if (null != action)
                    {
                        // Naming is skipped once the level has reached ByASP, but the page is
                        // still timed below.
                        if (action.NamingLevel < TAction.NameLevel.ByASP)
                        {
                            // A first argument that is not a Page gives null here and throws; the
                            // catch only logs it, so no function is started.
                            string aspName = (args[0] as Page).AppRelativeVirtualPath;

                            if (!String.IsNullOrEmpty(aspName))
                            {
                                if (aspName.StartsWith("~/"))
                                {
                                    // For example, "~/admin/Default.aspx" becomes
                                    // "admin/Default.aspx" before ToActionName.
                                    aspName = aspName.Substring(2);
                                }
                                action.ActionName = string.Format("ASP/{0}", Tool.Strings.ToActionName(aspName, false));
                                action.NamingLevel = TAction.NameLevel.ByASP;
                            }
                        }

                        ASP asp = new ASP();
                        asp.Init(action, methodName, null);
                        return asp;
                    }
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
            return null;
        }

        new public void Init(TAction action, string methodName, string metricName)
        {
            func = new Function(Constant.FunctionType.Module);
            // "::" becomes "/", so "Ns.Page::ProcessRequest" gives
            // "DotNet/Ns.Page/ProcessRequest".
            func.MetricName = String.Format("DotNet/{0}", methodName.Replace("::", "/"));
            func.MethodName = methodName;
            action.FunctionEnter(func);
        }
    }
}
