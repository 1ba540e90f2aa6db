/*
 * Holds IP security restrictions. Get finds an address and mask entry ignoring case, and Add
 * creates one from an address and a mask.
 */
using Microsoft.Win32;
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.IpSecurity
{
    internal sealed class IpSecurityRestrictionCollection : ConfigurationElementCollectionBase<IpSecurityRestrictionElement>
    {
        public IpSecurityRestrictionElement Get(string ipAddress, string subnetMask)
        {
            foreach (IpSecurityRestrictionElement element in this)
            {
                // An entry matches only when both address and mask are equal ignoring case and its
                // DomainName is null or empty, so domain-based entries with the same address are
                // never returned.
                if (((string.Compare(element.IpAddress, ipAddress, true) == 0) && (string.Compare(element.SubnetMask, subnetMask, true) == 0)) && string.IsNullOrEmpty(element.DomainName))
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Only IpAddress and SubnetMask are set, so the new entry has no domain name and can be
        /// found again by Get.
        /// </summary>
        public IpSecurityRestrictionElement Add(string ipAddress, string subnetMask)
        {
            IpSecurityRestrictionElement element = base.CreateElement();
            element.IpAddress = ipAddress;
            element.SubnetMask = subnetMask;
            return base.Add(element);
        }

        protected override IpSecurityRestrictionElement CreateNewElement(string elementTagName)
        {
            return new IpSecurityRestrictionElement();
        }
    }
}
