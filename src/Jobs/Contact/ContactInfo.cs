/*
 * Pairs a contact id with a linked list of interaction ids; the list starts empty and has no
 * setter, so only its contents can change.
 */
using System;
using System.Collections.Generic;

namespace Sitecore.Xdb.Collection.SqlProvider.Data.UpdateTool.Jobs.Contact
{
    internal class ContactInfo
    {
        public ContactInfo(Guid contactId)
        {
            this.ContactInteractionIds = new LinkedList<Guid>();
            this.ContactId = contactId;
        }

        public Guid ContactId { get; set; }

        public LinkedList<Guid> ContactInteractionIds { get; }
    }
}
