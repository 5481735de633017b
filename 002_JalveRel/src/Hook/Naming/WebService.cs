/*
 * Names web service calls and records their errors through two hooks. WebServiceMethod reads the
 * method name and target from its first two arguments. WebServiceLogical reads DeclaringType, Name
 * and Parameters from a method descriptor in its first argument. Both name the action
 * "WebService/service%2Fmethod" below ByFrame and, with capture_params on, record argument values.
 * Enter always returns an instance, whose Leave(Exception) sets a thrown exception as the action's
 * error when none is set yet and error collection is on.
 */
using System;
using System.Collections.Generic;

using JalveRel.Tool;
using JalveRel.Metric;
using System.Reflection;

namespace JalveRel.Hook.Naming
{
    public class WebServiceMethod
    {
        public static object Enter(string methodName, String signature, object[] args)
        {
            WebServiceMethod wservice = new WebServiceMethod();
            try
            {
                if (null != args && args.Length >= 2)
                {
                    TAction action = TAction.GetContextAction();
                    if (null != action)
                    {
                        if (action.NamingLevel < TAction.NameLevel.ByFrame){
                            object name = Tool.Reflection.GetField(args[0], "_methodName");
                            // A null field gives "Unknown"; a non-string value becomes null
                            // through the as cast.
                            string method = null == name? "Unknown": name as string;
                            string service = "Unknown";
                            object wtarget = args[1];
                            // Without a target object, the service is the full declaring type name
                            // from _methodInfo; with one, it is the target's short type name, such
                            // as "Shop.OrderService" versus "OrderService".
                            if (null == wtarget)
                            {
                                object methodInfo = Tool.Reflection.GetField(args[0], "_methodInfo");
                                if (null != methodInfo)
                                {
                                    service = (methodInfo as MethodInfo).DeclaringType.FullName;
                                }
                            }
                            else
                            {
                                service = wtarget.GetType().Name;
                            }

                            action.ActionName = String.Format("WebService/{0}%2F{1}", service, method);
                            action.NamingLevel = TAction.NameLevel.ByFrame;
                        }
                        if (action.Config.capture_params)
                        {
                            if (args.Length >= 3) { 
                                // The third argument is cast to a string-keyed dictionary; any
                                // other non-null type throws and is caught below. Entries with
                                // null values are skipped.
                                IDictionary<string, object> parameters = (IDictionary<string, object>)args[2];
				                if(null != parameters){
					                foreach (KeyValuePair<string, object> kv in parameters){
                                        if (kv.Value != null) { 
						                    action.AddHttpParam("webservice", kv.Key, kv.Value.ToString());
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
            return wservice;
        }

        public void Leave(object returnValue)
        {
        }

        public void Leave(Exception exception)
        {
            try
            {
                // The exception thrown inside the invoked method is recorded instead of its
                // reflection wrapper, when it has one.
                if(exception is TargetInvocationException && null != exception.InnerException){
                    exception = exception.InnerException;
                }

                if (null != exception)
                {
                    TAction action = TAction.GetContextAction();
                    // Only the first error of an action is kept.
                    if (null != action && null == action.Error && action.Config.error_collector_enabled)
                    {
                        action.SetError(exception, "");
                    }
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
        }
    }

    public class WebServiceLogical
    {
        public static object Enter(string methodName, String signature, object[] args)
        {
            WebServiceLogical wservice = new WebServiceLogical();
            try
            {
                if (null != args && args.Length >= 1)
                {
                    TAction action = TAction.GetContextAction();
                    if (null != action)
                    {
						object methodInfo = args[0];
					    if (action.NamingLevel < TAction.NameLevel.ByFrame){
							// The service is the declaring type's short Name, giving for example
							// "WebService/OrderService%2FGetOrder".
							Type declaringType = (Type)Tool.Reflection.GetProperty(methodInfo, "DeclaringType");
                            string service = declaringType.Name;
							String method = (string)Tool.Reflection.GetProperty(methodInfo, "Name");
							action.ActionName = String.Format("WebService/{0}%2F{1}", service, method);
							action.NamingLevel = TAction.NameLevel.ByFrame;
						}
						if(action.Config.capture_params){
							if(args.Length >= 3){
								ParameterInfo[] iparameters = (ParameterInfo[])Tool.Reflection.GetProperty(methodInfo, "Parameters");
								object[] oparameters = (object[])args[2];
								// Names and values are paired by position, so they are captured
								// only when both arrays have the same length. Null values are
								// skipped.
								if(null != iparameters && null != oparameters && iparameters.Length == oparameters.Length) {
									for (int index = 0; index < iparameters.Length; index++) {
                                        if (oparameters[index] != null) { 
										    action.AddHttpParam("webservice", iparameters[index].Name, oparameters[index].ToString());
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

            return wservice;
        }

        public void Leave(object returnValue)
        {
        }

        public void Leave(Exception exception)
        {
            try
            {
                // As in WebServiceMethod, the inner exception replaces a
                // TargetInvocationException, and only the first error of an action is stored.
                if (exception is TargetInvocationException && null != exception.InnerException)
                {
                    exception = exception.InnerException;
                }

                if (null != exception)
                {
                    TAction action = TAction.GetContextAction();
                    if (null != action && null == action.Error && action.Config.error_collector_enabled)
                    {
                        action.SetError(exception, "");
                    }
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
        }
    }
}
