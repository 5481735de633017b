/*
 * Starts a new per-thread action for each incoming .NET Remoting call and finishes it when the
 * call returns. Enter reads the IMethodMessage in the second argument and checks that both the
 * agent switch and the application config are enabled. It then creates the context action with the
 * message URI, names it type/method and sets the naming level to Frozen. Leave(object) computes
 * the server time from the action's start ticks, finishes it, queues its metric and clears the
 * thread's context.
 */
using System;

using System.Security.Principal;
namespace JalveRel.Hook.Remoting
{
    public class RemotingService
    {
        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if (null != args && args.Length >= 2)
                {
                    System.Runtime.Remoting.Messaging.IMethodMessage message = args[1] as System.Runtime.Remoting.Messaging.IMethodMessage;
                    if(null != message)
                    {
                        if(!JalveRel.Tool.Strings.GetAgentEnabled())
                        {
                            return null;
                        }
                        IO.Application application = JalveRel.IO.Agent.Instance.GetApplication(Tool.Strings.GetAppName());
                        if(!application.Config.agent_enabled)
                        {
                            return null;
                        }
                        Metric.TAction action = JalveRel.Metric.TAction.CreateContextAction(application);
                        action.URI = message.Uri;
                        string name = message.TypeName;
                        // Text from the first comma onward is dropped, so "Shop.OrderService,
                        // Shop" gives "Shop.OrderService". A comma at index 0 is left in place.
                        int index = name.IndexOf(',');
                        if(index > 0)
                        {
                            name = name.Substring(0, index);
                        }
                        // Everything up to the last colon is then dropped, keeping only the final
                        // part; a colon at index 0 is kept.
                        index = name.LastIndexOf(':');
                        if(index > 0)
                        {
                            name = name.Substring(index + 1);
                        }
                        action.ActionName = String.Format("{0}/{1}", name, message.MethodName);
                        action.NamingLevel = Metric.TAction.NameLevel.Frozen;
                        return new RemotingService();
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
            try
            {
                // Any context action on the thread is finished here, and clearing it afterwards
                // lets the next call on this thread start fresh.
                JalveRel.Metric.TAction action = JalveRel.Metric.TAction.GetContextAction();
                if (null != action)
                {
                    action.Server = JalveRel.Tool.Time.DiffTicks(action.StartTicks);
                    action.Finish();
                    action.addMetricToQueue();
                    JalveRel.Metric.TAction.ClearContextAction();
                }
            }
            catch (Exception e)
            {
                JalveRel.Tool.Notify.Error(e.ToString());
            }
        }

        public void Leave(Exception exception)
        {
        
        }
    }
}
