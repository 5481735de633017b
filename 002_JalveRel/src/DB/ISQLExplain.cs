/*
 * Contract for running an explain plan and storing it on a Sql.
 */
namespace JalveRel.DB
{
    public interface ISQLExplain
    {
        void RunExplainPlan(Metric.Sql sql);
    }
}
