/*
 * Hooks outgoing HttpWebRequest traffic. Headers adds a cross-application header built from the
 * configured id and the current transaction id. Request captures the URL without its query string
 * and the start ticks on entry, then reports the status code and response header data, or the
 * exception, on leave. Stream and Response hand object hash codes to the action. Each Enter and
 * each non-empty Leave catches and logs its own exceptions.
 */
using System;
using System.Web;
using JalveRel.IO;
using JalveRel.Metric;

using System.Net;
using JalveRel.DB;
using JalveRel.Tool;

namespace JalveRel.Hook.Http
{
	public class Headers
	{
		public string URL;
		public long startTicks;


		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >= 1)
				{
					var requestObject = args[0] as HttpWebRequest;
					if (requestObject != null)
					{
						TAction action = TAction.GetContextAction();
						// The header is added only when an id secret is configured and the action
						// is either force-traced or transaction tracing is on.
						if(action!=null && action.Config !=null && action.Config.jalverel_id_secret != null && (action.ForceTrace || action.Config.transaction_tracer_enabled))
						{
                            // Built as the configured id, then ";c=1;x=" and the transaction id,
                            // with ";f=1" appended for forced traces, e.g. "<id>;c=1;x=T1;f=1" for
                            // a forced trace of transaction T1.
                            string customHead = action.Config.jalverel_id_secret + ";c=1;x=" + action.TransactionId + (action.ForceTrace? ";f=1":"");
							requestObject.Headers.Add(Constant.X_JALVEREL_ID, customHead);
							Notify.Debug(String.Format("add request header {0}", Constant.X_JALVEREL_ID));
						}
					}
				}
			}
			catch(Exception ex)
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
	}

	public class Stream
	{
		public static object Enter(string methodName, string signature, object[] args)
		{
			try
			{
				if (args != null && args.Length >= 1)
				{
					var stream = args[0];
					if (stream != null)
					{
						TAction action = TAction.GetContextAction();
						if (action != null)
						{
							action.SetHttpStream(stream.GetHashCode());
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
	}

	public class Response
	{
		/// <summary>
		/// Hash code of the hooked response taken at entry; Leave pairs it with the hash of the
		/// returned object.
		/// </summary>
		int hashCode;
		public static object Enter(string methodName, string signature, object[] args)
		{
			// A Response is returned in every path; without a response argument its hashCode stays
			// 0.
			Response response = new Response();
			try
			{
				if (args != null && args.Length >= 1)
				{
					var responseObject = args[0];
					if (responseObject != null)
					{	
						response.hashCode = (responseObject as HttpWebResponse).GetHashCode();
					}
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
			return response;
		}

		public void Leave(object returnValue)
		{
			try
			{
				if (returnValue != null)
				{
					TAction action = TAction.GetContextAction();
					if (action != null)
					{
						action.SetHttpResponse(hashCode, returnValue.GetHashCode());
					}
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}

		public void Leave(Exception exception)
		{
		}
	}

	public class Request
	{
		public string URL;
		public long startTicks;

		public static object Enter(string methodName, string signature, object[] args)
		{
			// Returned in every path; without a request argument, URL stays null and startTicks
			// stays 0.
			Request request = new Request();
			try
			{
				if (args != null && args.Length >= 1)
				{
					var requestObject = args[0];
					if (requestObject != null)
					{
						request.startTicks = Time.CurrentTicks;
						var url = (requestObject as HttpWebRequest).RequestUri.ToString();
						int index = url.IndexOf('?');
						if (index > 0) { url = url.Substring(0, index); }

						request.URL = url;
					}
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
			return request;
		}

		public void Leave(object returnValue)
		{
			try
			{
				if (returnValue != null)
				{
					TAction action = TAction.GetContextAction();
					if (action != null)
					{
						var response = returnValue as HttpWebResponse;
						// The value of the reply's data header is handed over with the response
						// hash and numeric status code.
						var txData = response.GetResponseHeader(Constant.X_JALVEREL_DATA);
						action.SetHttpRequest(URL, startTicks, response.GetHashCode(), (int)response.StatusCode, txData);
					}
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}

		public void Leave(Exception exception)
		{
			try
			{
				TAction action = TAction.GetContextAction();
				if (action != null)
				{
					// On failure, the URL and start ticks are reported with the exception instead
					// of a response.
					action.SetHttpRequest(URL, startTicks, exception);
				}
			}
			catch (Exception ex)
			{
				Notify.Error(ex.ToString());
			}
		}
	}
}
