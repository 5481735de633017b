/*
 * Groups profiled call stacks by their frame at a given depth, with one ProfileNode per distinct
 * frame name. It writes them under threadTraces next to cpuTime. Update finds or creates the node
 * for items[index] and hands the rest of the work to that node. Learning forwards to every node.
 */
using System.Collections.Generic;
using System.Text;

namespace JalveRel.IO.Data
{
    public class ProfileItem
    {
        public Dictionary<string, ProfileNode> List = new Dictionary<string, ProfileNode>();
        /// <summary>
        /// Nothing in this class changes cpuTime; it is written as it is.
        /// </summary>
        public int cpuTime = 0;

        public void Update(bool runnable, string[] items, int index)
        {
            ProfileNode node;
            if (!List.TryGetValue(items[index], out node))
            {
                node = new ProfileNode();
                node.name = items[index];
                List.Add(items[index], node);
            }
            node.Update(runnable, items, index);
        }

        /// <summary>
        /// Nodes appear in dictionary enumeration order, separated by commas.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            sb.Append("{\"cpuTime\":").Append(cpuTime).Append(",\"threadTraces\":[");
            var more = false;
            foreach (var item in List.Values)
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
            sb.Append("]}");
        }

        public void Learning(Dictionary<string, int> data, int level)
        {
            foreach (var item in List.Values)
            {
                item.Learning(data, level);
            }
        }
    }
}
