/*
 * A percentile job bound to the interactions table and its InteractionId column, with no other
 * state.
 */
namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Percentile
{
    internal class InteractionPercentileJob : PercentileJob
    {
        public InteractionPercentileJob() : base("[xdb_collection].[Interactions]", "InteractionId")
        {
        }
    }
}
