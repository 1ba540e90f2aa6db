/*
 * Builds a domain's hotlink protection settings from the hotlink_prot row and its hotlink_friends
 * rows. It returns null when the domain has no hotlink_prot row or when either query fails, and
 * logs a failure at both debug and warning level.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent.Dumpers
{
    internal sealed class HotlinkProtectionDumper: Dumper
    {
        public HotlinkProtectionDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        public HotlinkProtection DumpHostlink(string domId, string subDomId)
        {
            try
            {
                HotlinkProtection hotlink = null;
                using (PSASQLRecordSet rsHotlink = Db.query("select `extensions`, `enabled` from `hotlink_prot` where `dom_id` = ?", domId))
                {
                    // Having no protection row means there is nothing to dump, so friends are not
                    // read.
                    if (!rsHotlink.next())
                        return null;

                    hotlink = new HotlinkProtection();

                    hotlink.enabled = new CBoolean(rsHotlink["enabled"], false);
                    // Empty items are dropped after the comma split, so "jpg,,gif," gives [jpg,
                    // gif].
                    List<string> extensions = new List<string>(rsHotlink["extensions"].Split(','));
                    extensions.RemoveAll(s => string.IsNullOrEmpty(s));
                    hotlink.@extension = extensions;
                }

                // The friend list is always set, and it may be empty.
                using (PSASQLRecordSet rsFriends = Db.query("select `friend_dom` from `hotlink_friends` where `dom_id` = ?", domId))
                {
                    List<string> friends = new List<string>();
                    while (rsFriends.next())
                        friends.Add(rsFriends["friend_dom"]);
                    if (hotlink == null)
                        hotlink = new HotlinkProtection();
                    hotlink.friend = friends;
                }

                return hotlink;
            }
            catch (Exception ex)
            {
                // The debug entry keeps the full exception, and the warning keeps only its
                // message.
                DumpEnv.addDebug("Unable to backup hotlink protection", ex.ToString());
                DumpEnv.addWarning("Unable to backup hotlink protection", ex.Message);
                return null;
            }
        }
    }
}
