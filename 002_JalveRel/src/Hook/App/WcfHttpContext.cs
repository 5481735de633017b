/*
 * Ends the page-level action that WcfHosted.Enter parked under "jalverel.outeraction". It reaches
 * the HttpApplication through the result field of args[0] and that object's Application property.
 * When the action carries a transaction parent, it sets the elapsed server time and writes the
 * transaction header to the response. It then removes the item; the Leave overloads do nothing.
 */
using System;
using System.Web;
using JalveRel.Tool;
namespace JalveRel.Hook.App
{   
    public class WcfHttpContext
    {
        #region wrapped
#pragma warning disable 1591
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                // Null or empty args throw here and end in the catch below, which only logs.
                object arObj = Reflection.GetField(args[0], "result");
                if (arObj != null)
                {
                    //AsyncResult.context 属性类型为HttpApplication
                    object context = Reflection.GetProperty(arObj, "Application");
                    if (context != null)
                    {
                        HttpContext httpContext = ((HttpApplication)context).Context;
                        string itemKey = "jalverel.outeraction";
                        // The cast throws if some other type was stored under this key.
                        Metric.TAction action = (Metric.TAction)httpContext.Items[itemKey];
                        if (action != null)
                        {
                            // The header is written only when a parent id was accepted for this
                            // action; otherwise the action is dropped without sending anything.
                            if (!string.IsNullOrEmpty(action.TransactionParent))
                            {
                                // Server must be set before SendTransactionData, which writes it
                                // as the duration and derives code time from it.
                                action.Server = JalveRel.Tool.Time.DiffTicks(action.StartTicks);
                                action.SendTransactionData(httpContext.Response);
                            }
                            // The item is removed whether or not a header was sent, so a second
                            // call finds nothing and writes no second header.
                            httpContext.Items.Remove(itemKey);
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
#pragma warning restore 1591
        #endregion

    }
}
