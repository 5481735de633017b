/*
 * Records an exception occurrence for an action and writes it as a positional JSON array. Only the
 * time is taken from the TAction; the other fields keep their defaults unless they are set from
 * outside. Update counts one more occurrence, and Merge adds another item's count.
 */
using System.Linq;
using System.Text;
using JalveRel.Metric;

namespace JalveRel.IO.Data
{
    public class ExceptionTraceItem
    {
        public long EXCEPTION_TIME_IN_SECONDS;
        public string ACTION_METRIC_NAME;
        public int HTTP_STATUS;
        public string EXCEPTION_CLASS_NAME;
        public string EXCEPTION_MESSAGE;
        public int COUNT_OF_EXCEPTIONS;
        public string REQUEST_URI;
        public string ERROR_PARAMS;
        public string TRACE_GUID;

        public ExceptionTraceItem(TAction action)
        {
            EXCEPTION_TIME_IN_SECONDS = action.EPOCH;
        }

        public void Update()
        {
            ++COUNT_OF_EXCEPTIONS;
        }

        public void Merge(ExceptionTraceItem oldItem)
        {
            this.COUNT_OF_EXCEPTIONS += oldItem.COUNT_OF_EXCEPTIONS;
        }

        public void ToJson(StringBuilder sb)
        {
            // The status and the count are written bare as numbers. The action name is quoted as
            // it is, while the class name, message, URI, params and trace id go through
            // JsonSerialize.From.
            sb.Append('[')
                .Append(EXCEPTION_TIME_IN_SECONDS).Append(",\"")
                .Append(ACTION_METRIC_NAME).Append("\",")
                .Append(HTTP_STATUS).Append(",\"")
                .Append(Tool.JsonSerialize.From(EXCEPTION_CLASS_NAME)).Append("\",\"")
                .Append(Tool.JsonSerialize.From(EXCEPTION_MESSAGE)).Append("\",")
                .Append(COUNT_OF_EXCEPTIONS).Append(",\"")
                .Append(Tool.JsonSerialize.From(REQUEST_URI)).Append("\",\"")
                .Append(Tool.JsonSerialize.From(ERROR_PARAMS)).Append("\",\"")
                .Append(Tool.JsonSerialize.From(TRACE_GUID)).Append("\"]");
        }
    }
}
