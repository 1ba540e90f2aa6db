using System;
using System.Collections.Generic;
using System.Text;
using JHSoftware.SimpleDNSPlus;

namespace SimpleProvHelper
{
    /*
     * Hauptklasse für die Bearbeitung von Zonen und Records über SimpleDNSPlus
     */
    public class Helper
    {
        /// <summary>
        /// These settings are static and shared by all Helper instances. Every constructor call
        /// overwrites them.
        /// </summary>
        static private String address = "127.0.0.1", password = "", port = "8053";
        static private Boolean Inited = false;
        private bool bInitiallyStopped;
        
        /*
         * eine Handle-Funktion für den Test, ob SimpleDNSPlus aktiv ist
         */
        public delegate Boolean CheckService(Boolean bStart);

        Helper.CheckService fCheckService;

        /*
         * Properties für den externen Aufruf
         */
        static public Boolean Initialized
        {
            get { return Inited; }
            set { Inited = value; }
        }

        static public String Address
        {
            get { return address; }
            set { address = value; }
        }

        static public String Password
        {
            get { return password; }
            set { password = value; }
        }

        static public String Port
        {
            get { return port; }
            set { port = value; }
        }

        /*
         * Initialisierung der Hauptvariablen
         */
        public Helper(String address, String password, String port, Helper.CheckService fCheckService)
        {
            Helper.Address = address;
            Helper.Password = password;
            Helper.Port = port;
            Helper.Initialized = true;
            this.fCheckService = fCheckService;
        }

        /*
         * Zonen-Liste (zone), veränderbare Liste der Zonen: CurrentZones
         */
        List<Zone> currentzones;
        List<Zone> CurrentZones
        {
            get
            {
                // Built once per edit cycle from the server and kept until Clear. Each zone is
                // fetched separately, so loading costs one call per zone.
                if (currentzones == null)
                {
                    currentzones = new List<Zone>();
                    foreach(ZoneListItem zli in DNSConnection.GetZoneList())
                    {
                        List<DNSRec> records = new List<DNSRec>();
                        DNSZone znTmp = DNSConnection.GetZone(zli.ZoneName);
                        foreach (DNSRecord rec in znTmp.Records)
                        {
                            List<String> lstStr = new List<string>();
                            foreach (String str in rec.DataFields)
                            {
                                lstStr.Add(str);
                            }

                            // Data fields are copied into a new array, so edits never touch the
                            // server's objects until Commit.
                            records.Add(new DNSRec(rec.Name, rec.Type, rec.TTL, lstStr.ToArray()));
                        }
                        currentzones.Add(new Zone(znTmp.Name, znTmp.PrimaryIP, records.ToArray()));
                    }
                }
                return currentzones;
            }
        }

        /*
         * finde einen Zone-Eintrag anhand des Zone-Namens.
         * Gibt "null" zurück, wenn nicht gefunden
         */
        Zone FindZone(String ZoneName, List<Zone> lst, Operation type)
        {
            Zone ret = null;
            foreach (Zone zone in lst)
            {
                // Both name and state must match. The same zone name can therefore sit in the list
                // once per Operation.
                if (String.Compare(zone.Name, ZoneName, true) == 0 && zone.Oper == type)
                {
                    ret = zone;
                    break;
                }
            }
            return ret;
        }

        /*
         * findet die erste Zone in der Liste, die einen leeren Pimary-IP-Wert hat, also Primary ist
         * "null" ist der Rückgabewert, wenn nicht gefunden
         */
        Zone FindFirstPrimary(List<Zone> lst)
        {
            Zone ret = null;
            foreach (Zone zone in lst)
            {
                if (zone.IsPrimary)
                {
                    ret = zone;
                    break;
                }
            }
            return ret;
        }

        // Die Hauptschnittstelle, gibt eine Connection-Instanz zurück, die bei Bedarf erzeugt wird.
        public Connection DNSConnection
        {
            get
            {
                // fCheckService(true) runs on every access. Its result is only kept on the first
                // access, so Clear knows whether the service was stopped by this Helper's first
                // check.
                if (DNSCon != null)
                {
                    fCheckService(true);
                }
                if (DNSCon == null)
                {
                    bInitiallyStopped = fCheckService(true);
                }
                // Every access builds a fresh Connection, so consecutive calls in one method use
                // different connections.
                DNSCon = null;
                if(String.IsNullOrEmpty(Helper.Password))
                {
                    DNSCon = new Connection(Helper.Address, Convert.ToInt32(Helper.Port));
                }
                else
                {
                    DNSCon = new Connection(Helper.Address, Convert.ToInt32(Helper.Port), Helper.Password);
                }
                return DNSCon;
            }
        }
        Connection DNSCon = null;

        // Der Destructor, gibt die Connection-Instanz (DNSCon) frei.
        // eventuell unnötig
        ~Helper(){
            DNSCon = null;
        }

        // prüft, ob die Verbindung funktioniert
        public void CheckConnection()
        {
            ZoneList zls = DNSConnection.GetZoneList();
        }

        /*
         * aktuelle Records der angegebenen DNS-Zone abfragen
         */
        public DNSRec[] ZoneRecordList(String ZoneName)
        {
            DNSZone zn = DNSConnection.GetZone(ZoneName);

            List<DNSRec> rec = new List<DNSRec>();

            // This also puts the zone into the edit list as Modify, so the next Commit rewrites
            // all of its records.
            Zone z = GetModifyZone(ZoneName);
            if(z != null)
            {
                rec = z.Records;
            }
            return rec.ToArray();
        }

        /*
         * Beim Anlegen einer Zone muss geprüft werden, ob die Zone bereits vorhanden ist.
         */

        // Methode CreateZone achtet auf unterschiedliche vorbereitende Aktionen, sowie Secondary oder Primary
        public void CreateZone(String ZoneName, Hosting type, String[] ns_remote, String[] axfr, String[] masters)
        {
            // Existing zones loaded from the server block creation, but staged entries for the
            // same name are dropped and replaced. A staged delete stays: Commit removes the old
            // zone before it creates the new one.
            Zone found = FindZone(ZoneName, CurrentZones, Operation.None);
            if(found != null)
            {
                throw new Exception(String.Format("Zone with the same name {0} already exists", ZoneName));
            }
            found = FindZone(ZoneName, zones, Operation.Modify);
            if (found != null)
            {
                zones.Remove(found);
            }
            found = FindZone(ZoneName, zones, Operation.Create);
            if (found != null)
            {
                zones.Remove(found);
            }

            // prepare for create
            if (type == Hosting.Primary)
            {
                // A null primary IP makes the zone primary.
                found = new Zone(ZoneName, null, null);
            }
            else
            {
                // For a secondary zone without masters nothing is staged, and the call returns
                // without an error.
                if (masters != null && masters.Length > 0)
                {
                    found = new Zone(ZoneName, masters[0], null);
                }
            }
            if(found != null)
            {
                found.Oper = Operation.Create;
                if (axfr != null)
                {
                    foreach (String transip in axfr)
                    {
                        found.Transfer.Add(transip);
                    }
                }
                zones.Add(found);
            }
        }

        // Methode DeleteZone achtet auf unterschiedliche vorbereitende Aktionen. Eine Zone kann später noch angelegt werden. zB: Loop
        public void DeleteZone(String ZoneName)
        {
            // Zone der zone-Liste(neu) finden => wenn neu, wieder löschen.
            Zone foundZone = FindZone(ZoneName, zones, Operation.Create);
            if (foundZone == null)
            {
                // ist es Modify, wird die Zone unten zum Löschen vorgemerkt
                foundZone = FindZone(ZoneName, zones, Operation.Modify);
            }
            // Zone in einem Vorgang angelegt und gelöscht, dann warten wir bis zum "commit", legen die Zone nicht.
            if (foundZone != null)
            {
                // Dropping the staged entry is enough for a zone created in this same cycle, which
                // never reaches the server. A Modify entry is the server's zone: it is staged for
                // delete below.
                zones.Remove(foundZone);
                if (foundZone.Oper == Operation.Create)
                    return;
                foundZone.Oper = Operation.None;
            }

            // ist die aktuelle Zone vorhanden ?
            foundZone = FindZone(ZoneName, CurrentZones, Operation.None);
            if(foundZone != null)
            {
                // This sets the state on the cached zone object itself, so it is shared between
                // CurrentZones and the edit list.
                foundZone.Oper = Operation.Delete;
                zones.Add(foundZone);
            }
        }

        // Methode CreateRecord achtet auf unterschiedliche vorbereitende Aktionen.
        public void CreateRecord(String ZoneName, DNSRec rec)
        {
            Zone z = GetModifyZone(ZoneName);
            if (z == null)
            {
                throw new Exception(String.Format("{0} not found", ZoneName));
            }
            // The name is qualified before storing, so later delete and modify calls must use the
            // same form. GetFullRecordName yields it.
            rec.Name = z.GetFullRecordName(rec.Name, rec.Type);
            z.AddRecord(rec);
        }

        /* 
         * Methode DeleteRecord löschen unabhängig von weiteren Datenfeldern
         * Es wird nur nach Name (und Typ für die Vervollständigung des Namens) gesucht, nicht nach TTL oder Params.
         */
        public void DeleteRecord(String ZoneName, String RecordName, String RecordType)
        {
            Zone z = GetModifyZone(ZoneName);
            if (z != null)
            {
                // Deleting a record that is not present, or in a zone that is not found, does
                // nothing.
                z.DeleteRecord(z.GetFullRecordName(RecordName, RecordType));
            }
        }

        /*
         * Methode Modify eines Records. Geändert werden nur TTL und Parameter anhand ihrer Nummer.
         */
        public void ModifyRecord(String ZoneName, String RecordName, String RecordType, Dictionary<Object, Object> map)
        {
            Zone z = GetModifyZone(ZoneName);
            if (z == null)
            {
                throw new Exception(String.Format("{0} not found", ZoneName));
            }
            z.UpdateRecord(z.GetFullRecordName(RecordName, RecordType), map);
        }

        /*
         * Methode, die alle Änderungen im Speicher in unsere Zonen einträgt.
         * Bei CreateZone muss ggf "Responsibility", verpackt im SOA-Record die EMail-Adresse enthalten sein.
         */
        public void Commit()
        {
            /*
             * zunächst wird der Responsible-Key (bei Secondary nicht vorhanden) ermittelt, falls es diesen braucht
             */
            String responsible = null;
            // The first non-empty Responsible among staged zones becomes the default for created
            // zones that have no SOA of their own.
            foreach (Zone zn in zones)
            {
                if (!String.IsNullOrEmpty(zn.Responsible))
                {
                    responsible = zn.Responsible;
                    break;
                }
            }

            foreach (Zone z in zones)
            {
                DNSZone znTmp = null;

                switch (z.Oper)
                {
                    // Create: eine neue Zone erzeugen (bei Primary), mit Updates per Transfer, falls nicht Primary bekannt ist
                    case Operation.Create:
                        // wenn die neue Zone einen "Responsible-Wert hat, wird der genommen. Sonst wird der Wert benutzt,
                        // der im Record-Bestand der ersten "Responsible"-Zone angegeben wurde
                        if(!String.IsNullOrEmpty(z.Responsible))
                        {
                            responsible = z.Responsible;
                        }
                        // The zone name is passed as the second argument as well. The default NS
                        // record created for the apex is removed right after.
                        znTmp = DNSConnection.CreateZone(z.Name, z.Name, responsible);
                        znTmp.Records.Remove(z.Name, "NS");
                        if (!z.IsPrimary)
                        {
                            znTmp.PrimaryIP = z.PrimaryIp;
                        }
                        if (z.Transfer != null && z.Transfer.Count > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (String trip in z.Transfer)
                            {
                                if (sb.Length > 0)
                                {
                                    sb.Append(" ");
                                }
                                sb.Append(trip);
                            }
                            znTmp.AllowZoneTransfer = sb.ToString();
                        }
                        AddRecords(znTmp, z);
                        break;

                    // Delete: eine bestehende Zone löschen, falls sie vorhanden ist.
                    case Operation.Delete:
                        // The delete is skipped if the zone is no longer on the server, so a
                        // repeated delete is not an error.
                        znTmp = DNSConnection.GetZone(z.Name);
                        if (znTmp != null)
                        {
                            DNSConnection.RemoveZone(z.Name);
                            znTmp = null;
                        }
                        break;

                    // Modify: alle Records löschen und neu anlegen, analog zu ZoneCreate
                    case Operation.Modify:
                        // Zone is modified. Delete all and recreate
                        znTmp = DNSConnection.GetZone(z.Name);
                        if(znTmp != null)
                        {
                            // Names are collected first because the record collection can't be
                            // changed while it is being enumerated.
                            List<String> lstRecords = new List<string>();
                            foreach (DNSRecord rec in znTmp.Records)
                            {
                                lstRecords.Add(rec.Name);
                            }
                            foreach (String recName in lstRecords)
                            {
                                znTmp.Records.Remove(recName);
                            }
                            lstRecords.Clear();
                            lstRecords = null;
                            // All records are rebuilt from the staged copy, including the SOA.
                            // AddRecords writes the SOA into the server's record at index 0.
                            AddRecords(znTmp, z);
                        }
                        break;
                }
                if (znTmp != null)
                {
                    // Only created and modified zones are sent back. For a deleted zone, znTmp is
                    // set to null above.
                    DNSConnection.UpdateZone(znTmp, true);
                }
            }

            // Clear resets all staging and reloads CurrentZones from the server on next use.
            DNSConnection.ClearCache();
            Clear();
        }

        /*
         * Hilfsmethode, um DNS-Records zufügen
         */
        private List<Zone> zones = new List<Zone>();
        private void AddRecords(DNSZone zn, Zone z)
        {
            foreach (DNSRec rec in z.Records)
            {
                DNSRecord dnsrec = null;
                switch (rec.Type.ToUpper())
                {
                    // SOA-Record beachten:
                    case "SOA":
                        // der vorhandene Soa-Record wird direkt verändert
                        dnsrec = zn.Records[0]; // soa
                        for(int i = 0; i < rec.Params.Length; i++)
                        {
                            dnsrec.DataFields[i] = rec.Params[i];
                        }
                        break;
                    case "PTR":
                        // Vor dem Anlegen sollte geprüft werden, ob der Record bereits vorhanden ist.
                        if(zn.Records.IndexOf(rec.Name, rec.Type, rec.Params) >= 0)
                        {
                            // Record gefunden und beim Vergleich werden auch alle Parameter überprüft. Record daher überspringen
                            continue;
                        }
                        break;
                    case "TXT":
                        List<String> parts = new List<string>();
                        foreach(String param in rec.Params)
                        {
                            String portion = param;
                            // Each TXT string is cut into pieces of 255 characters. A
                            // 600-character value becomes three strings: 255, 255 and 90.
                            while(portion.Length > 255)
                            {
                                String subportion = portion.Substring(0, 255);
                                portion = portion.Substring(255);
                                parts.Add(subportion);
                            }
                            parts.Add(portion);
                        }
                        rec.Params = parts.ToArray();
                        break;
                }
                if(dnsrec == null)
                {
                    dnsrec = zn.Records.Add(rec.Name, rec.Type, rec.Params);
                }
                // A negative TTL keeps the server's default TTL.
                if(rec.TTL >= 0)
                {
                    dnsrec.TTL = rec.TTL;
                }
            }
        }

        /*
         * Zurücksetzen des Zone-Bearbeitungsstatus
         */
        public void Clear()
        {
            if (zones != null)
            {
                zones.Clear();
            }
            // zones is empty after this, and CurrentZones is reloaded lazily on next use.
            if (currentzones != null)
            {
                currentzones.Clear();
            }
            currentzones = null;
            // The service is stopped again only if the first connection check reported that it was
            // stopped.
            if(bInitiallyStopped)
            {
                fCheckService(false);
            }
        }

        /*
         * notwendig, weil je nach Bearbeitungsstatus aus entweder currentZones oder aus zones geholt werden muss.
         */
        Zone GetModifyZone(String ZoneName)
        {
            // den Punkt am Ende des Zone-Namens entfernen
            if(ZoneName.EndsWith("."))
            {
                // Only one trailing dot is removed, so "example.com." matches the stored name
                // "example.com".
                ZoneName = ZoneName.Substring(0, ZoneName.Length - 1);
            }

            // Staged entries take priority over server state, so repeated edits in one cycle go to
            // the same object.
            Zone z = FindZone(ZoneName, zones, Operation.Create);
            if (z == null)
            {
                z = FindZone(ZoneName, zones, Operation.Modify);
            }

            // if the zone is held in the 'zone list', its instance will be given to modify.
            if (z == null)
            {
                z = FindZone(ZoneName, CurrentZones, Operation.None);
                if (z != null)
                {
                    // Zones taken from CurrentZones come in as Modify. Because the object is
                    // shared, it keeps its state until Clear.
                    if (z.Oper != Operation.Create)
                    {
                        z.Oper = Operation.Modify;
                    }
                    zones.Add(z);
                }
            }
            return z;
        }
    }
}
