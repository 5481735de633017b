/*
 * Accumulates one action's response times into count, sum, maximum, minimum and sum-of-squares
 * totals and writes them out as a JSON array. When quantile levels are given, each sample is also
 * fed to a QuartileP2 estimator. Update adds one sample, Merge folds in another item's totals, and
 * ToJson emits the result.
 */
using JalveRel.Tool;

namespace JalveRel.IO.Data
{
    public class ActionItem
    {
        public long COUNT;
        public long SUM_PERF;
        public long SUM_PERF_EXCLUSIVE;
        public long MAX_PERF;
        public long MIN_PERF;
        public long SUM_PERF_SQUARES;

        private Tool.QuartileP2 qp = null;
        public ActionItem(double[] quantileList)
        {
            if (quantileList != null)
                qp = new QuartileP2(quantileList);
        }
        public void Update(bool falt, long perf)
        {
            if (falt)
                return;
            COUNT++;
            SUM_PERF += perf;
            if (perf > MAX_PERF)
                MAX_PERF = perf;
            // A MIN_PERF of zero or less counts as unset, so the first sample always sets it. If
            // that sample is 0, the next sample replaces it.
            if (MIN_PERF <= 0 || perf < MIN_PERF)
                MIN_PERF = perf;
            SUM_PERF_SQUARES += perf * perf;
            if (qp != null)
                qp.Add(perf);
        }

        public void Merge(ActionItem oldItem)
        {
            COUNT += oldItem.COUNT;
            SUM_PERF += oldItem.SUM_PERF;

            if (oldItem.MAX_PERF > MAX_PERF)
                MAX_PERF = oldItem.MAX_PERF;
            if (oldItem.MIN_PERF > 0 && (MIN_PERF <= 0 || oldItem.MIN_PERF < MIN_PERF))
                MIN_PERF = oldItem.MIN_PERF;

            SUM_PERF_SQUARES += oldItem.SUM_PERF_SQUARES;
        }
        public void ToJson(System.Text.StringBuilder sb)
        {
            sb.Append('[').Append(COUNT).Append(',').Append(SUM_PERF).Append(',').Append(SUM_PERF_EXCLUSIVE).Append(',').Append(MAX_PERF).Append(',').Append(MIN_PERF).Append(',').Append(SUM_PERF_SQUARES).Append(']');
            if (qp != null)
            {
                sb.Append(',');
                qp.ToJson(sb);
            }
        }
    }
}
