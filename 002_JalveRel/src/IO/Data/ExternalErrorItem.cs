/*
 * Records a failed external call made during an action and writes it as a positional JSON array.
 * The constructor copies the call's time, name, error code and class, and packs its HTTP status
 * and stack into JSON text in ERROR_PARAMS. COUNT_OF_ERRORS starts at zero and grows through
 * Update and Merge.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalveRel.Metric;

namespace JalveRel.IO.Data
{
    public class ExternalErrorItem
    {
        public long ERROR_TIME_IN_SECONDS;
        public string EXTERNAL_METRIC_NAME;
        public int ERROR_CODE;
        public string EXCEPTION_CLASS_NAME;
        public int COUNT_OF_ERRORS;
        public string ACTION_METRIC_NAME;
        public string ERROR_PARAMS;

        public ExternalErrorItem(string actionName, External ext)
        {
            ERROR_TIME_IN_SECONDS = ext.EPOCH;
            EXTERNAL_METRIC_NAME = ext.MetricName;
            ERROR_CODE = ext.ErrorCode;
            EXCEPTION_CLASS_NAME = ext.ErrorClass;
            ACTION_METRIC_NAME = actionName;
            StringBuilder sb = new StringBuilder();
            // StatusCode and Stack are inserted without quotes, so ERROR_PARAMS is valid JSON only
            // when Stack already holds JSON text.
            sb.Append("{\"params\":{\"httpStatus\":").Append(ext.StatusCode).Append("},\"requestParams\":{},\"stacktrace\":").Append(ext.Stack).Append("}");
            ERROR_PARAMS = sb.ToString();
        }

        public void Update()
        {
            ++COUNT_OF_ERRORS;
        }

        public void Merge(ExternalErrorItem oldItem)
        {
            this.COUNT_OF_ERRORS += oldItem.COUNT_OF_ERRORS;
        }

        public void ToJson(StringBuilder sb)
        {
            // ERROR_PARAMS is escaped into a string value, so the receiver gets the nested object
            // as text.
            sb.Append('[').Append(ERROR_TIME_IN_SECONDS).Append(",\"")
                .Append(EXTERNAL_METRIC_NAME).Append("\",")
                .Append(ERROR_CODE).Append(",\"")
                .Append(EXCEPTION_CLASS_NAME).Append("\",")
                .Append(COUNT_OF_ERRORS).Append(",\"")
                .Append(ACTION_METRIC_NAME).Append("\",\"")
                .Append(Tool.JsonSerialize.From(ERROR_PARAMS)).Append("\"]");
        }
    }

}
