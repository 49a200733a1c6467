/*
 * Holds one contact: ID, first and last name, organization, and an array of AddressModel entries.
 */
namespace SyncRestClient
{
    public class ContactModel
    {
        public int ID { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Organization { get; set; }

        public AddressModel[] Addresses { get; set; }
    }
}
