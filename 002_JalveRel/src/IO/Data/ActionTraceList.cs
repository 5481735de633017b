/*
 * Keeps a list of action traces ordered by duration. Update and Merge keep it sorted ascending and
 * capped at 20 by dropping index 0, the fastest entry. Force appends without ordering or capping.
 * ToJson writes the items as comma-separated arrays inside an enclosing array that the caller
 * writes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalveRel.Metric;

namespace JalveRel.IO.Data
{
    public class ActionTraceList
    {
        private const int MAX_COUNT = 20;

        /// <summary>
        /// The capacity is one over the cap because Update inserts an item before it trims the
        /// list.
        /// </summary>
        public List<ActionTraceItem> TraceList = new List<ActionTraceItem>(MAX_COUNT + 1);

        /// <summary>
        /// Returns the position that keeps ascending order, or -1 when the list is full and the
        /// value is no larger than the current minimum. Equal durations go after existing ones.
        /// Example: with durations 10, 20 and 30, a duration of 25 scans from the end, stops at 20
        /// and returns 2.
        /// </summary>
        public int InsertIndex(long duration)
        {
            int count = TraceList.Count;
            if (count == 0)
            {
                return 0;
            }
            if (duration <= TraceList[0].ACTION_DURATION)
            {
                return count >= MAX_COUNT ? -1 : 0;
            }
            for (int i = count - 1; i >= 0; --i)
            {
                if (duration >= TraceList[i].ACTION_DURATION)
                {
                    return i + 1;
                }
            }
            return -1;
        }

        public void Force(TAction action)
        {
            ActionTraceItem item = new ActionTraceItem(action);
            // An action counts as at most one error, depending on whether its Error is set.
            item.ERROR_COUNT = (action.Error == null) ? 0 : 1;
            item.EXCEPTION_COUNT = action.ExceptionCount;
            TraceList.Add(item);
        }

        public void Force(ActionTraceList oldItem)
        {
            foreach (var item in oldItem.TraceList)
            {
                TraceList.Add(item);
            }
        }

        public void Update(TAction action)
        {
            int index = InsertIndex(action.Server);
            if (index < 0)
            {
                return;
            }
            ActionTraceItem item = new ActionTraceItem(action);
            item.ERROR_COUNT = (action.Error == null) ? 0 : 1;
            item.EXCEPTION_COUNT = action.ExceptionCount;
            TraceList.Insert(index, item);
            // Inserting into a full list leaves 21 items, so the fastest one, at index 0, is
            // removed.
            if (TraceList.Count > MAX_COUNT)
            {
                TraceList.RemoveAt(0);
            }
        }

        public void Update(ActionTraceItem oldItem)
        {
            int index = InsertIndex(oldItem.ACTION_DURATION);
            if (index < 0)
            {
                return;
            }
            TraceList.Insert(index, oldItem);
            if (TraceList.Count > MAX_COUNT)
            {
                TraceList.RemoveAt(0);
            }
        }

        /// <summary>
        /// Reinserts each item of the other list through Update, so this list stays sorted and
        /// capped.
        /// </summary>
        public void Merge(ActionTraceList oldItem)
        {
            foreach (var item in oldItem.TraceList)
            {
                Update(item);
            }
        }

        /// <summary>
        /// more says whether an element was already written before these, so that even the first
        /// item here gets a leading comma.
        /// </summary>
        public void ToJson(StringBuilder sb, bool more)
        {
            foreach (var item in TraceList)
            {
                if (more)
                {
                    sb.Append(',');
                }
                else
                {
                    more = true;
                }
                item.ToJson(sb);
            }
        }
    }
}
