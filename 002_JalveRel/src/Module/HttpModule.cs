/*
 * Hooks the agent into the ASP.NET request pipeline to time each dynamic request, name it, record
 * unhandled errors and, for HTML pages, add browser monitoring. BeginRequest creates a per-request
 * TAction stored on the HttpContext; the Error, PostRequestHandlerExecute and EndRequest handlers
 * look it up and return quietly when there is none, as for static files or when agent_enabled is
 * off. EndRequest completes the action, queues its metrics and removes it from the context. Each
 * handler catches and logs its own exceptions instead of letting them reach the request.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Runtime.InteropServices;
using System.Web.Hosting;
using JalveRel.IO;
using JalveRel.Metric;
using JalveRel.Tool;

namespace JalveRel.Module
{
    public class HttpModule : IHttpModule
    {
        /// <summary>
        /// 站点对应的聚合应用
        /// </summary>
        private Application application;

        public void Dispose()
        {
        }

        public void Init(HttpApplication application)
        {
            // Handlers are attached only when the agent is enabled at startup; BeginRequest still
            // checks the application's own agent_enabled setting on each request.
            if (Strings.GetAgentEnabled())
            {
                application.Error += new EventHandler(JalverelError);
                application.BeginRequest += new EventHandler(JalverelBeginRequest);
                application.EndRequest += new EventHandler(JalverelEndRequest);
                application.PostRequestHandlerExecute += new EventHandler(JalverelPostRequest);

                String appName = Strings.GetAppName();
                // The application fetched here is kept in a field shared by every request of this
                // site; it is left null when the agent is disabled, but then no handler is
                // registered to read it.
                this.application = Agent.Instance.GetApplication(appName);

                Notify.Info(string.Format("attach site[{0}] to application[{1}]", HostingEnvironment.SiteName, appName));
            }
            else
            {
                Notify.Info(string.Format("site[{0}] agent disabled", HostingEnvironment.SiteName));
            }
        }
        /// <summary>
        /// Browser monitoring is added only when the status is 200 or not yet set (0).
        /// </summary>
        private void RUM(HttpResponse response, TAction action)
        {
            if (response.StatusCode != 0 && response.StatusCode != 200)
            {
                return;
            }

            if (action.Config.rum_enabled)
            {
                //透明传输时如果采样率小于1,则按照该频率发送cookie
                Random sampleRand = new Random(Guid.NewGuid().GetHashCode());
                // A fresh Guid hash seeds each Random so instances created in quick succession do
                // not share a time-based seed. With rum_sample_ratio 0.25 the page is skipped
                // whenever the draw exceeds 0.25, about three requests in four; a ratio of 1 never
                // skips, since NextDouble stays below 1.
                if (action.Config.rum_sample_ratio < sampleRand.NextDouble())
                {
                    return;
                }

                // Mixed mode sends the data in a cookie; otherwise, with a script configured, the
                // response filter is wrapped so RenderStream can insert the script into the HTML
                // as it is written.
                if (action.Config.rum_mix_enabled)
                {
                    action.SendRUMCookie(response);
                }
                else if (!String.IsNullOrEmpty(action.Config.rum_script))
                {
                    response.Filter = new RenderStream(action, response.Filter, response.ContentEncoding);
                }
            }
        }

        public void JalverelError(Object sender, EventArgs e)
        {
            try
            {
                HttpApplication httpApp = (HttpApplication)sender;
                HttpContext httpContext = httpApp.Context;

                if (httpContext == null)
                {
                    return;
                }
                TAction action = TAction.GetContextAction(httpContext);
                if (action == null)
                {
                    return;
                }
                if (!action.Config.error_collector_enabled)
                {
                    return;
                }
                Exception e_ = httpApp.Server.GetLastError();

                if (e_ == null)
                {
                    return;
                }

                // An HttpException carries the real HTTP status, which replaces the action's code
                // before it is compared, as a string, with the ignored status codes.
                if (e_ is HttpException)
                {
                    action.StatusCode = (e_ as HttpException).GetHttpCode();
                }

                if (action.Config.error_collector_ignored_status_codes.Contains(action.StatusCode.ToString()))
                {
                    return;
                }

                String requestContext = String.Empty;
                // Parse errors also record the page file and line as "file(line)"; every other
                // exception gets an empty context.
                if (e_.GetType().ToString().Equals("System.Web.HttpParseException"))
                {
                    HttpParseException prex = (HttpParseException)e_;
                    requestContext = prex.FileName + "(" + prex.Line + ")";
                }

                action.SetError(e_, requestContext);
            }
            catch (Exception ex)
            {
                Notify.Error(ex.ToString());
            }
        }

        public void JalverelBeginRequest(Object sender, EventArgs e)
        {
            try
            {
                HttpApplication httpApp = (HttpApplication)sender;
                HttpContext httpContext = httpApp.Context;
                if (httpContext == null)
                {
                    return;
                }
                HttpRequest httpRequest = httpContext.Request;
                if (httpRequest == null)
                {
                    return;
                }
                // Query parameters are removed before the static-file check and naming; static
                // files get no action, so the later handlers skip them.
                String realPath = Strings.RemoveUrlParam(httpRequest.RawUrl);
                if (Strings.IsStaticFile(realPath))
                {
                    return;
                }
                if (Notify.DebugEnabled)
                {
                    Notify.Debug("JalverelBeginRequest url=" + realPath);
                }
                if (application.Config.agent_enabled)
                {

                    TAction action = TAction.CreateContextAction(httpContext, application);
                    action.URI = realPath;
                    String name = application.Config.GetActionNameByRules(httpRequest, realPath);

                    // A name from the configured rules is frozen; otherwise the name is built from
                    // the URI, and with auto_action_naming on, the level is ByURI instead of
                    // Frozen.
                    if (name != null)
                    {
                        action.NamingLevel = TAction.NameLevel.Frozen;
                        action.ActionName = name;
                    }
                    else
                    {
                        action.ActionName = string.Format("URI/{0}", Strings.ToActionName(realPath, true));
                        if (action.Config.auto_action_naming)
                        {
                            // 44:自动测点命名优先级
                            action.NamingLevel = TAction.NameLevel.ByURI;
                        }
                        else
                        {
                            action.NamingLevel = TAction.NameLevel.Frozen;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Notify.Error(ex.ToString());
            }
        }

        public void JalverelEndRequest(Object sender, EventArgs e)
        {
            try
            {
                HttpApplication httpApp = (HttpApplication)sender;
                HttpContext httpContext = httpApp.Context;
                if (httpContext == null)
                {
                    return;
                }
                HttpRequest httpRequest = httpContext.Request;
                if (httpRequest == null)
                {
                    return;
                }

                TAction action = TAction.GetContextAction(httpContext);
                if (action == null)
                {
                    return;
                }

                if (Notify.DebugEnabled)
                {
                    Notify.Debug("JalverelEndRequest url=" + action.URI);
                }
                // Server time is taken again here and replaces the value set in
                // PostRequestHandlerExecute.
                action.Server = Time.DiffTicks(action.StartTicks);

                //append response header

                if (!action.Ignored && !String.IsNullOrEmpty(action.TransactionParent))
                {
                    // Transaction data is written back only for actions that are not ignored and
                    // arrived with a parent transaction.
                    action.SendTransactionData(httpContext.Response);
                }
                // Clearing the context comes last, so the action stays reachable while it is
                // finished and queued.
                action.Finish(httpContext);
                action.addMetricToQueue();
                TAction.ClearContextAction(httpContext);
            }
            catch (Exception ex)
            {
                Notify.Error(ex.ToString());
            }
        }

        public void JalverelPostRequest(Object sender, EventArgs e)
        {
            try
            {
                HttpApplication httpApp = (HttpApplication)sender;
                HttpContext httpContext = httpApp.Context;
                if (httpContext == null)
                {
                    return;
                }
                HttpResponse httpResponse = httpContext.Response;
                if (httpResponse == null)
                {
                    return;
                }

                TAction action = TAction.GetContextAction(httpContext);
                if (action == null)
                {
                    return;
                }

                if (Notify.DebugEnabled)
                {
                    Notify.Debug("JalverelPostRequest url=" + action.URI);
                }
                //只有页面请求才发送RUM数据
                if (httpResponse.ContentType.Contains("text/html"))
                {
                    //非ajax请求
                    if (httpContext.Request.Headers.Get("X-Requested-With") == null)
                    {
                        // Only HTML pages without an X-Requested-With header reach this point;
                        // server time is taken now so the injected script can carry it.
                        action.Server = Time.DiffTicks(action.StartTicks);
                        RUM(httpResponse, action);
                    }
                }
            }
            catch (Exception ex)
            {
                Notify.Error(ex.ToString());
            }
        }//JalverelPostRequest(Object sender, EventArgs e)

    }
}
