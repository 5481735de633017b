/*
 * Records one message-queue operation as a Function entry in a TAction's call stack. The
 * constructor normalizes the host and, for RabbitMQ, the queue kind and name, then builds the
 * metric name that the naming methods reuse with extra suffixes or rollup levels. On a consumer,
 * RabbitMQAction fills in byte count, kind, name and wait time from the message and its trail
 * header, writes the action's custom params and name, and then pushes this entry onto the action's
 * stack. On a producer, RabbitMQHeader writes the trail header that InitTransactionTrail parses
 * when the message is consumed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalveRel.Tool;
using static JalveRel.Tool.Constant;
using JalveRel.IO;

namespace JalveRel.Metric
{
    public class MQ : Function
    {
        public enum Library
        {
            MSMQ,
            RabbitMQ
        }

        public enum MessgeType
        {
            Queue,
            Topic,
            Exchange
        }
        public enum OperationType
        {
            Produce,
            Consume
        }

        /// <summary>
        /// Metric is what TAction.SetMQ adds to sumMQ; Bytes is the body length; Wait is
        /// milliseconds from the producer's s= timestamp to the time the message was consumed.
        /// </summary>
        public int Metric;
        public int Bytes;
        public int Wait;
        public Library Lib;
        public string Host;
        public MessgeType MType;
        public string MName;
        public OperationType Operation;
        /// <summary>
        /// Set only by RabbitMQHeader, to a new GUID that is also sent as the e= field of the
        /// trail.
        /// </summary>
        public string ExternalId;

        /// <summary>
        /// Host normalizing: null becomes "Unknown:Unknown" because {0} is used twice, "." becomes
        /// "localhost", and a host with no port gets ":1801" for MSMQ or ":Unknown" otherwise, so
        /// "." with MSMQ gives "localhost:1801".
        /// </summary>
        public MQ(Library lib, string host, MessgeType mType, string mName, OperationType op, string methodName)            
        {
            //host
            if (host == null)
                host = string.Format("{0}:{0}", "Unknown");
            else
            {
                if (host.Equals(".")) host = "localhost";
                if (host.IndexOf(':') == -1)
                {
                    if (lib == Library.MSMQ) host += ":1801";
                    else host += ":Unknown";
                }
            }

            //RabbitMQ queue: temporary or topic
            if (lib == Library.RabbitMQ && mType == MQ.MessgeType.Queue)
            {
                // Every queue name starting with "amq." collapses to the single name "Temp", and
                // any other dotted name is counted as a topic, so "orders.created" gives MType
                // Topic.
                if (mName.StartsWith("amq."))
                {
                    mName = "Temp";
                }
                else if (mName.Contains("."))
                    mType = MQ.MessgeType.Topic;
            }
            Lib = lib;
            Host = host;
            MType = mType;
            MName = mName;
            Operation = op;
            MethodName = methodName;
            FunctionType = FunctionType.MQ;
            // This start time is provisional; StartAction sets it again when the entry is pushed.
            StartTicks = Time.CurrentTicks;
            RefreshName();
        }

        private void RefreshName()
        {
            // %2F joins host, kind and name inside one path segment, so RabbitMQ, host "h:5672",
            // Queue, "jobs", Produce gives "Message RabbitMQ/h:5672%2FQueue%2Fjobs/Produce".
            MetricName = string.Format("Message {0}/{1}%2F{2}%2F{3}/{4}", Lib, Host, MType, MName, Operation);
        }

        public string ComponentName(string actionName)
        {
            // Doubled braces are literal braces in string.Format, which gives a JSON object with
            // the metric name and its parent action.
            return string.Format("{{\"name\":\"Message {0}/{1}%2F{2}%2F{3}/{4}\",\"parent\":\"{5}\"}}", Lib, Host, MType, MName, Operation, actionName);
        }

        /// <summary>
        /// Returns four rollup names, from the most specific to the per-library total; IsWebAction
        /// picks the AllWeb or AllBackgound bucket.
        /// </summary>
        public String[] GeneralName(bool IsWebAction)
        {
            return new string[] {
                string.Format("{{\"name\":\"Message {0}/{1}%2F{2}%2F{3}/{4}\"}}", Lib, Host, MType, MName, Operation),
                string.Format("{{\"name\":\"Message {0}/{1}/{2}\"}}", Lib, Host, Operation),
                string.Format("{{\"name\":\"Message {0}/NULL/{1}\"}}", Lib, IsWebAction ? "AllWeb" : "AllBackgound"),
                string.Format("{{\"name\":\"Message {0}/NULL/All\"}}", Lib)
            };
        }

        public string GeneralByteName()
        {
            // The same name as the metric name with %2FByte added, for the byte count.
            return string.Format("{{\"name\":\"Message {0}/{1}%2F{2}%2F{3}/{4}%2FByte\"}}", Lib, Host, MType, MName, Operation);
        }

        public string GeneralWaitName()
        {
            // The same name as the metric name with %2FWait added, for the queue wait time.
            return string.Format("{{\"name\":\"Message {0}/{1}%2F{2}%2F{3}/{4}%2FWait\"}}", Lib, Host, MType, MName, Operation);
        }

        /// <summary>
        /// Names ending in "$" keep only the text before the last backslash, so "box\name$" gives
        /// "box"; with no backslash at index 1 or later, only the "$" is dropped. A "private$\"
        /// prefix of any case is stripped, so "PRIVATE$\orders" gives "orders".
        /// </summary>
        public static string MSMQName(string mName)
        {
            if (mName.EndsWith("$"))
            {
                var i = mName.LastIndexOf('\\');
                if (i > 0)
                    mName = mName.Substring(0, i);
                else
                    mName = mName.Substring(0, mName.Length - 1);
            }
            else if (mName.Length > 9 && mName.Substring(0, 9).ToUpper().Equals("PRIVATE$\\"))
            {
                mName = mName.Substring(9);
            }
            return JsonSerialize.From(mName);
        }

        /// <summary>
        /// Restarts timing at push time and enters this entry into the action's stack, where
        /// FunctionEnter sets its Sequence and Level.
        /// </summary>
        public void StartAction(TAction action)
        {
            StartTicks = Time.CurrentTicks;
            action.FunctionEnter(this);
        }


        private void InitRoutingKey(ref string routingKey)
        {
            // Null, empty and "amq." keys all become "Temp", so later steps never see a null
            // routing key.
            routingKey = string.IsNullOrEmpty(routingKey) || routingKey.StartsWith("amq.") ? "Temp" : routingKey;
        }
        /// <summary>
        /// Must run after InitTransactionTrail, because message.wait reads the Wait that step sets.
        /// NameValueCollection.Add appends, so repeated calls add more values under the same keys.
        /// </summary>
        private void InitCustomParams(string exchange, string routingKey, TAction action)
        {
            action.CustomParams.Add("message.byte", Bytes.ToString());
            action.CustomParams.Add("message.wait", Wait.ToString());
            action.CustomParams.Add("message.queue", MName);
            if (!string.IsNullOrEmpty(exchange))
            {
                action.CustomParams.Add("message.exchange", exchange);
                // With an exchange the action is named by the exchange; otherwise it is named by
                // kind and routing key, so routing key "orders.created" gives
                // "RabbitMQ/Topic%2Forders.created".
                action.ActionName = "RabbitMQ/Exchange%2F" + exchange;
            }
            else
            {
                if (routingKey != "Temp")
                    action.CustomParams.Add("message.routingkey", routingKey);
                action.ActionName = string.Format("RabbitMQ/{0}%2F{1}", MType, routingKey);
            }
        }

        private void InitMType(string exchange, string routingKey)
        {
            // Any exchange gives Exchange; otherwise a dotted key not starting with "amq." gives
            // Topic and anything else, "Temp" included, gives Queue.
            this.MType = string.IsNullOrEmpty(exchange) ? (routingKey.StartsWith("amq.") || !routingKey.Contains(".") ? MQ.MessgeType.Queue : MQ.MessgeType.Topic) : MQ.MessgeType.Exchange;
        }

        private void InitMName(string exchange, string routingKey)
        {
            // The stored name is the exchange when there is one, otherwise the already normalized
            // routing key.
            this.MName = string.IsNullOrEmpty(exchange) ? routingKey : exchange;
        }

        /// <summary>
        /// Header values are cast to byte[]. A JalverelID header is used only if
        /// Strings.Is_same_account accepts it, and setting TransactionParent also sets the action's
        /// TransactionId and ForceTrace. Its s field becomes Wait, so s=1000 read at 1250 gives
        /// Wait 250; a parse failure is only logged and leaves Wait as it was.
        /// </summary>
        private void InitTransactionTrail(object properties, TAction action)
        {
            if (properties != null)
            {
                var headers = Reflection.GetProperty(properties, "Headers");
                if (headers != null)
                {
                    foreach (var header in headers as IDictionary<string, object>)
                    {
                        if (header.Key.Equals("JalverelID"))
                        {
                            string transactionParent = Encoding.UTF8.GetString((byte[])header.Value);
                            if (Strings.Is_same_account(action.Config.jalverel_id_secret, transactionParent))
                            {
                                action.TransactionParent = transactionParent;
                                var queueStart = Strings.GetParam(transactionParent, ";s", ';');
                                if (!string.IsNullOrEmpty(queueStart))
                                {
                                    try
                                    {
                                        this.Wait = (int)(Time.TotalMilliseconds - long.Parse(queueStart));
                                    }
                                    catch (Exception ex)
                                    {
                                        Notify.Debug(ex.ToString());
                                    }
                                }
                            }
                            // The trail header is never copied into the captured parameters.
                            continue;
                        }
                        // Other headers are stored as "Headers.<key>" only when capture_params is
                        // on.
                        if (action.Config.capture_params)
                            action.AddHttpParam("mq", "Headers." + header.Key, Encoding.UTF8.GetString((byte[])header.Value));
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: the routing key is normalized before it sets the kind, and the trail
        /// is read before the custom params use Wait. Any exception is logged and swallowed, so a
        /// failure partway can leave this entry off the action's stack.
        /// </summary>
        public void RabbitMQAction(string exchange, string routingKey, object properties, byte[] body, TAction action)
        {
            try
            {
                // A null body keeps the earlier Bytes value.
                Bytes = body != null ? body.Length : Bytes;
                InitRoutingKey(ref routingKey);
                InitMType(exchange, routingKey);
                InitTransactionTrail(properties, action);
                InitCustomParams(exchange, routingKey, action);
                InitMName(exchange, routingKey);
                RefreshName();
                StartAction(action);
            }
            catch (Exception ex)
            {
                Notify.Error("RabbitMQAction error:" + ex.Message);
            }
        }

        public void RabbitMQAction(object message, TAction action)
        {
            // Each field is read by reflection; a missing one, or a value of the wrong type for
            // `as`, is passed on as null.
            RabbitMQAction(
                Reflection.GetProperty(message, "Exchange") as string,
                Reflection.GetProperty(message, "RoutingKey") as string,
                Reflection.GetProperty(message, "BasicProperties"),
                Reflection.GetProperty(message, "Body") as byte[],
                action);
        }

        public void RabbitMQHeader(object basicProperties, TAction action)
        {
            // The trail is "<secret>;c=1;x=<transaction>;e=<guid>;s=<ms>", followed by ";f=1" when
            // the action is force-traced.
            ExternalId = Time.GUID;
            var jalverelTrail = string.Format("{0};c=1;x={1};e={2};s={3}{4}", action.Config.jalverel_id_secret, action.TransactionId, ExternalId, Time.TotalMilliseconds, action.ForceTrace ? ";f=1" : "");

            var headers = Reflection.GetProperty(basicProperties, "Headers");
            // An existing header dictionary gets the trail added or replaced in place; otherwise a
            // new dictionary holding only the trail is assigned by reflection.
            if (headers != null)
                (headers as IDictionary<string, object>)["JalverelID"] = jalverelTrail;
            else
            {
                var headerDict = new Dictionary<string, object>();
                headerDict.Add("JalverelID", jalverelTrail);
                Reflection.SetProperty(basicProperties, "Headers", headerDict);
            }
        }
    }
}
