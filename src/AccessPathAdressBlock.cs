/*
 * Pairs a manager name with an array of access path addresses as a serializable data contract; the
 * parameterless constructor leaves both null for a serializer to fill.
 */
using System;
using System.Runtime.Serialization;

namespace CrawlerLib.Engine
{
    [Serializable]
    [DataContract]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class AccessPathAdressBlock
    {
        public AccessPathAdressBlock(string managerName, Workflow.AccessPathAddressBase[] addresses)
        {
            ManagerName = managerName;
            // Stores the caller's array reference, not a copy.
            Addresses = addresses;
        }

        public AccessPathAdressBlock()
        {
        }

        [DataMember]
        public Workflow.AccessPathAddressBase[] Addresses { get; set; }

        [DataMember]
        public string ManagerName { get; set; }
    }
}
