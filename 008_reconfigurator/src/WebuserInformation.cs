/*
 * Describes a web user hosting entry, passing the Webuser type to HostingInformation and adding
 * the parent user, which the virtual-hosts check hands to CheckPermissions, and the owning domain
 * name.
 */
namespace reconfigurator
{
   using psaobsolete;

   internal class WebuserInformation: HostingInformation
   {
      public WebuserInformation(string _domainName, string _name, string _userName, string _parentUser, string _path):
         base(_name, _userName, _path, VHostsSecurity.HostingType.Webuser)
      {
         parentUser = _parentUser;
         domainName = _domainName;
      }

      public string ParentUser
      {
         get
         {
            return parentUser;
         }
      }

      public string DomainName
      {
         get
         {
            return domainName;
         }
      }
      protected string parentUser;
      protected string domainName;
   }
}
