/*
 * Derives antivirus filter settings for the server and for single mailboxes. The server filter
 * comes from the misc settings read through ServerSettingsDumper, is computed once and cached, and
 * holds the server-wide direction plus which directions mailboxes may set themselves. A mailbox
 * filter starts from its own incoming and outgoing flags and replaces each one with the server
 * direction when the server does not let mailboxes choose that direction or the mailbox has no
 * flag for it.
 */
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System;
using System.Collections.Generic;

namespace psa9dumpagent
{
    namespace Dumpers
    {
        internal sealed class VirusFilterDumper : Dumper
        {

            /// <summary>
            /// An empty array means not computed yet; a one-element array holds the result even
            /// when it is null, so a null server filter is not recomputed on every read.
            /// </summary>
            private Virusfilter[] serverFilter = new Virusfilter[0];

            public VirusFilterDumper(Psa9DumpAgent dumpAgent)
                : base(dumpAgent)
            {
            }


            public Virusfilter ServerFilter
            {
                get
                {
                    if (serverFilter.Length == 0)
                    {
                        serverFilter = new Virusfilter[] { GetServerFilter() };
                    }
                    return serverFilter[0];
                }
            }

            private Virusfilter GetServerFilter()
            {
                DumpEnv.addDebug("Dump server virus filter settings");
                Virusfilter virusFilter = new Virusfilter();

                Dictionary<string, string> miscSettings = DumpAgent.DumpersFactory.ServerSettingsDumper.MiscSettings;
                if (miscSettings.ContainsKey("server_wide_antivirus"))
                {
                    // "any" gives both directions, "to" incoming, "from" outgoing, "none" or empty
                    // off; an unknown value only logs a warning and leaves state null, which makes
                    // the method return null.
                    switch (miscSettings["server_wide_antivirus"])
                    {
                        case "any":
                            virusFilter.state = new VirusfilterStateEntity(VirusfilterStateType.Incoming_and_Outgoing);
                            break;
                        case "to":
                            virusFilter.state = new VirusfilterStateEntity(VirusfilterStateType.Incoming);
                            break;
                        case "from":
                            virusFilter.state = new VirusfilterStateEntity(VirusfilterStateType.Outgoing);
                            break;
                        case "none":
                        case "":
                            virusFilter.state = new VirusfilterStateEntity(VirusfilterStateType.Off);
                            break;
                        default:
                            DumpEnv.addWarning(string.Format("Unknown value '{0}' of server antivirus settings", miscSettings["server_wide_antivirus"]));
                            break;
                    }
                }

                if (miscSettings.ContainsKey("user_antivirus_incoming")
                    || miscSettings.ContainsKey("user_antivirus_outgoing"))
                {
                    // Only "True" in any case counts as enabled; a missing key or other value
                    // counts as disabled. Example: incoming "true" and outgoing "false" give
                    // Incoming.
                    bool incoming = miscSettings.ContainsKey("user_antivirus_incoming")
                        && string.Compare(miscSettings["user_antivirus_incoming"], Boolean.TrueString, true) == 0;
                    bool outgoing = miscSettings.ContainsKey("user_antivirus_outgoing")
                        && string.Compare(miscSettings["user_antivirus_outgoing"], Boolean.TrueString, true) == 0;

                    if (incoming && outgoing)
                    {
                        virusFilter.allowPersonal = new VirusfilterPersonalTypeEntity(VirusfilterPersonalType.All);
                    }
                    else if (incoming)
                    {
                        virusFilter.allowPersonal = new VirusfilterPersonalTypeEntity(VirusfilterPersonalType.Incoming);
                    }
                    else if (outgoing)
                    {
                        virusFilter.allowPersonal = new VirusfilterPersonalTypeEntity(VirusfilterPersonalType.Outgoing);
                    }
                    else
                    {
                        virusFilter.allowPersonal = new VirusfilterPersonalTypeEntity(VirusfilterPersonalType.Disallow);
                    }
                }

                // Both parts are required; if either group of keys is missing, the whole server
                // filter is null.
                if (virusFilter.state == null || virusFilter.allowPersonal == null)
                {
                    return null;
                }

                return virusFilter;
            }


            /// <summary>   
            /// Calculates state with taking to account the server_setting's 'allow_personal' & 'state'
            /// </summary>
            public Virusfilter GetMailUserFilter(Dictionary<string, string> mailSettings)
            {
                // Null means the mailbox has no setting for that direction.
                bool? inComing = null;
                if (mailSettings.ContainsKey("antivir_incoming"))
                {
                    inComing = string.Compare(mailSettings["antivir_incoming"], bool.TrueString, true) == 0;
                }

                bool? outGoing = null;
                if (mailSettings.ContainsKey("antivir_outgoing"))
                {
                    outGoing = string.Compare(mailSettings["antivir_outgoing"], bool.TrueString, true) == 0;
                }

                // A non-null ServerFilter always has both state and allowPersonal set, because
                // GetServerFilter returns null otherwise.
                if (ServerFilter != null)
                {
                    // && binds tighter than ||: the mailbox value is replaced when the server
                    // allows neither All nor Incoming, or the mailbox has no value. Example:
                    // server state Incoming, allowPersonal Outgoing, mailbox incoming false and
                    // outgoing true gives incoming true, outgoing true, so Incoming_and_Outgoing.
                    if (
                        VirusfilterPersonalType.All != ServerFilter.allowPersonal.Value 
                        && VirusfilterPersonalType.Incoming != ServerFilter.allowPersonal.Value
                        || !inComing.HasValue
                        )
                    {
                        inComing = VirusfilterStateType.Incoming_and_Outgoing == ServerFilter.state.Value
                            || VirusfilterStateType.Incoming == ServerFilter.state.Value;
                    }

                    if (
                        VirusfilterPersonalType.All != ServerFilter.allowPersonal.Value
                        && VirusfilterPersonalType.Outgoing != ServerFilter.allowPersonal.Value
                        || !outGoing.HasValue
                        )
                    {
                        outGoing = VirusfilterStateType.Incoming_and_Outgoing == ServerFilter.state.Value
                            || VirusfilterStateType.Outgoing == ServerFilter.state.Value;
                    }
                }

                Virusfilter virusFilter = new Virusfilter();
                if (inComing.HasValue && inComing.Value && outGoing.HasValue && outGoing.Value)
                {
                    virusFilter.state = new VirusfilterStateEntity(VirusfilterStateType.Incoming_and_Outgoing);
                }
                else if (inComing.HasValue && inComing.Value)
                {
                    virusFilter.state = new VirusfilterStateEntity(VirusfilterStateType.Incoming);
                }
                else if (outGoing.HasValue && outGoing.Value)
                {
                    virusFilter.state = new VirusfilterStateEntity(VirusfilterStateType.Outgoing);
                }
                else if (inComing.HasValue || outGoing.HasValue)
                {
                    virusFilter.state = new VirusfilterStateEntity(VirusfilterStateType.Off);
                }

                // Without a server filter and without either mailbox key the result is null.
                if (virusFilter.state == null)
                {
                    return null;
                }

                return virusFilter;
            }

        }
    }
}
