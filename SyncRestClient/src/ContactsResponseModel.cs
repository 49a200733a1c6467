/*
 * Wraps the contacts list returned by GetContacts.
 */
using System.Collections.Generic;

namespace SyncRestClient
{
    public class ContactsResponseModel
    {
        public IEnumerable<ContactModel> Contacts { get; set; }
    }
}
