/*
 * Copies the exception carried by a .NET Remoting ReturnMessage, taken from the first argument,
 * onto the current action as its error. Enter always returns null and both Leave overloads are
 * empty.
 */
using System;

namespace JalveRel.Hook.Remoting
{
    public class RemotingMessage
    {
        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if (null != args && args.Length >= 2)
                {
                    System.Runtime.Remoting.Messaging.ReturnMessage message = args[0] as System.Runtime.Remoting.Messaging.ReturnMessage;
                    if (null != message && null != message.Exception)
                    {
                        //无需生成metric，但需要收集错误
                        JalveRel.Metric.TAction action = JalveRel.Metric.TAction.GetContextAction();
                        // Only the first error is kept, so an error already set earlier in the
                        // action wins.
                        if (null != action && null == action.Error && action.Config.error_collector_enabled)
                        {
                            action.SetError(message.Exception, "");
                        }
                    }
                }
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
