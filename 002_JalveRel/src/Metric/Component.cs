/*
 * Holds the own time and child time that TAction.FunctionLeave adds up for each metric name.
 */
namespace JalveRel.Metric
{
    public class Component
    {
        public int Metric;
        public int ChildsMetric;
        public Component(int metric, int childsMetric)
        {
            Metric = metric;
            ChildsMetric = childsMetric;
        }
    }
}
