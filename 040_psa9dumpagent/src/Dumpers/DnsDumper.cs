/*
 * Dumps DNS zones and their records from dns_zone and dns_recs, or from the dns_recs_t template
 * table when the template flag is set. DumpDnsZone reads the zone row, builds the zone with
 * createDnsZoneFromRs (which turns each SOA timer into a value and unit through DumpDnsZoneParam),
 * and then calls DumpDnsRecords, which maps each row through dumpDnsRecord. AXFR rows are gathered
 * into an ACL list of "value/opt" strings and may also be emitted as records. Errors are handled
 * per zone and per record: they become warnings and a null or partial result rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System.Linq;

namespace psa9dumpagent.Dumpers
{
    sealed internal class DnsDumper : Dumper
    {
        /// <summary>
        /// Lets the caller decide how the raw status column becomes a schema Status.
        /// </summary>
        public delegate Status StatusCreator(string status);

        public DnsDumper(Psa9DumpAgent dumpAgent)
            : base(dumpAgent)
        {
        }

        public DnsZone DumpDnsZone(string dnsZoneId, StatusCreator createStatus)
        {
            // An id of "0" counts as no zone, just like an empty id.
            if (string.IsNullOrEmpty(dnsZoneId) || dnsZoneId == "0")
                return null;
            try
            {
                using (PSASQLRecordSet dnsZoneRs = Db.query("SELECT * FROM `dns_zone` WHERE `id` = ?", dnsZoneId))
                {
                    if (!dnsZoneRs.next())
                    {
                        DumpEnv.addDebug(string.Format("Unable to find DNS Zone with id '{0}'", dnsZoneId));
                        return null;
                    }

                    DnsZone dnsZone = createDnsZoneFromRs(createStatus, dnsZoneRs);
                    string[] aclList;
                    // AXFR records are kept in the zone's record list here, and the separately
                    // collected ACL list is discarded.
                    dnsZone.dnsrec = DumpDnsRecords(dnsZoneId, false, true, out aclList);
                    return dnsZone;
                }
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning(String.Format("Cannot dump dns zone with id '{0}'", dnsZoneId), ex.Message);
                return null;
            }
        }

        private DnsZone createDnsZoneFromRs(StatusCreator createStatus, PSASQLRecordSet dnsZoneRs)
        {
            // The status string is passed to the caller's delegate unchanged.
            DnsZone oDnsZone = new DnsZone
            {
                type = DnsZoneTypeEntity.Parse(dnsZoneRs["type"], true),
                status = createStatus(dnsZoneRs["status"])
            };

            var email = dnsZoneRs["email"];
            if (!string.IsNullOrEmpty(email))
            {
                oDnsZone.email = new CEmail(email);
            }

            var serialFormat = dnsZoneRs["serial_format"];
            if (!string.IsNullOrEmpty(serialFormat))
            {
                oDnsZone.serialFormat = DnsZoneSertialFormatEntity.Parse(serialFormat, true);
            }

            oDnsZone.rnameType = dnsZoneRs["rnameType"];

            List<DnsZoneParam> oDnsParams = new List<DnsZoneParam>();

            // Each SOA timer is added only when its value column is non-empty, so a zone can end
            // up with fewer than five params.
            DumpDnsZoneParam(oDnsParams, DnsZoneParamName.TTL, dnsZoneRs["ttl"], dnsZoneRs["ttl_unit"]);
            DumpDnsZoneParam(oDnsParams, DnsZoneParamName.REFRESH, dnsZoneRs["refresh"], dnsZoneRs["refresh_unit"]);
            DumpDnsZoneParam(oDnsParams, DnsZoneParamName.RETRY, dnsZoneRs["retry"], dnsZoneRs["retry_unit"]);
            DumpDnsZoneParam(oDnsParams, DnsZoneParamName.EXPIRE, dnsZoneRs["expire"], dnsZoneRs["expire_unit"]);
            DumpDnsZoneParam(oDnsParams, DnsZoneParamName.MINIMUM, dnsZoneRs["minimum"], dnsZoneRs["minimum_unit"]);

            oDnsZone.dnsZoneParam = oDnsParams;
            if (!string.IsNullOrEmpty(dnsZoneRs["external_id"]))
            {
                oDnsZone.externalId = dnsZoneRs["external_id"];
            }
            return oDnsZone;
        }

        /// <summary>
        /// useTemplate reads every template record and ignores dnsZoneId. aclList stays null if the
        /// query itself fails; otherwise it holds one entry for each AXFR row, whether or not AXFR
        /// records are included. A record that fails is logged and skipped, so the returned list
        /// can be partial.
        /// </summary>
        public List<DnsRec> DumpDnsRecords(string dnsZoneId, bool useTemplate, bool includeAXFR, out string[] aclList)
        {
            List<DnsRec> oDnsRecs = new List<DnsRec>();
            List<string> dnsAclList = new List<string>();
            aclList = null;
            try
            {
                using (PSASQLRecordSet dnsRecRs = useTemplate ? Db.query("SELECT * FROM `dns_recs_t`") : Db.query("SELECT * FROM `dns_recs` WHERE `dns_zone_id` = ?", dnsZoneId))

                {
                    while (dnsRecRs.next())
                    {
                        try
                        {
                            string recType = dnsRecRs["type"];
                            // Rows with type "none" are skipped, both as records and as ACL
                            // entries.
                            if (recType == "none")
                            {
                                DumpEnv.addDebug(string.Format("Skip DNS record marked for deletion ID={0}, TYPE={1}, SRC={2}, DST={3}, OPT={4}",
                                    dnsRecRs["id"], recType, dnsRecRs["displayHost"], dnsRecRs["val"], dnsRecRs["opt"]));
                                continue;
                            }

                            DnsRec oDnsRec = dumpDnsRecord(dnsRecRs, dnsAclList, includeAXFR);

                            if (oDnsRec != null)
                                oDnsRecs.Add(oDnsRec);
                        }
                        catch (Exception ex)
                        {
                            // The warning carries only the message, and the debug entry keeps the
                            // full exception with its stack trace.
                            DumpEnv.addWarning("Cannot dump dns record", ex.Message);
                            DumpEnv.addDebug("Cannot dump dns record", ex.ToString());
                        }
                    }
                }
                // Assigned only after every row has been read, so a failed query leaves aclList
                // null.
                aclList = dnsAclList.ToArray();
            }
            catch (Exception ex)
            {
                DumpEnv.addWarning(String.Format("Cannot dump dns records of zone with id '{0}'", dnsZoneId), ex.Message);
                DumpEnv.addDebug(String.Format("Cannot dump dns records of zone with id '{0}'", dnsZoneId), ex.ToString());
            }
            return oDnsRecs;
        }

        private DnsRec dumpDnsRecord(PSASQLRecordSet dnsRecRs, List<string> dnsAclList, bool includeAXFR)
        {
            // The display form of the value is preferred and the raw val is the fallback; the same
            // applies to displayHost and host below.
            string val = dnsRecRs["displayVal"];
            if (string.IsNullOrEmpty(val))
                val = dnsRecRs["val"];

            string opt = dnsRecRs["opt"];

            string recType = dnsRecRs["type"];
            if (recType == "AXFR")
            {
                //get ACL
                string acl = val;
                if (!string.IsNullOrEmpty(opt))
                    acl = acl + "/" + opt;
                dnsAclList.Add(acl);
            }

            DnsRec oDnsRec = null;
            // Returns null for AXFR rows when includeAXFR is false.
            if (recType != "AXFR" || includeAXFR)
            {
                oDnsRec = new DnsRec();
                oDnsRec.type = DnsRecTypeEntity.Parse(recType, true);
                //DNS records must been relative, but in SRV record 'displayHost' field containg a fully-qualified host name
                //we have no chance to distinguish between backup and restore side, so we forced to deal here with domain name and ending dot
                //The true solution - convert relative record to full-specified in pa.
                { 
                    string src = dnsRecRs["displayHost"];
                    if (string.IsNullOrEmpty(src))
                        src = dnsRecRs["host"];
                    if (recType == "SRV")
                    {
                        // All trailing dots are removed from SRV sources, so
                        // "_sip._tcp.example.com." becomes "_sip._tcp.example.com".
                        if(src.EndsWith(".")) src = src.TrimEnd(new char[]{'.'});
                    }
                    oDnsRec.src = src;
                }

                oDnsRec.dst = val;
                oDnsRec.opt = opt;
            }
            try
            {
                // Applies only to emitted records whose external_id is non-empty.
                if (oDnsRec != null && !string.IsNullOrEmpty(dnsRecRs["external_id"]))
                {
                    oDnsRec.externalId = dnsRecRs["external_id"];
                }
            }
            catch (Exception)
            {
                DumpEnv.addDebug("external_id not found in DNS record recordset. This column is absent DNS template. Skip exception.");
            }

            return oDnsRec;
        }

        public void DumpDnsZoneParam(List<DnsZoneParam> dnsParams, DnsZoneParamName paramName, string value, string unit)
        {
            if (string.IsNullOrEmpty(value))
                return;

            // A value that does not parse becomes 0 through TryParse and is then raised to 1, as
            // is any negative value, so the value is always at least 1.
            int dnsValue = 1;
            Int32.TryParse(value, out dnsValue);
            if (dnsValue <= 0)
                dnsValue = 1;

            DnsZoneParam param = new DnsZoneParam();
            param.name = new DnsZoneParamNameEntity(paramName);

            int dnsUnitValue = 1;

            if (!string.IsNullOrEmpty(unit))
                Int32.TryParse(unit, out dnsUnitValue);

            if(dnsUnitValue<=0)
                dnsUnitValue=1;

            DnsZoneParamUnit dnsUnit;

            // A unit in seconds that matches a named unit keeps the value as it is, so value 3
            // with unit 3600 gives 3 HOUR. Any other unit is turned into seconds: value 2 with
            // unit 120 gives 240 SECOND.
            switch (dnsUnitValue)
            {
                case 60:
                    dnsUnit = DnsZoneParamUnit.MINUTE;
                    break;
                case 3600:
                    dnsUnit = DnsZoneParamUnit.HOUR;
                    break;
                case 86400:
                    dnsUnit = DnsZoneParamUnit.DAY;
                    break;
                case 604800:
                    dnsUnit = DnsZoneParamUnit.WEEK;
                    break;
                default:
                    dnsUnit = DnsZoneParamUnit.SECOND;
                    // An empty or unparseable unit has already been set to 1 at this point, so the
                    // value is left unchanged.
                    dnsValue *= dnsUnitValue;
                    break;
            }
            param.unit = new DnsZoneParamUnitEntity(dnsUnit);
            param.value = dnsValue.ToString();
            dnsParams.Add(param);
        }
    }
}
