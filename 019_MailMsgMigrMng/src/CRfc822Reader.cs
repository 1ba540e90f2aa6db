/*
 * Reads header fields from a raw message held as bytes. Its state is a cursor position and a
 * nesting counter. BeginRead moves the cursor to the start and returns the old position, and
 * EndRead must be given that value back to restore it, so a header lookup can run while another
 * read is under way. Each header getter scans from the first non-blank line to the first empty
 * line, unfolding continuation lines, and Date values go through ParseDate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;


namespace MailMsgMigrMng
{


    public class CRfc822Reader
    {
        private byte[] m_body = null;
        /// <summary>
        /// The CR LF pair that ends every line.
        /// </summary>
        private static readonly byte[] clrf = new byte[] { 0x0D, 0x0A };
        private int m_bodyPosition;
        private int m_readCounter;

        public CRfc822Reader(byte[] body)
        {
            if (body == null)
                throw new System.ArgumentNullException("body");
            m_body = body;
            // -1 marks that no read has started; CheckValidRead rejects reads until BeginRead sets
            // the position.
            m_bodyPosition = -1;
            m_readCounter = 0;
        }

        #region base read methods

        protected void CheckValidRead()
        {
            if (m_bodyPosition < 0 || m_readCounter <= 0)
                throw new System.Exception("Call BeginRead first!");
        }

        #endregion

        #region Header Values

        public string Date
        {
            get { return GetHeaderValue("Date"); }
        }

        public DateTime? DateAsDateTime
        {
            get
            {
                // An absent Date header gives null, while a present but unparsable one makes
                // ParseDate throw.
                var dateString = GetHeaderValue("Date");
                if (string.Empty == dateString)
                    return null;

                return ParseDate(dateString);
            }
        }

        public string From
        {
            get
            {
                return GetHeaderValue("From");
            }
        }

        public List<String> Received
        {
            get
            {
                return GetHeaderValues("Received");
            }
        }

        public List<String> ReceivedDate
        {
            get
            {
                List<String> dlist = new List<string>();
                List<String> recs = GetHeaderValues("Received");
                foreach (string rec in recs)
                {
                    // The date is the text after the last ';' of each Received header; a header
                    // without any ';' is skipped.
                    int i = rec.LastIndexOf(';');
                    if (-1 != i)
                        dlist.Add(rec.Substring(i + 1).Trim());
                }
                return dlist;
            }
        }

        public List<DateTime> ReceivedDateAsDateTime
        {
            get
            {
                var datesList = new List<DateTime>();
                // A single unparsable date makes the whole property throw.
                foreach (var date in ReceivedDate)
                    datesList.Add(ParseDate(date));

                return datesList;
            }
        }

        public string Subject
        {
            get
            {
                return GetHeaderValue("Subject");
            }
        }
        #endregion

        public int BeginRead()
        {
            int result = m_bodyPosition;
            m_bodyPosition = 0;
            m_readCounter++;
            return result;
        }

        public void EndRead(int SaveContext)
        {
            // Calls must pair with BeginRead; the saved position is restored even after nested
            // reads.
            if (m_readCounter <= 0)
                throw new System.Exception("BeginRead EndRead must be equal!");
            m_bodyPosition = SaveContext;
            m_readCounter--;
        }

        public bool Eof()
        {
            CheckValidRead();
            return m_bodyPosition >= m_body.Length;
        }

        public bool Bof()
        {
            CheckValidRead();
            return m_bodyPosition <= 0;
        }
        protected void SkipEmptyHeaderStrings()
        {
            // Blank lines before the first header are consumed, so they are not taken as the empty
            // line that ends the header block.
            while (!Eof() && ReadHeaderLine(true) == string.Empty)
                ReadHeaderLine(false);
        }

        protected string GetHeaderValue(string name)
        {
            List<string> values = GetHeaderValues(name);
            if (values.Count == 0)
                return string.Empty;
            return values[0];
        }

        /// <summary>
        /// Matching on "Name:" is case-sensitive, and the values of repeated headers are returned
        /// in message order. Example: "Received: from a" under the name "Received" gives "from a".
        /// The finally block restores the caller's position.
        /// </summary>
        protected List<string> GetHeaderValues(string name)
        {
            List<string> result = new List<string>();
            string headerName = name + ":";
            int beginPos = this.BeginRead();
            try
            {
                SkipEmptyHeaderStrings();
                while (!Eof())
                {
                    string headerLine = ReadHeaderLine(false);
                    if (headerLine.StartsWith(headerName))
                    {
                        result.Add(headerLine.Substring(headerName.Length).TrimStart());
                        continue;
                    }
                    else if (headerLine == string.Empty)
                        break;
                }
            }
            finally
            {
                this.EndRead(beginPos);
            }
            return result;
        }

        /// <summary>
        /// Returns the line at the cursor, or null at the end. Example: body "A: 1\r\nB" at
        /// position 0 stops at index 4, moves the cursor to 6 and returns "A: 1" followed by CR LF
        /// unless SkipCLRF is set. With CheckEndPoint, a line starting with '.' gets a second '.'
        /// in front. Peek leaves the cursor where it was.
        /// </summary>
        public byte[] ReadByteLine(bool CheckEndPoint, bool SkipCLRF, bool Peek)
        {
            CheckValidRead();
            if (!Eof())
            {
                int beginPos = m_bodyPosition;
                int curPos = beginPos;
                while (curPos < m_body.Length - 1)
                {
                    if (m_body[curPos] == clrf[0] && m_body[curPos + 1] == clrf[1])
                        break;
                    curPos++;
                }
                if (!Peek)
                    m_bodyPosition = curPos + clrf.Length;

                int resultSize = curPos - beginPos;

                if (CheckEndPoint && m_body[beginPos] == '.')
                    resultSize++;
                if (!SkipCLRF)
                    resultSize += clrf.Length;

                byte[] result = new byte[resultSize];
                if (CheckEndPoint && m_body[beginPos] == '.')
                {
                    System.Array.Copy(m_body, beginPos, result, 1, curPos - beginPos);
                    result[0] = (byte)'.';
                }
                else
                    System.Array.Copy(m_body, beginPos, result, 0, curPos - beginPos);
                if (!SkipCLRF)
                    System.Array.Copy(clrf, 0, result, result.Length - clrf.Length, clrf.Length);

                return result;

            }
            return null;
        }

        protected string ReadHeaderLine(bool Peek)
        {
            int savePos = m_bodyPosition;
            string result;
            // With Peek, the cursor goes back even when a read throws.
            try
            {
                byte[] buffer = ReadByteLine(false, false, false);
                if (buffer != null)
                {
                    // Encoding.ASCII turns bytes outside ASCII into '?'.
                    result = Encoding.ASCII.GetString(buffer);
                    if (string.Empty == result.Trim())
                        return string.Empty;

                    string tmp;
                    // A following line that begins with a space or tab and is not blank is a
                    // folded continuation: it is appended with its CR LF and then consumed.
                    // Example: "Subject: a\r\n b\r\n" gives "Subject: a\r\n b".
                    while ((buffer = ReadByteLine(false, false, true)) != null)
                    {
                        tmp = Encoding.ASCII.GetString(buffer);
                        if (tmp.IndexOfAny(new char[] { ' ', '\t' }) == 0 && string.Empty != tmp.Trim())
                        {
                            result += tmp;
                            ReadByteLine(false, false, false);
                        }
                        else
                            break;
                    }
                    result = result.Trim();
                }
                else
                    result = string.Empty;
            }
            finally { if (Peek) m_bodyPosition = savePos; }
            return result;
        }

        /// <summary>
        /// If normal parsing fails, a trailing parenthesized comment preceded by whitespace is
        /// stripped and parsing is retried. When nothing was stripped or the retry also fails, the
        /// original FormatException is rethrown.
        /// </summary>
        public DateTime ParseDate(String dateString)
        {
            try
            {
                var dateTime = DateTime.Parse(dateString);
                return dateTime;
            }
            catch (FormatException)
            {
                //Remove for example: (W. Europe Standard T), sometimes contained in string.
                var reg = new Regex(@"\s+\(.+\)$");
                var source = reg.Replace(dateString, "");
                if (source.Length != dateString.Length && DateTime.TryParse(source, out var dateTime))
                {
                    return dateTime;
                }

                throw;
            }
        }
    }
}
