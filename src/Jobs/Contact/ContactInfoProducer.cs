/*
 * Reads contacts that still lack a shard key, together with their interaction ids, starting at a
 * given contact id. The joined rows are grouped into one ContactInfo per contact.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Runner;
using Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Utils;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Contact
{
    internal class ContactInfoProducer : BaseProducer<ContactInfoJob, ContactInfo, Guid>
    {
        /// <summary>
        /// WITH TIES keeps every row that shares the last contact id past the TOP limit, so the
        /// last contact in a read comes with all its interaction rows. The LEFT JOIN yields a null
        /// InteractionId for contacts without interactions.
        /// </summary>
        private const string CommandTextPattern =
            @"SELECT TOP {0} WITH TIES c.[ContactId], i.[InteractionId]
             FROM [xdb_collection].[Contacts] c 
             LEFT JOIN [xdb_collection].[Interactions] i 
             ON c.ContactId = i.ContactId 
             WHERE c.ContactId >= '{1}' AND c.[ShardKey] IS NULL  
             ORDER BY c.ContactId";

        private const string ContactIdFieldName = "ContactId";
        private const string InteractionIdFieldName = "InteractionId";


        public ContactInfoProducer(JobOptions options, ISqlExecutor executor) : base(options, options.StartId, executor)
        {
        }



        /// <summary>
        /// Relies on the ORDER BY to make the rows of one contact adjacent: rows (A,i1), (A,i2),
        /// (B,null) yield A with i1 and i2, then B with no interactions.
        /// </summary>
        public override IEnumerable<ContactInfo> ReadJobItems(DbDataReader reader)
        {
            ContactInfo info = null;
            while (reader.Read())
            {
                var contactId = (Guid) reader[ContactIdFieldName];
                if (contactId != info?.ContactId)
                {
                    if (info != null)
                    {
                        yield return info;
                    }
                    info = new ContactInfo(contactId);
                }

                if (reader[InteractionIdFieldName] is not DBNull)
                {
                    info.ContactInteractionIds.AddLast((Guid) reader[InteractionIdFieldName]);
                }
            }

            if (info != null)
            {
                yield return info;
            }
        }

        /// <summary>
        /// Fills in the row limit and the start id; the start id is compared inclusively.
        /// </summary>
        public override string CreateQueryCommand(Guid startFrom)
        {
            return string.Format(CommandTextPattern, ReadBatchSize, startFrom);
        }

        public override Guid GetKey(ContactInfo item)
        {
            return item.ContactId;
        }
    }
}
