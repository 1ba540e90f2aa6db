/*
 * Models one zone as staged in memory: its name, primary IP, zone-transfer addresses, DNSRec list
 * and the pending Operation that Helper's Commit acts on. A null or empty primary IP marks a
 * primary zone; anything else marks a secondary. Records are matched by name alone and
 * case-insensitively, so callers pass names through GetFullRecordName to add, delete and update
 * under one key.
 */
using System;
using System.Collections.Generic;

namespace SimpleProvHelper
{
    /*
     * Eine Zone enthält Zone Records und hat den Bearbeitungsstatus Operation
     */

    internal class Zone
    {
        // Bearbeitungsstatus
        private Operation oper;

        // Name der Zone, Primary/Secund., IP desPrimary
        private string sName, sPrimaryIp;
        /// <summary>
        /// Starts empty and is handed out by reference; CreateZone appends addresses and Commit
        /// joins them with single spaces.
        /// </summary>
        private List<String> sTransferList = new List<string>();

        public List<String> Transfer
        {
            get
            {
                return sTransferList;
            }
        }

        /*
         * eine Soa-Record mit Typ "SOA" enthält als zweiten Parameter den Resonsibility-Wert
         */
        public String Responsible
        {
            get
            {
                String res = null;
                if (record != null)
                {
                    foreach (DNSRec r in record)
                    {
                        // Only the first record typed SOA, in any case, is read; with fewer than
                        // two data fields the result stays null, and Commit falls back to another
                        // staged zone's value.
                        if (String.Compare(r.Type, "soa", true) == 0)
                        {
                            if (r.Params == null || r.Params.Length <= 1)
                            {
                                break;
                            }
                            res = r.Params[1];
                            break;
                        }
                    }
                }
                return res;
            }
        }
        // Eine Liste von DNS-Records
        private List<DNSRec> record = new List<DNSRec>();
        public List<DNSRec> Records
        {
            get
            {
                return record;
            }
        }
        // Read/Write für den Bearbeitungsstatus
        public Operation Oper
        {
            get
            {
                return oper;
            }
            set
            {
                oper = value;
            }
        }
        // Read-Only für den Namen der Zone
        public string Name
        {
            get { return sName; }
        }
        //Read-Only für den Primary-IV4-Wert
        public String PrimaryIp
        {
            get { return sPrimaryIp; }
        }
        //Read-Only, ob Secondary oder Primary
        public Boolean IsPrimary
        {
            get
            {
                // CreateZone passes null here for a primary zone and the first master address for
                // a secondary one.
                return String.IsNullOrEmpty(sPrimaryIp);
            }
        }

        /*
         * einen Record anhand des Record-Namens finden.
         * Gibt "null" zurück, wenn nicht gefunden
         */
        DNSRec FindRecord(String RecName)
        {
            DNSRec ret = null;
            foreach (DNSRec r in record)
            {
                // First match wins, so with duplicate names only the earliest record is ever
                // updated or deleted.
                if (String.Compare(r.Name, RecName, true) == 0)
                {
                    ret = r;
                    break;
                }
            }
            return ret;
        }

        /*
         * Constructor
         */
        public Zone(String sName, String sPrimaryIp, DNSRec[] records)
        {
            this.sName = sName;
            this.sPrimaryIp = sPrimaryIp;
            // Null keeps the empty list from the initializer; otherwise the array is copied into a
            // new list, though the DNSRec objects are shared.
            if (records != null)
            {
                record = new List<DNSRec>(records);
            }
        }

        /*
         * Rec-Namen vervollständigen. 
         * Key bei PTR- und SRV-Records muss auf den vollen Namen geändert werden
         */
        public String GetFullRecordName(String RecordName, String RecordType)
        {
            String ret = RecordName;
            switch (RecordType.ToUpper())
            {
                case "PTR":
                    // Case-sensitive suffix test: in zone 2.0.192.in-addr.arpa the name 5 becomes
                    // 5.2.0.192.in-addr.arpa, while a name already ending in the zone is kept.
                    if (!RecordName.EndsWith(Name))
                    {
                        ret = RecordName + "." + this.Name;
                    }
                    break;

                case "SRV":
                    // Trimmed dots matter only for the test and when appending: _sip._tcp becomes
                    // _sip._tcp.example.com, but _sip._tcp.example.com. is returned as passed, dot
                    // included.
                    String trimmedName = RecordName.TrimEnd(new char[] { '.' });
                    if (!trimmedName.EndsWith(this.Name))
                    {
                        ret = trimmedName + "." + this.Name;
                    }
                    break;
            }

            // Runs after the switch, so a PTR @ has already had the zone appended and only other
            // types map @ to the bare zone name.
            if (ret == "@")
            {
                ret = Name;
            }
            return ret;
        }

        /*
         * Record zufügen 
         */
        public void AddRecord(DNSRec rec)
        {
            record.Add(rec);
        }

        /*
         * Recordliste bearbeiten: Record löschen
         */
        public void DeleteRecord(String RecName)
        {
            DNSRec rec = FindRecord(RecName);
            if (rec != null)
            {
                // A missing name is ignored silently, whereas UpdateRecord throws.
                record.Remove(rec);
            }
        }

        /*
         * Record bearbeiten: TTL und/oder bestimmte Datenfelder verändern
         */
        public void UpdateRecord(String RecName, Dictionary<Object, Object> dic)
        {
            DNSRec rec = FindRecord(RecName);
            if (rec == null)
            {
                throw new Exception(string.Format("Zone {0}, Record {1} not found", Name, RecName));
            }
            if (dic.ContainsKey("TTL"))
            {
                rec.TTL = Convert.ToInt32(dic["TTL"]);
            }
            for (int i = 0; i < rec.Params.Length; i++)
            {
                if(dic.ContainsKey(i))
                {
                    rec.Params[i] = (String)dic[i];
                }
            }
        }
    }
}
