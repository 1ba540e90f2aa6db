/*
 * Orders mail accounts by domain name and, where domains are equal, by user name, through the
 * non-generic IComparer that sorts such as Array.Sort accept.
 */
using System;
using System.Collections.Generic;

namespace MailMsgMigrMng
{
    public class CMailAccountComparer : System.Collections.IComparer
    {
        public int Compare(object x, object y)
        {
            string sDomainX = ((CMailAccount)x).DomainName;
            string sDomainY = ((CMailAccount)y).DomainName;
            // String.CompareTo follows the current culture's ordering rules.
            int nCompare = sDomainX.CompareTo(sDomainY);
            if (nCompare == 0)
            {
                string sUserNameX = ((CMailAccount)x).UserName;
                string sUserNameY = ((CMailAccount)y).UserName;
                nCompare = sUserNameX.CompareTo(sUserNameY);
            }
            return nCompare;
        }
    }
}
