/*
 * Logs entry to an instrumented method through Notify. It records the method name and signature,
 * then dumps the runtime type, properties and fields of each non-null argument. Enter returns a
 * Loger that holds the method name, so its Leave overloads can report the exit, with the exception
 * text when one is passed.
 */
using System;

namespace JalveRel.Hook.Debug
{
	public class Loger
	{
        public String functionName = null;
		public static object Enter(string methodName, String signature, object[] args)
        {
            JalveRel.Hook.Debug.Loger log = new Loger();
            try
            {
                log.functionName = methodName;
                JalveRel.Tool.Notify.Info(String.Format("Loger Enter {0} {1}", methodName, signature));
                // Null arguments are skipped because their type cannot be read. A null args array
                // throws here, and the catch below only logs it.
                foreach (object arg in args){
                    if (null != arg)
                    {
                        JalveRel.Tool.Notify.Info("arg:" + arg.GetType().ToString());
                        Tool.Reflection.ShowProperties(arg);
                        Tool.Reflection.ShowFields(arg);
                    }
                }
            }
            catch (Exception e)
            {
                JalveRel.Tool.Notify.Error(e.ToString());
            }
            // Returned even when logging failed, because functionName was already set before
            // anything that can throw.
            return log;
        }

        public void Leave(object returnValue)
        {
            JalveRel.Tool.Notify.Info(String.Format("Loger Leave {0}", functionName));
        }


        public void Leave(Exception exception)
        {
            JalveRel.Tool.Notify.Info(String.Format("Loger Leave {0} With {1}", functionName, exception.ToString()));
        }
    }
}
