/*
 * Records one outgoing HTTP call as a Function of type HTTP and derives the metric names reported
 * for it. Setting Url builds MetricName. Setting TransactionData parses the callee's reply data to
 * fill the callee id, callee name and server time and to build ServerMetricName; because it reads
 * Metric and _url, Url and Metric should be set before it. SetException records failure details
 * and an error code, which Error_CountersName then embeds. The *Name methods return small JSON
 * objects, each carrying one name.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;

using JalveRel.Tool;
using static JalveRel.Tool.Constant;

namespace JalveRel.Metric
{
    public class External : Function
    {
        #region 构造指标名
        public long EPOCH;
        public int Metric;
        private string _url;
        public string Url
        {
            get { return _url; }
            set
            {
                _url = value;

                // Each assignment rebuilds MetricName, so it always follows the latest URL.
                MetricName = string.Format("External/{0}/HttpRequest", Strings.ToActionName(_url, false));
            }
        }

        public int ResponseHashCode;
        public int StreamHashCode;

        public int StatusCode;
        public int ErrorCode;
        public string ErrorClass;
        public string ErrorMessage;
        #endregion

        #region
        private string _calleeId;
        public string CalleeId { get { return _calleeId; } }
        private string _calleeName;
        public string CalleeName { get { return _calleeName; } }

        public int Server;
        public string ServerMetricName;
        #endregion

        public bool finished;

        private string _transcactionData; //完整data字符串
        public string TransactionData
        {
            set
            {
                try
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        // The payload is expected to be a JSON object with id, action and time
                        // entries. Any failure, including a non-object payload, is logged at debug
                        // level and the previous data is kept, since the stored value is only
                        // replaced at the end.
                        object _ret = JsonDeserializer.Deserialize(value, 3);
                        IDictionary<string, object> _data = _ret as IDictionary<string, object>;

                        if (_data.TryGetValue("id", out _ret))
                        {
                            _calleeId = _ret.ToString();
                            // Only the part after the first | is kept, and only when | is not the
                            // first character: abc|xyz gives xyz, while |xyz is kept whole.
                            int p = _calleeId.IndexOf('|');
                            if (p > 0)
                            {
                                _calleeId = _calleeId.Substring(p + 1);
                            }
                        }

                        if (_data.TryGetValue("action", out _ret))
                        {
                            _calleeName = _ret.ToString();
                        }

                        if (_data.TryGetValue("time", out _ret))
                        {
                            IDictionary<string, object> _time = _ret as IDictionary<string, object>;
                            object _object;

                            if (_time.TryGetValue("duration", out _object))
                            {
                                Server = int.Parse(_object.ToString());
                            }

                            // qu is added to the server time only if it is positive and the sum
                            // still fits within Metric: duration 40, qu 15 and Metric 60 give
                            // Server 55, while Metric 50 leaves Server at 40.
                            if (_time.TryGetValue("qu", out _object))
                            {
                                int _qu = int.Parse(_object.ToString());
                                if (_qu > 0)
                                {
                                    if (_qu + Server <= Metric)
                                    {
                                        Server += _qu;
                                    }

                                }
                            }

                            // Built only when a time entry exists; otherwise ServerMetricName
                            // keeps its earlier value.
                            ServerMetricName = string.Format("ExternalTransaction/{0}/{1}%2F{2}", Strings.ToActionName(_url, false), CalleeId, CalleeName);
                        }

                        _transcactionData = value;
                    }
                }
                catch (Exception _e)
                {
                    Notify.Debug(_e.ToString());
                }
            }
            get
            {
                return _transcactionData;
            }
        }

        /// <summary>
        /// Only a WebException gets a class, code and stack; any other exception sets just
        /// ErrorMessage.
        /// </summary>
        public void SetException(Exception exception)
        {
            ErrorMessage = exception.Message;
            try
            {
                if (exception is WebException)
                {
                    WebException webException = exception as WebException;
                    ErrorClass = webException.GetType().ToString();
                    switch (webException.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                            ErrorCode = 901;
                            break;
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.ConnectionClosed:
                            ErrorCode = 902;
                            break;
                        case WebExceptionStatus.Timeout:
                            ErrorCode = 903;
                            break;
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.ServerProtocolViolation:
                            ErrorCode = 906;
                            break;
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                            ErrorCode = 908;
                            break;
                        default:
                            ErrorCode = 1000;
                            break;
                    }
                    // An HTTP response overrides the status-based code with the HTTP status, so a
                    // 404 reply makes both StatusCode and ErrorCode 404.
                    if (webException.Response != null)
                    {
                        StatusCode = (int)(webException.Response as HttpWebResponse).StatusCode;
                        ErrorCode = StatusCode;
                    }

                    // Skips the first two frames, this method and its caller.
                    this.Stack = JsonSerialize.From(new StackTrace(2, true));
                }
            }
            catch (Exception _e)
            {
                Notify.Error(_e.ToString());
            }
        }

        public External()
        {
            this.FunctionType = FunctionType.HTTP;
            this.EPOCH = Time.EPOCH;
        }

        #region 构造概要指标名
        public string[] HttpGeneralName(bool IsWebAction)
        {
            return new string[] {
                    string.Format("{{\"name\":\"{0}\"}}", MetricName),
                    string.Format("{{\"name\":\"External/NULL/{0}\"}}", IsWebAction ? "AllWeb" : "AllBackgound"),
                    string.Format("{{\"name\":\"External/NULL/All\"}}")
                };
        }

        /// <summary>
        /// Returns an empty array when no callee id was parsed, so no callee names are produced.
        /// </summary>
        public string[] ServerGeneralName(bool IsWebAction)
        {
            if (!string.IsNullOrEmpty(_calleeId))
            {
                return new string[] {
                    string.Format("{{\"name\":\"ExternalTransaction/NULL/{0}\"}}", _calleeId),
                    string.Format("{{\"name\":\"ExternalTransaction/http/{0}\"}}",_calleeId)
                };
            }

            return new string[0];
        }

        /// <summary>
        /// Reads ErrorCode as set by SetException; before that call it is 0.
        /// </summary>
        public string[] Error_CountersName()
        {
            return new string[] {
                    string.Format("{{\"name\":\"Errors/Count/{0}\"}}",  MetricName),
                    string.Format("{{\"name\":\"Errors/Type:{0}/{1}\"}}", ErrorCode,  MetricName)
                };
        }
        #endregion
    }
}
