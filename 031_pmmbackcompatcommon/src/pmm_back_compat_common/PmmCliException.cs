/*
 * Carries a numeric error code alongside the message. The code shown throws it with 1 when no info
 * file is set, 3 when pmm-ras fails, and 4 when pmmcli reports an error.
 */
using System;

namespace pmm_back_compat_common
{
	public class PmmCliException : Exception
	{
        private int m_err_code;

		public PmmCliException(int err_code)
		{
            m_err_code = err_code;
		}

        public PmmCliException(int err_code, string message) : base(message)
        {
            m_err_code = err_code;
        }
        
        public PmmCliException(int err_code, string message, Exception inner_exception) : base(message, inner_exception)
		{
            m_err_code = err_code;
		}

        public int ErrCode
        {
            get
            {
                return m_err_code;
            }
        } 
	}
}
