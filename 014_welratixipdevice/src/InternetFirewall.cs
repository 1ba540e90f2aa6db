/*
 * Reads and changes Windows Firewall settings through the NetFwTypeLib COM interfaces, either for
 * the whole machine or for one network adapter. InternetFirewall acts as a facade: its
 * constructors pick a delegate (one shared WinFirewall, or an AdapterFirewall bound to an
 * adapter), and Enable and Mode forward to it. The adapter variant turns protection on or off by
 * editing each active profile's excluded-interface list. The machine variant reports rules of one
 * group plus nine ICMP settings as an ICFMode, and applies a new mode as a visitor, snapshotting
 * the old rules first so a failed update can be rolled back. WinFwMgr wraps the older manager
 * object and retries profile reads after switching an adapter's firewall on.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace welratix.ip.device {
    [ClassInterface(ClassInterfaceType.AutoDual)]
	[Guid("1681BA86-023B-4c10-8F1E-124DF9631AEA")]
	public class InternetFirewall
	{
        /// <summary>
        /// Every instance built this way shares the single static WinFirewall, so machine-wide
        /// state such as its backup lists and rule map is common to all of them.
        /// </summary>
        public InternetFirewall()
        {
            firewall = winFirewall;
        }

		/// <summary>
		/// Wraps a new AdapterFirewall per call; the adapter's connection name is read once here,
		/// so later renames of the connection are not seen.
		/// </summary>
		public InternetFirewall(NetworkAdapter adapter)
		{
            firewall = new AdapterFirewall(adapter);
		}

        public virtual bool Enable
        {
            get { return firewall.Enable; }
            set { firewall.Enable = value; }
        }

        public virtual ICFMode Mode
        {
            get { return firewall.Mode; }
            set { firewall.Mode = value; }
        }

		/// <summary>
		/// Delegate that Enable and Mode forward to; the nested subclasses override both members
		/// and handle the work themselves.
		/// </summary>
		protected InternetFirewall firewall;
		private static readonly WinFirewall winFirewall = new WinFirewall();

		/// <summary>
		/// Controls the firewall for a single connection, identified by its connection name,
		/// through the per-profile excluded-interface lists of the policy.
		/// </summary>
		protected class AdapterFirewall : InternetFirewall
		{
			public AdapterFirewall(NetworkAdapter adapter)
			{
				interfaceName = adapter.NetConnectionID;
			}

			private static NetFwTypeLib.INetFwPolicy2 NetFwPolicy2
			{
				get { return NetFwTypeFactory.Instance.getFwPolicy2(); }
			}

			/// <summary>
			/// Case-insensitive match of the connection name against the list; entries that are not
			/// strings are skipped, and an empty list gives false.
			/// </summary>
			private bool IsExcluded(object[] ifaces)
			{
				foreach(object o in ifaces)
				{
					string iface = o as string;

					if (iface != null &&
						string.Compare(interfaceName, iface, true) == 0
						)
						return true;
				}

				return false;
			}

			public override bool Enable
			{
				get
				{
					NetFwTypeLib.INetFwPolicy2 policy = NetFwPolicy2;

					try
					{
						// Walks the three single-bit profile flags 1, 2 and 4 and only looks at
						// those set in CurrentProfileTypes.
						for (int profileType = 1; profileType <= 4; profileType <<= 1)
						{
							if ((policy.CurrentProfileTypes & profileType) != 0)
							{
                                object ifaces = policy.get_ExcludedInterfaces((NetFwTypeLib.NET_FW_PROFILE_TYPE2_)profileType);
                                if (ifaces != null)
								{
									object[] arr = (object[])ifaces;
									// The first active profile that has an exclusion list decides
									// the answer; any later active profiles are not checked.
									return !IsExcluded(arr);
								}
							}
						}
						// No active profile returned a list, so nothing excludes this connection
						// and it counts as protected.
						return true;
					}
					finally
					{
						// Released in finally so the policy COM object is freed even when a call
						// above throws.
						if (Marshal.IsComObject(policy)) Marshal.ReleaseComObject(policy);
					}
				}
				set
				{
					NetFwTypeLib.INetFwPolicy2 policy = NetFwPolicy2;

					try
					{
						// Each active profile is updated on its own; a profile's list is written
						// back only when newIfaces was built for it.
						for (int profileType = 1; profileType <= 4; profileType <<= 1)
						{
							if ((policy.CurrentProfileTypes & profileType) != 0)
							{
                                object xifaces = policy.get_ExcludedInterfaces((NetFwTypeLib.NET_FW_PROFILE_TYPE2_)profileType);
                                ArrayList newIfaces = null;

                                if (xifaces != null)
								{
									object[] ifaces = (object[])xifaces;

									bool excludeExists = IsExcluded(ifaces);

									// Disabling means adding the name to the exclusions, skipped
									// when it is already there so no duplicate entry is written
									// and no write happens at all.
									if (!value && !excludeExists)
									{
										newIfaces = new ArrayList();
										newIfaces.AddRange(ifaces);
										newIfaces.Add(interfaceName);
									}
									else if (value)
									{
										// Enabling rebuilds the list without every
										// case-insensitive match of the name, keeping non-string
										// entries; the list is written even if the name was
										// absent.
										newIfaces = new ArrayList();

										for (int i = 0; i < ifaces.Length; ++i)
										{
											string iface = ifaces[i] as string;

											if (iface == null || 0 != string.Compare(interfaceName, iface, true))
												newIfaces.Add(ifaces[i]);
										}
									}
								}
								else if (!value)
								{
									// With no existing list, disabling creates one holding only
									// this name, while enabling leaves the profile untouched.
									newIfaces = new ArrayList();
									newIfaces.Add(interfaceName);
								}

								if (newIfaces != null)
                                    policy.set_ExcludedInterfaces((NetFwTypeLib.NET_FW_PROFILE_TYPE2_)profileType, newIfaces.ToArray());
							}
						}
					}
					finally
					{
						if (Marshal.IsComObject(policy)) Marshal.ReleaseComObject(policy);
					}
				}
			}

			/// <summary>
			/// The mode carries no rules, only a name in parentheses and the enable flag; setting
			/// it applies nothing but Enable.
			/// </summary>
			public override ICFMode Mode
			{
				get
				{
					ICFMode mode = new ICFMode("(" + interfaceName + ")");
					mode.Enable = Enable;

					return mode;
				}
				set
				{
					Enable = value.Enable;
				}
			}

			protected string interfaceName;
		}

		#region //  class WinFirewall 
		/// <summary>
		/// Manages machine-wide settings and visits ICFRule objects to apply them; backupRules,
		/// rollbackRules and fwRulesMap link the snapshot, the rules added during one update, and
		/// the COM objects behind each PortMapping.
		/// </summary>
		protected class WinFirewall : InternetFirewall, ICFRuleVisitor
		{
			// process Windows XP Service Pack 2 integrated firewall
			public WinFirewall()
			{
			}

			public override bool Enable
			{
				get { return winfwmng.Enable; }
				set { winfwmng.Enable = value; }
			}

			private static NetFwTypeLib.INetFwPolicy2 NetFwPolicy2
			{
				get { return NetFwTypeFactory.Instance.getFwPolicy2(); }
			}

            public override ICFMode Mode
            {
                get
                {
                    ICFMode mode = new ICFMode("WinFirewall");

                    NetFwTypeLib.INetFwPolicy2 policy = NetFwPolicy2;
                    // Only rules whose Grouping equals the group name written by visit are
                    // reported, so rules created by other tools are left out.
                    foreach (NetFwTypeLib.INetFwRule rule in policy.Rules)
                    {
                        if ("Zalnotor" == rule.Grouping)
                        {
                            mode.Add(CreateFrom(rule));
                        }
                    }
                    // Released before the ICMP reads, which go through winfwmng instead of this
                    // policy object.
                    if (Marshal.IsComObject(policy)) Marshal.ReleaseComObject(policy);

                    // Each of these reads calls LocalPolicy again, so every line builds a fresh
                    // WinFwPolicy and may retry through its CurrentProfile logic.
                    mode.Add(new AllowOutboundDestinationUnreachable(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowOutboundDestinationUnreachable));
                    mode.Add(new AllowRedirect(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowRedirect));
                    mode.Add(new AllowInboundEchoRequest(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowInboundEchoRequest));
                    mode.Add(new AllowOutboundTimeExceeded(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowOutboundTimeExceeded));
                    mode.Add(new AllowOutboundParameterProblem(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowOutboundParameterProblem));
                    mode.Add(new AllowOutboundSourceQuench(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowOutboundSourceQuench));
                    mode.Add(new AllowInboundRouterRequest(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowInboundRouterRequest));
                    mode.Add(new AllowInboundTimestampRequest(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowInboundTimestampRequest));
                    mode.Add(new AllowInboundMaskRequest(winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowInboundMaskRequest));

                    mode.Enable = Enable;

                    return mode;
                }
                set
                {
                    // Snapshot taken through the Mode getter, which also refreshes fwRulesMap with
                    // the live COM rule for each grouped PortMapping.
                    backup();

                    try
                    {
                        // Deletes the snapshot's port mappings that the new mode does not contain;
                        // mappings present in both are kept and later skipped by visit.
                        clear(makeClearList(backupRules, value));

                        // Cleared before visiting so that after a failure it holds just the rules
                        // this update added.
                        rollbackRules.Clear();

                        value.Accept(this);

                        // Set after all rules are applied, as the last step of a successful
                        // update.
                        winfwmng.LocalPolicy.CurrentProfile.ExceptionsNotAllowed = false;
                    }
                    catch (Exception e)
                    {
                        // Restores the snapshot; if that also fails, the new exception keeps the
                        // original failure as its inner exception, otherwise the original is
                        // rethrown.
                        try
                        {
                            rollback();
                        }
                        catch (Exception ee)
                        {
                            throw new Exception(string.Format("rollback failed: Can't restore global firewall rules: {0}", ee.Message), e);
                        }

                        throw;
                    }
                }
            }

            private PortMapping CreateFrom(NetFwTypeLib.INetFwRule rule)
            {
                // Both port arguments take rule.LocalPorts and both local address arguments take
                // rule.LocalAddresses, with IPv4 fixed and the protocol narrowed to a byte.
                var portMapping = new PortMapping(rule.LocalPorts, rule.LocalPorts, rule.Name, rule.Description, rule.LocalAddresses, rule.LocalAddresses, rule.RemoteAddresses, (NatProtocol)(byte)rule.Protocol, IPVersion.Ipv4, (ICFRuleAction)rule.Action, (int)rule.Profiles, rule.Enabled);

                // Remembered so clear can later find and delete the COM rule that belongs to this
                // mapping.
                fwRulesMap[portMapping] = rule;

                return portMapping;
            }

			/// <summary>
			/// Replaces backupRules with every rule of the current Mode, port mappings and ICMP
			/// settings alike.
			/// </summary>
			private void backup()
			{
                backupRules.Clear();

                foreach (ICFRule rule in Mode)
                    backupRules.Add(rule);
			}

			private void rollback()
			{
				// Removes only the rules added during the failed update, leaving those present
				// before it.
				clear(rollbackRules);

				// The old snapshot is held aside and a fresh one of the current state taken, so
				// the replay below skips port mappings that still exist and recreates only the
				// deleted ones.
				ArrayList rules = backupRules;
                backupRules = new ArrayList();

				backup();

				// Replaying also sets each saved ICMP value again, since those visit methods have
				// no skip check.
				foreach (ICFRule rule in rules)
					rule.Accept(this);
			}

			/// <summary>
			/// Picks port mappings from the current snapshot that the new mode lacks; ICMP rules
			/// are never listed, so they are only overwritten, not removed.
			/// </summary>
			private static IEnumerable makeClearList(ArrayList currentRules, ICFMode newRules)
			{
				ArrayList rules = new ArrayList();
				foreach (ICFRule rule in currentRules)
				{
					PortMapping portMapping = rule as PortMapping;

					if (portMapping != null && !newRules.Contains(portMapping))
						rules.Add(portMapping);
				}
				return rules;
			}

			/// <summary>
			/// Mappings with no entry in fwRulesMap are skipped, so only rules seen through the
			/// Mode getter or created by visit can be removed; the map entry itself is kept.
			/// </summary>
			private void clear(IEnumerable rules)
			{
				NetFwTypeLib.INetFwPolicy2 policy = NetFwPolicy2;
				foreach (ICFRule rule in rules)
				{
					PortMapping portMapping = rule as PortMapping;
					if (portMapping != null)
					{
						if (fwRulesMap.ContainsKey(portMapping))
						{
							NetFwTypeLib.INetFwRule fwRule = (NetFwTypeLib.INetFwRule)fwRulesMap[portMapping];

							// we can't remove rule by changing the other rule propertiew
							// so we change a rule's name and create the new one after deleting it
							fwRule.Name += string.Format(" - {0}", Guid.NewGuid().ToString());
							policy.Rules.Remove(fwRule.Name);
						}
					}
				}
			}

			/// <summary>
			/// Creates an inbound rule in the shared group for a mapping not already in the
			/// snapshot; ArrayList.Contains relies on how PortMapping defines equality.
			/// </summary>
			public void visit(PortMapping rule)
			{
				if (backupRules.Contains(rule))
					return;

				var fwRule = NetFwTypeFactory.Instance.getFwRule();

                try
                {
                    fwRule.Name = rule.Name;
                    fwRule.Description = rule.Description;
                    fwRule.Action = (NetFwTypeLib.NET_FW_ACTION_)rule.Action;
                    fwRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                    fwRule.Protocol = (byte)rule.Protocol;
                    fwRule.LocalPorts = rule.InternalPort;
                    fwRule.RemoteAddresses = rule.RemoteIPAddress;
                    fwRule.InterfaceTypes = "All";
                    fwRule.Grouping = "Zalnotor";
                    fwRule.Profiles = (int)rule.Profiles;
                    // This must be the last because firewall service must have all required information to start
                    fwRule.Enabled = rule.Enable;
                }
                catch (COMException fe)
                {
                    // The name of the failing setter chooses a clearer message for bad ports or
                    // addresses; a failure in any other setter is rethrown unchanged.
                    switch (fe.TargetSite.Name)
                    {
                        case "set_LocalPorts":
                            throw new Exception("The local ports list has invalid or illegal port number.", fe);
                        case "set_RemoteAddresses":
                            throw new Exception("The remote addresses list has invalid or illegal IP address.", fe);
                    }

                    throw;
                }

				NetFwTypeLib.INetFwPolicy2 policy = NetFwPolicy2;
                // The rule is added only after every property was set, then mapped and recorded so
                // rollback can remove it.
                policy.Rules.Add(fwRule);
                fwRulesMap[rule] = fwRule;

				rollbackRules.Add(rule);
			}

			/// <summary>
			/// Each ICMP visitor writes its flag straight to the current profile, reached through a
			/// new WinFwPolicy on every call.
			/// </summary>
			public void visit(AllowInboundEchoRequest rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowInboundEchoRequest = rule.Enable;
			}

			public void visit(AllowInboundMaskRequest rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowInboundMaskRequest = rule.Enable;
			}

			public void visit(AllowInboundRouterRequest rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowInboundRouterRequest = rule.Enable;
			}

			public void visit(AllowInboundTimestampRequest rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowInboundTimestampRequest = rule.Enable;
			}

			public void visit(AllowOutboundDestinationUnreachable rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowOutboundDestinationUnreachable = rule.Enable;
			}

			public void visit(AllowOutboundParameterProblem rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowOutboundParameterProblem = rule.Enable;
			}

			public void visit(AllowOutboundSourceQuench rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowOutboundSourceQuench = rule.Enable;
			}

			public void visit(AllowOutboundTimeExceeded rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowOutboundTimeExceeded = rule.Enable;
			}

			public void visit(AllowRedirect rule)
			{
				winfwmng.LocalPolicy.CurrentProfile.IcmpSettings.AllowRedirect = rule.Enable;
			}

            /// <summary>
            /// Wraps the older firewall manager COM object; its handles are static, so all
            /// instances share them and each construction replaces them.
            /// </summary>
            protected class WinFwMgr : NetFwTypeLib.INetFwMgr
            {
                // the Windows Firewall Management
                private static NetFwTypeLib.INetFwMgr winfwmgr;

                // the Windows Firewall Profile
                private static NetFwTypeLib.INetFwProfile NetFwProfile;

                // the Windows Firewall Policy
                private static NetFwTypeLib.INetFwPolicy2 NetFwPolicy2;
                #region  firewall state setting

                // firewall management constructor
                public WinFwMgr()
                {
                    init();
                }

                /// <summary>
                /// Creates the manager through Activator.CreateInstance and caches its current
                /// profile and a policy object from the factory.
                /// </summary>
                private static void init()
                {
                    Type objectType = typeof(NetFwTypeLib.NetFwMgr);

                    object obj = Activator.CreateInstance(objectType);
                    winfwmgr = (NetFwTypeLib.INetFwMgr)obj;

                    NetFwProfile = winfwmgr.LocalPolicy.CurrentProfile;
                    NetFwPolicy2 = NetFwTypeFactory.Instance.getFwPolicy2();
                }

                /// <summary>
                /// Drops the cached profile without releasing it, then releases the policy and
                /// manager when they are COM objects.
                /// </summary>
                private static void release()
                {
                    NetFwProfile = null;

                    if (Marshal.IsComObject(NetFwPolicy2)) Marshal.ReleaseComObject(NetFwPolicy2);
                    NetFwPolicy2 = null;

                    if (Marshal.IsComObject(winfwmgr)) Marshal.ReleaseComObject(winfwmgr);
                    winfwmgr = null;
                }

                /// <summary>
                /// Used by CurrentProfile before each retry so the next read starts from new COM
                /// objects.
                /// </summary>
                private static void reinit()
                {
                    release();
                    init();
                }

                // get/set firewall state
                public bool Enable
                {
                    // Read through LocalPolicy, so the read can run the retry logic of
                    // CurrentProfile.
                    get
                    {
                        return LocalPolicy.CurrentProfile.FirewallEnabled;
                    }
                    set
                    {
                        // Writes the flag to each active profile among flags 1, 2 and 4 using the
                        // cached policy object.
                        for (int profileType = 1; profileType <= 4; profileType <<= 1)
                        {
                            if ((NetFwPolicy2.CurrentProfileTypes & profileType) != 0)
                            {
                                NetFwPolicy2.set_FirewallEnabled((NetFwTypeLib.NET_FW_PROFILE_TYPE2_)profileType, value);
                            }
                        }
                    }
                }

                // restores the Windows Firewall to factory state;
                public void RestoreDefaults()
                {
                    winfwmgr.RestoreDefaults();
                }

                // gets the current Windows Firewall profile.
                public NetFwTypeLib.NET_FW_PROFILE_TYPE_ CurrentProfileType
                {
                    get { return NetFwProfile.Type; }
                }

                // determines if an ICMP type is allowed or restricted 
                // (and also indicates if it is restricted because of group policy)
                public void IsIcmpTypeAllowed(NetFwTypeLib.NET_FW_IP_VERSION_ IpVersion, string localAddress, byte Type, out object allowed, out object restricted)
                {
                    winfwmgr.IsIcmpTypeAllowed(IpVersion, localAddress, Type, out allowed, out restricted);
                }

                // determins if a port is allowed or restricted 
                // (and also indicates if it is restricted because of group policy)
                public void IsPortAllowed(string imageFileName, NetFwTypeLib.NET_FW_IP_VERSION_ IpVersion, int portNumber, string localAddress, NetFwTypeLib.NET_FW_IP_PROTOCOL_ ipProtocol, out object allowed, out object restricted)
                {
                    winfwmgr.IsPortAllowed(imageFileName, IpVersion, portNumber, localAddress, ipProtocol, out allowed, out restricted);
                }

                // gets the current policy
                public NetFwTypeLib.INetFwPolicy LocalPolicy
                {
                    get
                    {
                        // A new WinFwPolicy per access, so the saved adapter state below lives
                        // only as long as this one object.
                        return new WinFwPolicy();
                    }
                }
                #endregion // firewall state setting

                /// <summary>
                /// Wraps the old policy interface so reads of the current profile can recover from
                /// the failure state described below.
                /// </summary>
                private class WinFwPolicy : NetFwTypeLib.INetFwPolicy
                {
                    /// <summary>
                    /// Adapter state seen on the first turn-on, restored once a profile read
                    /// succeeds.
                    /// </summary>
                    private bool savedFwAdapterState;
                    private InternetFirewall adapterFirewall;

                    private void setFwAdapterOn()
                    {
                        NetworkAdapters adapters = new NetworkAdapters();

                        // Throws when no adapter exists; otherwise the first adapter in the list
                        // is the one switched on.
                        if (0 == adapters.Count)
                            throw new Exception("No network adapters are found on the system");

                        // The wrapper and saved state are created once, so later retries keep the
                        // state from before the first change.
                        if (null == adapterFirewall)
                        {
                            adapterFirewall = new InternetFirewall(adapters[0]);
                            savedFwAdapterState = adapterFirewall.Enable;
                        }

                        adapterFirewall.Enable = true;
                    }

                    private void rollbackFwAdapter()
                    {
                        if (null != adapterFirewall)
                            adapterFirewall.Enable = savedFwAdapterState;
                    }

                    // workaround to get around the problem of
                    // the Windows Server 2003's Firewall "pseudo-limbo" state
                    // when the service is running but the firewall network adapter is disabled,
                    // thus INetFWPolicy interface assumes the firewall is turned on 
                    // on the computer, and any security questions will go unanswered
                    // in such a situation.
                    // to fix the situation, we turn the statndard firewall network adapter on 
                    // thus temporarily changing the firewall mode to a normal one
                    public NetFwTypeLib.INetFwProfile CurrentProfile
                    {
                        get
                        {
                            NetFwTypeLib.INetFwProfile CurrentProfile = null;

                            // Up to seven reads: attempt 0 plus retries 1 to 6. If attempt 6 fails
                            // with the matching code, 5 < 6 rethrows, and any other COM error
                            // rethrows at once.
                            for (int attempt = 0; ; ++attempt)
                            {
                                // Retries rebuild the shared manager objects before reading again.
                                if (0 != attempt)
                                    reinit();

                                try
                                {
                                    CurrentProfile = WinFwMgr.winfwmgr.LocalPolicy.CurrentProfile;

                                    // On success the adapter goes back to its saved state; this
                                    // does nothing when no retry happened.
                                    rollbackFwAdapter();
                                    break;
                                }
                                catch (COMException e)
                                {
                                    // Microsoft.Win32.Win32Exception also may be thrown here by a ComEvenSinkHelper
                                    // but we don't need to handle this case, as retrying causes an exception more true to the original

                                    if (5 < attempt || e.ErrorCode != unchecked((int)0x800706D9))
                                        throw;

                                    // Only a COMException with that exact error code reaches here;
                                    // the adapter firewall is switched on and the loop retries.
                                    setFwAdapterOn();
                                }
                                catch
                                {
                                    throw;
                                }
                            }

                            return CurrentProfile;
                        }
                    }

                    /// <summary>
                    /// Constructing a WinFwMgr here reinitializes the shared static manager before
                    /// it is used.
                    /// </summary>
                    public NetFwTypeLib.INetFwProfile GetProfileByType(NetFwTypeLib.NET_FW_PROFILE_TYPE_ profileType)
                    {
                        new WinFwMgr();
                        return WinFwMgr.winfwmgr.LocalPolicy.GetProfileByType(profileType);
                    }
                }

            }
            #region private members
            /// <summary>
            /// Every WinFirewall gets its own wrapper, but its constructor resets the shared static
            /// handles.
            /// </summary>
            protected WinFwMgr winfwmng = new WinFwMgr();
            /// <summary>
            /// Snapshot of the rules that existed before the current Mode update, filled by backup.
            /// </summary>
            ArrayList backupRules = new ArrayList();
			/// <summary>
			/// Port mappings added during the current update, removed again by rollback.
			/// </summary>
			ArrayList rollbackRules = new ArrayList();
			/// <summary>
			/// Maps each PortMapping key to the COM rule object that backs it.
			/// </summary>
			Hashtable fwRulesMap = new Hashtable();
            #endregion // private members
		}
		#endregion
	}
}
