using System;
using System.Runtime.Serialization;

namespace JaldeMex.SutContracts
{
    /// <summary>
    /// Addresses one group of one product; the version is registered with the group on every set.
    /// </summary>
    [DataContract]
    public sealed class GroupSelector
    {
        public GroupSelector(Guid productCode, string productVersion, string groupName)
        {
            this.ProductCode = productCode;
            this.ProductVersion = productVersion;
            this.GroupName = groupName;
        }

        [DataMember]
        public Guid ProductCode { get; set; }
        [DataMember]
        public string ProductVersion { get; set; }
        [DataMember]
        public string GroupName { get; set; }

        /// <summary>
        /// The set methods need a product code, a version and a group name.
        /// </summary>
        public bool IsValidForSetMethods()
        {
            return this.ProductCode != Guid.Empty && !String.IsNullOrEmpty(this.ProductVersion) && !String.IsNullOrEmpty(this.GroupName);
        }
    }
}
