/*
 * Job and item types for the identifier index. Each item holds a row's raw identifier bytes and
 * its hash, the two values the consumer matches rows by.
 */
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Abstract;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.ContactIdentifiersIndex
{
    internal class ContactIdentifiersIndexJob : BaseJob<ContactIdentifiersIndexItem>
    {
        public ContactIdentifiersIndexJob()
        {
        }
        public ContactIdentifiersIndexJob(int batchSize)
        {

        }
    }

    internal class ContactIdentifiersIndexItem
    {
        public ContactIdentifiersIndexItem(byte[] identifier, int hash)
        {
            Identifier = identifier;
            Hash = hash;
        }

        public byte[] Identifier { get; set; }
        public int Hash { get; set; }
    }
}
