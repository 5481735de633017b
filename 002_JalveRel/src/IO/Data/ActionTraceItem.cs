/*
 * Turns one traced action into public fields and writes it as a positional JSON array. The
 * constructor copies timing, name, URI, ids and trace data from a TAction. ERROR_COUNT and
 * EXCEPTION_COUNT stay zero until the owning list sets them.
 */
using System.Text;
using JalveRel.Metric;

namespace JalveRel.IO.Data
{
    public class ActionTraceItem
    {
        public long ACTION_TRACE_TIME_IN_SECONDS;
        public long ACTION_DURATION;
        public string ACTION_METRIC_NAME;
        public string REQUEST_URI;
        public string ACTION_TRACE_DATA;
        public string TRANSACTION_ID;
        public string TRACE_GUID;
        public long ERROR_COUNT;
        public long EXCEPTION_COUNT;

        public ActionTraceItem(TAction action)
        {
            ACTION_TRACE_TIME_IN_SECONDS = action.EPOCH;
            // The server time becomes the duration that ActionTraceList sorts on and caps by.
            ACTION_DURATION = action.Server;
            ACTION_METRIC_NAME = action.ActionName;
            REQUEST_URI = action.URI;
            TRANSACTION_ID = action.TransactionId;
            TRACE_GUID = action.TracerId;
            ACTION_TRACE_DATA = DataHelper.GetActionTraceData(action);
        }

        public void ToJson(StringBuilder sb)
        {
            // Values are written by position, not by key. Only the URI and the trace data go
            // through JsonSerialize.From; the name and the ids are placed between quotes as they
            // are.
            sb.Append('[').Append(ACTION_TRACE_TIME_IN_SECONDS).Append(',')
                .Append(ACTION_DURATION).Append(",\"")
                .Append(ACTION_METRIC_NAME).Append("\",\"")
                .Append(Tool.JsonSerialize.From(REQUEST_URI)).Append("\",\"")
                .Append(Tool.JsonSerialize.From(ACTION_TRACE_DATA)).Append("\",\"")
                .Append(TRANSACTION_ID).Append("\",\"")
                .Append(TRACE_GUID).Append("\",")
                .Append(ERROR_COUNT).Append(',')
                .Append(EXCEPTION_COUNT).Append(']');
        }
    }
}
