/*
 * Stores a subnet mask as a prefix length and converts between that length and dotted IPv4
 * notation. It remembers which form it was given, so ToString prints the mask back the same way.
 * Equality looks at the length alone.
 */
using System;
using System.Net;
using System.Collections.Generic;

namespace reconfigurator
{
    public class IPMask
    {
        public static readonly IPMask None = new IPMask(0);

        protected int m_length;
        protected bool m_likeIP = false;

        public IPMask(int mask_length)
        {
            Length = mask_length;
        }

        protected IPMask(string mask)
        {
            try 
            {
                // Text containing a dot is read as a dotted mask; anything else is read as a
                // length from 0 to 255, the range Convert.ToByte accepts. A FormatException from
                // either path is rethrown as a plain Exception naming the mask.
                if (mask.Contains(".")) 
                    IP = mask;
                else 
                    Length = System.Convert.ToByte(mask);
            } 
            catch (FormatException e)
            {
                throw new Exception("Invalid mask " + mask, e);
            }
        }

        public string IP
        {
            get
            {
                if (m_length > 0)
                {
                    long addr = 0xFFFFFFFF;
                    addr <<= (32 - m_length);
                    addr &= 0xFFFFFFFF;
                    addr = IPAddress.HostToNetworkOrder((int)addr);
                    return new IPAddress((uint)addr).ToString();
                }

                return "0.0.0.0";
            }
            
            set
            {
                IPAddress ip = IPAddress.Parse(value);
                if (ip.Address > 0)
                {
                    long addr = (uint)IPAddress.NetworkToHostOrder((int)ip.Address);
                    m_length = 0;
                    long mask = addr;
                    while ((mask & 0xFFFFFFFF) != 0)
                    {
                        mask = mask << 1;
                        m_length++;
                    }
                    mask = 0xFFFFFFFF;
                    mask <<= (32 - m_length);
                    mask &= 0xFFFFFFFF;
                    if (addr != mask)
                        throw new Exception(String.Format("Invalid mask {0}", value));
                }
                else
                {
                    m_length = 0;
                }

                m_likeIP = true;
            }
        }

        public int Length
        {
            get { return m_length; }
            set 
            { 
                m_length = value;
                m_likeIP = false;
            }
        }

        public override string ToString()
        {
            return m_likeIP ? IP : Length.ToString();
        }

        public override bool Equals(object obj)
        {
            IPMask ipMask = obj as IPMask;
            if (ipMask == null)
            {
                return false;
            }

            // A dotted mask and a numeric mask of the same length are equal.
            return ipMask.Length == Length;
        }

        public static IPMask Parse(string mask) 
        {
            return new IPMask(mask);
        }

        public override int GetHashCode()
        {
            var hashCode = 1284362325;
            hashCode = hashCode * -1521134295 + m_length.GetHashCode();
            hashCode = hashCode * -1521134295 + m_likeIP.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(IP);
            hashCode = hashCode * -1521134295 + Length.GetHashCode();
            return hashCode;
        }
    }
}
