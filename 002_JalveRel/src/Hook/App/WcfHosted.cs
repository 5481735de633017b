/*
 * Finds the per-request action already attached to the HttpContext of the HttpApplication that
 * args[0] exposes through its Application property, flags it ignored and parks it in the context
 * items so a later hook can still end it. The Leave overloads do nothing.
 */
using System;
using System.Security.Principal;
using System.Web;
using JalveRel.Metric;
using JalveRel.Tool;
namespace JalveRel.Hook.App
{  
    public class WcfHosted
    {
        #region wrapped
#pragma warning disable 1591
        /// <summary>
        /// Marks the page-level action as ignored so the WCF action reports the request, and keeps
        /// it under "jalverel.outeraction" for WcfHttpContext.
        /// </summary>
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                // Null or empty args leave the request untouched; only args[0] is read.
                if (args != null && args.Length >= 1)
                {

                    object context = Reflection.GetProperty(args[0], "Application");
                    if (context != null)
                    {
                        // If Application is not an HttpApplication this cast throws, and the catch
                        // below only logs it.
                        HttpContext httpContext = ((HttpApplication)context).Context;
                        Metric.TAction action = Metric.TAction.GetContextAction(httpContext);
                        if (action != null)
                        {
                            action.Ignored = true;//forceName
                            httpContext.Items["jalverel.outeraction"] = action;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every error is logged and swallowed, so no exception leaves Enter.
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
#pragma warning restore 1591
        #endregion

    }
}
