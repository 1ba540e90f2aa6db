/*
 * Holds one DNS record as plain mutable data: name, type, TTL and an array of string data fields.
 * Helper builds these from server records and later rewrites their names and fields in place.
 */
using System;

namespace SimpleProvHelper
{
    /*
     * Ein DNS-Record mit Name, Typ, TTL und String-Parametern
     */
    public class DNSRec
    {
        // Name, Typ, TTL
        private String sName;
        private String sType;
        private int mTTL;

        // Param-Liste
        private String[] aParams;

        // Konstruktor
        public DNSRec(string Name, string Type, int TTL, string[] Params)
        {
            sName = Name;
            sType = Type;
            mTTL = TTL;
            // The array is stored by reference, not copied, so edits made through Params by
            // Zone.UpdateRecord or Helper's TXT splitting change this record.
            aParams = Params;
        }

        // Read/Write-Properties für die Record-Liste
        public String Name {
            get { return sName; } set { sName = value; }
        }
        public String Type {
            get { return sType; } set { sType = value; }
        }
        public int TTL {
            get { return mTTL; } set { mTTL = value; }
        }
        public String[] Params {
            get { return aParams; } set { aParams = value; }
        }
    }
}
