/*
 * Holds one address of a contact: a numeric ID, its AddressType and the address text.
 */
using System;

namespace SyncRestClient
{
    public class AddressModel
    {
        public int ID { get; set; }
        public AddressType Type { get; set; }

        public string Address { get; set; }
    }
}
