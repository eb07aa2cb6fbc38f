/*
 * A percentile job bound to the contacts table and its ContactId column, with no other state.
 */
namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Percentile
{
    internal class ContactPercentileJob : PercentileJob
    {

        public ContactPercentileJob() : base("[xdb_collection].[Contacts]", "ContactId")
        {
        }
    }
}
