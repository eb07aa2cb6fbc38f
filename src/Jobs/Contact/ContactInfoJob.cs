/*
 * Job whose items are ContactInfo entries, each a contact id with its interaction ids, also
 * exposing IJobStatus.
 */
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Contact
{
    internal class ContactInfoJob : BaseJob<ContactInfo>, IJobStatus
    {
        public ContactInfoJob() : base() { }
        public ContactInfoJob(int batchSize) : base(batchSize) { }

    }
}
