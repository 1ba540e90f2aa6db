/*
 * Replaces each '?' in the SQL, left to right, with the escaped text of the matching parameter,
 * after checking that the counts agree.
 */
using System;
using System.Collections;
using System.Text;
using System.Linq;

namespace PsaFactory
{
    public static class Utils
    {
        public static string PrepareSqlStatement(Func<string, string> escapeFunc, string sql, params object[] parameters)
        {
            // Every '?' counts, even inside quoted literals.
            var wildcardCount = sql.Count(s => s == '?');
            var parameterCount = parameters == null ? 0 : parameters.Length;
            if (wildcardCount != parameterCount)
            {
                throw new FormatException(string.Format("Amount of '?' in SQL query {0} does not match to parameters count {1}", sql, parameterCount));
            }
            if (parameters == null || parameters.Length == 0)
            {
                return sql;
            }

            StringBuilder sqlBuilder = new StringBuilder(sql);
            int start = sql.IndexOf('?');

            foreach (object param in parameters)
            {
                if (!(param is string) && param is IEnumerable)
                {
                    throw new ArgumentException("Parameters must contains only simple type.");
                }
                var value = escapeFunc(param.ToString());
                sqlBuilder.Replace("?", value, start, "?".Length);
                // A value reaching the end leaves no placeholder and would put IndexOf's start out
                // of range.
                if (start + value.Length >= sqlBuilder.Length)
                {
                    break;
                }
                // Searching resumes after the inserted text, so a '?' inside a value is never
                // taken as a placeholder; e.g. "a=? AND b=?" with "x","y" fills index 2, then
                // finds index 10.
                start = sqlBuilder.ToString().IndexOf('?', start + value.Length);
            }
            return sqlBuilder.ToString();
        }
    }
}
