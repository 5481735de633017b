/*
 * Tallies exceptions: Update adds one, Merge adds another counter's total, and ToJson writes the
 * count as a one-element JSON array.
 */
using System.Linq;
using System.Text;

namespace JalveRel.IO.Data
{
    public class ExceptionCounterItem
    {
        public long COUNT;

        public void Update()
        {
            ++COUNT;
        }

        public void Merge(ExceptionCounterItem oldItem)
        {
            this.COUNT += oldItem.COUNT;
        }

        public void ToJson(StringBuilder sb)
        {
            sb.Append('[').Append(COUNT).Append(']');
        }
    }
}
