/*
 * Describes a domain hosting entry: it passes the Domain type to HostingInformation and keeps the
 * hosting-type string, which the boolean properties compare against "vrt_hst", "std_fwd" and
 * "frm_fwd", ignoring case.
 */
namespace reconfigurator
{
   using System;
   using psacommon;
   using psaobsolete;

   internal class DomainInformation: HostingInformation
   {
      public DomainInformation(string _name, string _userName, string _path, string _htype):
         base(_name, _userName, _path, VHostsSecurity.HostingType.Domain)
      {
         htype = _htype;
      }

      public string Htype
      {
         get
         {
            return htype;
         }
      }

      public bool VrtHst
      {
         get
         {
            return 0 == String.Compare("vrt_hst", Htype, true);
         }
      }
      public bool StdFwd
      {
         get
         {
            return 0 == String.Compare("std_fwd", Htype, true);
         }
      }
      public bool FrmFwd
      {
         get
         {
            return 0 == String.Compare("frm_fwd", Htype, true);
         }
      }

      /// <summary>
      /// A null or empty Htype also counts as unknown, since it compares unequal to all three
      /// names.
      /// </summary>
      public bool UnknownHtype
      {
         get
         {
            return false == VrtHst && false == StdFwd && false == FrmFwd;
         }
      }

      /// <summary>
      /// Accepts only vrt_hst and frm_fwd, ignoring case; std_fwd and any other string give false.
      /// </summary>
      public static bool CheckedType(string htype)
      {
         return 0 == String.Compare("vrt_hst", htype, true) || 0 == String.Compare("frm_fwd", htype, true);
      }

      protected string htype;
   }
   
}
