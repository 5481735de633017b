/*
 * Names the current action after the Web API controller and action from the second argument, an
 * action context read by reflection. When capture_params is on, it also records the context's
 * ActionArguments as HTTP parameters. Naming happens only below ByFrame and raises the level,
 * while parameter capture runs on every call that has an action. Enter always returns null.
 */
using System;
using System.Collections.Generic;

using JalveRel.Tool;
using JalveRel.Metric;
using System.Reflection;
namespace JalveRel.Hook.Naming
{
    public class WebAPI
    {
        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if (null != args && args.Length >= 2)
                {
                    object requestContext = args[1];
                    if (null == requestContext)
                    {
                        return null;
                    }
                    TAction action = TAction.GetContextAction();
                    if (null != action)
                    {
                        if (action.NamingLevel < TAction.NameLevel.ByFrame){
                            string actionName = Tool.Reflection.GetProperty(Tool.Reflection.GetProperty(requestContext, "ActionDescriptor"), "ActionName") as string;
                            string controllerName = Tool.Reflection.GetProperty(Tool.Reflection.GetProperty(Tool.Reflection.GetProperty(requestContext, "ControllerContext"), "ControllerDescriptor"), "ControllerName") as string;
                            // Gives for example "WebAPI/Orders%2FGet". A missing controller or
                            // action name formats as empty text.
                            action.ActionName = String.Format("WebAPI/{0}%2F{1}", controllerName, actionName);
                            action.NamingLevel = TAction.NameLevel.ByFrame;
                        }
                        
                        if (action.Config.capture_params)
                        {
                            // A non-null ActionArguments of another type fails this cast and is
                            // caught below, after the name was already set.
                            IDictionary<string, object> parameters = (IDictionary<string, object>)Tool.Reflection.GetProperty(requestContext, "ActionArguments");
				            if(null != parameters){
					            foreach(KeyValuePair<string, object> kv in parameters){
                                    object value = kv.Value;
						            // Arguments with an empty name or a null value are skipped.
						            if(!String.IsNullOrEmpty(kv.Key) && null != value){
                                        String valueType = value.GetType().ToString();
                                        // Values are grouped by runtime type name. System types
                                        // are stored as their ToString text under "webapi", and a
                                        // JObject as its JSON text under "JObject". Any other
                                        // object is flattened one level into its public properties
                                        // and fields.
                                        if (valueType.StartsWith("System."))
                                        {
                                            action.AddHttpParam("webapi", kv.Key, value.ToString());
                                        }
                                        else if (valueType.Equals("Newtonsoft.Json.Linq.JObject"))
                                        {
                                            action.AddHttpParam("JObject", kv.Key, value.ToString());
                                        }
                                        else
                                        {
                                            // Keys take the form "argument.member", so an argument
                                            // "order" with property Id = 5 gives key "order.Id"
                                            // with value "5".
                                            foreach (PropertyInfo iobj in value.GetType().GetProperties()){
                                                // Each getter runs in its own try, so a property
                                                // that throws, such as an indexer that needs
                                                // arguments, does not stop the rest.
                                                try
                                                {
                                                    object pvalue = iobj.GetValue(value, null);
                                                    if (pvalue != null)
                                                    {
                                                        action.AddHttpParam("json.property", kv.Key + "." + iobj.Name, pvalue.ToString());
                                                    }
                                                }
                                                catch (Exception)
                                                { }
                                            }
                                            foreach (FieldInfo iobj in value.GetType().GetFields()){
                                                try
                                                {
                                                    object fvalue = iobj.GetValue(value);
                                                    if (fvalue != null)
                                                    {
                                                        action.AddHttpParam("json.field", kv.Key + "." + iobj.Name, fvalue.ToString());
                                                    }
                                                }
                                                catch (Exception)
                                                { }
                                            }
                                        }
						            }
					            }
				            }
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
