/*
 * Base record for one timed call in a trace, holding its type, start and end ticks, names, stack,
 * exception and position; Sql and External extend it.
 */
using System;
using static JalveRel.Tool.Constant;

namespace JalveRel.Metric
{
    public class Function : IComparable<Function>
    {
        public UniqueException Exception { get; set; }

        public FunctionType FunctionType;
        public long StartTicks;
        public long EndTicks;

        public int ChildsMetric;

        public String MethodName;
        public String MetricName;

        public String Stack;

        public int Sequence;
        public int Level;

        public Function()
        {
        }

        public Function(FunctionType functionType)
        {
            FunctionType = functionType;
            StartTicks = Tool.Time.CurrentTicks;
        }

        /// <summary>
        /// Orders by Sequence only, with null sorting before any instance; it is an explicit
        /// implementation, so it is reached only through IComparable&lt;Function&gt;.
        /// </summary>
        int IComparable<Function>.CompareTo(Function other)
        {
            if (other == null)
            {
                return 1;
            }

            return this.Sequence.CompareTo(other.Sequence);
        }
    }
}
