/*
 * Logs the current call stack as JSON, with file and line details where available, each time an
 * instrumented method is entered. Enter returns null and both Leave overloads are empty, so all
 * the work happens on entry.
 */
using System;
using System.Collections.Generic;

namespace JalveRel.Hook.Debug
{
    public class PrintStack
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(true);
                JalveRel.Tool.Notify.Info(String.Format("PrintStack Current Stack: {0} {1}", methodName, JalveRel.Tool.JsonSerialize.From(stackTrace)));
            }
            catch (Exception e)
            {
                JalveRel.Tool.Notify.Error(e.ToString());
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
