using ForeignMigratorCore.Logger;
using System;
using System.Text.RegularExpressions;

namespace ForeignMigratorCore
{
    public class NameRules
    {
        /// <summary>
        /// Check whether name of the domain is correct.
        /// </summary>
        /// <param name="domainName">Not null or empty string</param>
        /// <returns>True if name is correct</returns>
        public static bool IsCorrectDomainName(string domainName)
        {
            if (domainName == null)
            {
                throw new ArgumentNullException("domainName");
            }
            if (domainName == string.Empty)
            {
                throw new ArgumentException("domainName");
            }
            // don't begin or end with a hyphen
            // don't have a dot at the beginning or end

            try
            {
                // Each label is 1 to 63 characters: an alphanumeric first, then optionally up to
                // 61 alphanumerics or hyphens and a closing alphanumeric. At least two labels are
                // needed, so "example.com" matches but "localhost", "a-.com" and ".com" do not.
                return Regex.IsMatch(domainName, @"^[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9]){0,1}(\.[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9]){0,1}){1,}$");
            }
            catch (Exception ex)
            {
                // Errors are logged and ignored, so the caller gets false instead of an exception.
                Logger.Logger.IgnoreError(ex);
            }

            return false; // exception case
        }

        /// <summary>
        /// Check email name for local (before @ sign) part, validate domain part also.
        /// </summary>
        /// <param name="emailName">Local part of the email, optionally followed by "@" and domain.</param>
        /// <returns>True if email name is correct</returns>
        /// <remarks>
        /// Method checks email name for local part i.e. before @ sign; domain part is checked when present.
        /// Email name contains only one @ sign!
        /// Use to check nickname of the email. 
        /// Can be used to suggest the correct email name to user.</remarks>
        public static bool IsCorrectEmailName(string emailName)
        {
            if (emailName == null)
            {
                throw new ArgumentNullException("emailName");
            }
            if (emailName == string.Empty)
            {
                throw new ArgumentException("emailName");
            }

            try
            {
                // check local part till '@'
                int indexMailHost = emailName.IndexOf('@');
                if (indexMailHost >= 0)
                {
                    // The split is at the first '@', so any later '@' stays in the domain part and
                    // fails the domain check. "john@" gives an empty domain part.
                    // IsCorrectDomainName then throws, and the catch below turns that into false.
                    string domainPart = emailName.Substring(indexMailHost + 1);
                    emailName = emailName.Remove(indexMailHost, emailName.Length - indexMailHost);

                    if (!IsCorrectDomainName(domainPart))
                    {
                        return false;
                    }
                }

                // The local part starts with a word character or hyphen, and '+' may follow. Dots
                // are allowed only between non-empty segments, so "john.smith+x" matches but
                // "john..smith" and ".john" do not.
                return Regex.IsMatch(emailName, @"^[\w\-][\w\+\-]*(\.[\w\+\-]+)*$");
            }
            catch (Exception ex)
            {
                Logger.Logger.IgnoreError(ex);
            }

            return false; // exception case
        }

        /// <summary>
        /// Validate email name robustly.
        /// </summary>
        /// <param name="email">This is full email address with @</param>
        /// <returns>True if email is correct</returns>
        /// <remarks>
        /// URL: http://www.regular-expressions.info/email.html
        /// 
        /// Email verification. Use to check whether user have entered correct address.
        /// Do not use to suggest the correct email name.</remarks>
        public static bool IsValidEmail(string email)
        {
            if (email == null)
            {
                throw new ArgumentNullException("email");
            }
            if (email == string.Empty)
            {
                throw new ArgumentException("email");
            }

            try
            {
                string pattern = @"^([\w-\.]+)@((\[[0-9]{1,3}\." +
                      @"[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))" +
                      @"([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";

                return Regex.IsMatch(email, pattern);
            }
            catch (Exception ex)
            {
                Logger.Logger.IgnoreError(ex);
            }

            return false; // exception case
        }
    }
}
