/*
 * Builds the SpamAssassin settings of one mailbox from sa_conf, sa_param and sa_list, looked up by
 * the mailbox name with its domain part converted to ASCII. Returns null when SpamAssassin is not
 * installed or any step throws, in which case a warning is recorded. The sa_conf row supplies
 * action, required score, subject tag and filter state; its sa_param rows add alert text, limits
 * and trusted languages, locales and networks; sa_list adds the black and white list patterns,
 * which are read even when no sa_conf row exists.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class SpamassassinDumper : Dumper
        {
            public SpamassassinDumper(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }


            /// <summary>
            /// A null name throws before anything else; an empty name passes and is looked up with
            /// an empty key.
            /// </summary>
            public Spamassassin GetSpamassassinSettings(string mailName)
            {
                if (mailName == null)
                    throw new ArgumentNullException("mailName");

                string getened = string.Empty;
                if (!string.IsNullOrEmpty(mailName))
                {
                    string[] a = mailName.Split('@');
                    if (a.Length > 1)
                    {
                        getened = a[0] + "@" + welratix.idna.Idn.ToAscii(a[1]);
                    }
                }

                try
                {
                    if (!PsaFactory.Psafactory.psa.IsSpamAssassinInstalled)
                    {
                        return null;
                    }
                    else
                    {
                        Spamassassin spamassassin = new Spamassassin();

                        using (PSASQLRecordSet recordSet = Db.query("select * from `sa_conf` where `mailname`='?'", getened))
                        {
                            if (recordSet.next())
                            {
                                // Compared case-insensitively: "delete" gives Delete, "move" gives
                                // Move, and any other value, including empty, gives Tag.
                                if (string.Compare(recordSet["spam_action"], "delete", true) == 0)
                                {
                                    spamassassin.action = new SpamassassinActionTypeEntity(SpamassassinActionType.Delete);
                                }
                                else if (string.Compare(recordSet["spam_action"], "move", true) == 0)
                                {
                                    spamassassin.action = new SpamassassinActionTypeEntity(SpamassassinActionType.Move);
                                }
                                else
                                {
                                    spamassassin.action = new SpamassassinActionTypeEntity(SpamassassinActionType.Tag);
                                }

                                spamassassin.hits = recordSet["hits_required"];
                                spamassassin.subjText = recordSet["rw_subject_tag"];

                                // Mapping: "user" is on without server configuration, "serv" is
                                // off with server configuration, "both" is on with server
                                // configuration, and any other value is off with server
                                // configuration.
                                string state = recordSet["flt_enabled"];
                                if (string.Compare(state, "user", true) == 0)
                                {
                                    spamassassin.status = new OnOffStatusTypeEntity(OnOffStatusType.On);
                                    spamassassin.serverConf = new CBoolean(false);
                                }
                                else if (string.Compare(state, "serv", true) == 0)
                                {
                                    spamassassin.status = new OnOffStatusTypeEntity(OnOffStatusType.Off);
                                    spamassassin.serverConf = new CBoolean(true);
                                }
                                else if (string.Compare(state, "both", true) == 0)
                                {
                                    spamassassin.status = new OnOffStatusTypeEntity(OnOffStatusType.On);
                                    spamassassin.serverConf = new CBoolean(true);
                                }
                                else
                                {
                                    spamassassin.status = new OnOffStatusTypeEntity(OnOffStatusType.Off);
                                    spamassassin.serverConf = new CBoolean(true);
                                }

                                // Parameters of this configuration row only; unknown names are
                                // ignored, and for the single-valued names a repeated row
                                // overwrites the earlier value.
                                using (PSASQLRecordSet recordSet2 = Db.query("select * from `sa_param` where `conf_id` = ?", recordSet["id"]))
                                {
                                    List<string> locales = new List<string>();
                                    List<string> languages = new List<string>();
                                    List<string> networks = new List<string>();
                                    while (recordSet2.next())
                                    {
                                        string name = recordSet2["name"];
                                        string value = recordSet2["value"];
                                        if (string.Compare(name, "report_text", true) == 0)
                                        {
                                            spamassassin.alertText = value;
                                        }
                                        else if (string.Compare(name, "max_mail", true) == 0)
                                        {
                                            spamassassin.maxMail = value;
                                        }
                                        else if (string.Compare(name, "max_spam_threads", true) == 0)
                                        {
                                            spamassassin.maxSpamThreads = value;
                                        }
                                        else if (string.Compare(name, "ok_language", true) == 0)
                                        {
                                            languages.Add(value);
                                        }
                                        else if (string.Compare(name, "ok_locale", true) == 0)
                                        {
                                            locales.Add(value);
                                        }
                                        else if (string.Compare(name, "trusted_network", true) == 0)
                                        {
                                            networks.Add(value);
                                        }
                                    }
                                    // The trusted lists are assigned only when a sa_conf row was
                                    // found.
                                    spamassassin.trustedLanguage = languages;
                                    spamassassin.trustedLocale = locales;
                                    spamassassin.trustedNetwork = networks;
                                }
                            }
                        }

                        List<string> whitelist = new List<string>();
                        List<string> blacklist = new List<string>();
                        using (PSASQLRecordSet recordSet = Db.query("select * from `sa_list` where `mailname` = '?'", getened))
                        {
                            while (recordSet.next())
                            {
                                // Only "black" in any case goes to the blacklist; every other
                                // color, including empty, goes to the whitelist.
                                if (string.Compare(recordSet["color"], "black", true) == 0)
                                {
                                    blacklist.Add(recordSet["pattern"]);
                                }
                                else
                                {
                                    whitelist.Add(recordSet["pattern"]);
                                }
                            }
                        }
                        spamassassin.blacklistMember = blacklist;
                        spamassassin.whitelistMember = whitelist;

                        return spamassassin;
                    }
                }
                catch (Exception exc)
                {
                    // After the warning the method falls through to return null.
                    this.DumpEnv.addWarning(string.Format("Cannot dump spamassassin settings for mail '{0}'", mailName), exc.Message);
                }

                return null;
            }
        }
    }
}
