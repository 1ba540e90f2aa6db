/*
 * Validates domain names and e-mail addresses with regular expressions. Each method throws for
 * null or empty input, but any exception raised during matching goes to Logger.IgnoreError and is
 * reported as false.
 */
using System;
using System.Text.RegularExpressions;

using ixvarel.Logger;

namespace ixvarel
{
    public class NameRules
    {
        public static bool IsCorrectDomainName(string domainName)
        {
            // Each label has 1 to 63 characters, starts and ends with a letter or digit, and may
            // hold hyphens inside. At least two labels are needed, so example.com passes while
            // localhost and -a.com fail.
            const string MatchDomainPattern = @"^[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9]){0,1}(\.[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9]){0,1}){1,}$";

            if (domainName == null)
                throw new ArgumentNullException("domainName");

            if (domainName == String.Empty)
                throw new ArgumentException("domainName");

            try
            {
                return Regex.IsMatch(domainName, MatchDomainPattern);
            }
            catch (Exception e)
            {
                Logger.Logger.IgnoreError(e);
                return false;
            }
        }

        public static bool IsCorrectEmailName(string emailName)
        {
            const string MatchEmailPattern = @"^[\w\-][\w\+\-\']*(\.[\w\+\-]+)*$";

            if (emailName == null)
                throw new ArgumentNullException("emailName");

            if (emailName == String.Empty)
                throw new ArgumentException("emailName");

            try
            {
                // Splits at the first at sign. For user@ the domain is empty, and the
                // ArgumentException it raises is caught below and yields false.
                int k = emailName.IndexOf('@');
                if (k >= 0)
                {
                    String d = emailName.Substring(k + 1);
                    emailName = emailName.Remove(k, emailName.Length - k);
                    if (!IsCorrectDomainName(d))
                        return false;
                }
                // Without an at sign only the local part is checked: o'neil.smith passes, because
                // apostrophes are allowed only before the first dot.
                return Regex.IsMatch(emailName, MatchEmailPattern);
            }
            catch (Exception e)
            {
                Logger.Logger.IgnoreError(e);
                return false;
            }

        }

        public static bool IsValidEmail(string email)
        {
            // The domain is either three bracketed dotted numbers plus a final number, or
            // dot-terminated labels followed by a 2 to 4 letter ending, so a five-letter ending
            // fails.
            const string MatchEmailPattern = @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";

            if (email == null)
                throw new ArgumentNullException("email");

            if (email == String.Empty)
                throw new ArgumentException("email");

            try 
            {
                return Regex.IsMatch(email, MatchEmailPattern);
            }
            catch (Exception e)
            {
                Logger.Logger.IgnoreError(e);
                return false;
            }

        }
    }
}
