/*
 * Renames the current action after the MVC controller and action chosen for the request. It reads
 * ActionName and the ControllerDescriptor's ControllerName from the third argument by reflection.
 * The name is set only while the naming level is below ByFrame and then raised to ByFrame, so the
 * first frame-level name is kept. Enter always returns null, so no per-call state exists.
 */
using System;
using JalveRel.Tool;
using JalveRel.Metric;
namespace JalveRel.Hook.Naming
{
    public class MvcController
    {
        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if (null != args && args.Length >= 3)
                {
                    object athandler = args[2];
                    if(null == athandler){
                        return null;
                    }
                    TAction action = TAction.GetContextAction();
                    if (null != action && action.NamingLevel < TAction.NameLevel.ByFrame)
                    {
                        string actionName = Tool.Reflection.GetProperty(athandler, "ActionName") as string;
                        string controllerName = Tool.Reflection.GetProperty(Tool.Reflection.GetProperty(athandler, "ControllerDescriptor"), "ControllerName") as string;
                        // Controller and action are joined with "%2F", giving for example
                        // "MVC/Home%2FIndex". A missing name formats as empty text.
                        action.ActionName = String.Format("MVC/{0}%2F{1}", controllerName, actionName);
                        action.NamingLevel = TAction.NameLevel.ByFrame;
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
