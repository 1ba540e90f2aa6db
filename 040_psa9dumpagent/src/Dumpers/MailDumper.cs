/*
 * Builds the mail part of a dump for one domain. Each mail row becomes a MailUser with its
 * password, quota, virus and spam settings, aliases, forwarding, autoresponder and
 * outgoing-message parameters. While users are built, autoresponder attachment paths listed by the
 * mailmng utility are collected per user. After all rows are read, and only outside
 * configuration-only dumps, those files are copied into a temporary tree and added as one content
 * item that each such user references by mail name. Mailbox content goes to the agent's
 * MailContentSaver, which must exist before users with enabled mailboxes are dumped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using welratix.idna;

namespace psa9dumpagent.Dumpers
{
	internal sealed class MailDumper : Dumper
	{
		public const string PARAM_ANTIVIR_INCOMING = "antivir_incoming";
		public const string PARAM_ANTIVIR_OUTGOING = "antivir_outgoing";

		private readonly Site m_domain;
		/// <summary>
		/// Maps each user that has attachments to full source paths; filled by
		/// dumpMailNameAutoResponderAttaches, read by dumpAutorespondersContent, and never cleared,
		/// so it spans every DumpMailUsers call on this instance.
		/// </summary>
		private readonly Dictionary<MailUser, string[]> m_autorespondersAttachments = new Dictionary<MailUser, string[]>();

		public MailDumper(Psa9DumpAgent dumpAgent, Site domain)
			: base(dumpAgent)
		{
			m_domain = domain;
		}

		public List<MailUser> DumpMailUsers(Mailsystem mailsys, Cid saContentCid)
		{
			List<psadumpschema.MailUser> mailusers = new List<psadumpschema.MailUser>();

			using (PSASQLRecordSet rs = Db.query("select * from `mail` where `dom_id` = ?", m_domain.id))
			{
				while (rs.next())
				{
					try
					{
						// The mn_param rows become a name-to-value map, where a repeated name
						// keeps the last value; it feeds the virus filter and the outgoing-message
						// settings.
						Dictionary<string, string> mailParams = new Dictionary<string, string>();
						using (PSASQLRecordSet rs2 = Db.query("SELECT `param`, `val` FROM `mn_param` WHERE mn_id = ?", rs["id"]))
						{
							while (rs2.next())
							{
								mailParams[rs2[0]] = rs2[1];
							}
						}

						// A user that throws anywhere in its build is left out of the list, with a
						// warning and a full debug trace.
						mailusers.Add(dumpMailUser(saContentCid, rs, mailParams));
					}
					catch (Exception e)
					{
						DumpEnv.addWarning(String.Format("Cannot dump mail user '{0}'@{1}", rs["mail_name"], m_domain.name), e.Message);
						DumpEnv.addDebug(String.Format("Cannot dump mail user '{0}'@{1}", rs["mail_name"], m_domain.name), e.ToString());
					}
				}
			}

			// Runs after the loop so the attachments of all users go into a single content item.
			if (!DumpEnv.ConfigurationOnly)
			{
				dumpAutorespondersContent(mailsys);
			}
			return mailusers;
		}


		public void DumpMailUserReference(psadumpschema.MailUser mailuser)
		{
			try
			{
				DumpEnv.addDebug("User " + mailuser.name);
				using (PSASQLRecordSet rs = Db.query("SELECT uuid, login, email, isLocked FROM smb_users INNER JOIN mail ON mail.userId = smb_users.id where mail.id = ?", mailuser.id))
				{
					if (rs.next())
					{
						mailuser.userGuid = rs["uuid"];
						string mailAddress =  mailuser.name + "@" + m_domain.name;
		
						if (rs.getInt32("isLocked") == 0 && rs["login"] == mailAddress
							&& rs["email"] == mailAddress)
						{
							mailuser.cpAccessDefault = new CBoolean("true");
						}
					}

				}

			}
			catch (Exception e)
			{
				DumpEnv.addWarning(String.Format("Unable dump user referenced by mailuser {0}", mailuser.name), e.Message);
			}
			
		}
		private void dumpAutorespondersContent(Mailsystem mailSystem)
		{
				// With no collected attachments, no temporary directory is created.
				if (m_autorespondersAttachments.Count == 0)
				{
					DumpEnv.addDebug("There is no autoresponders content. Skipping dump of autoresponders content.");
					return;
				}

				string tempDirname = CommonEnv.GetTempDirName("md-darc-dump");
				Directory.CreateDirectory(tempDirname);
				try
				{
					foreach (KeyValuePair<MailUser, string[]> responder in m_autorespondersAttachments)
					{
						string mailName = responder.Key.name;
						string responderTempDir = Path.Combine(tempDirname, mailName);
						Directory.CreateDirectory(responderTempDir);

						foreach (string attach in responder.Value)
						{
							DumpEnv.addDebug(String.Format("Processing attachment file {0} for mailname {1}", attach, mailName));
							// Files land under tempDir/mailName/fileName; File.Copy does not
							// overwrite, so two attachments of one user with the same file name
							// throw and the whole step falls to the catch below.
							File.Copy(attach, Path.Combine(responderTempDir, Path.GetFileName(attach)));
						}
					}

					// One content item covers the whole temporary tree; each user then gets a
					// reference to its own mail-name subdirectory inside it.
					Cid content = m_contentBuilder.AddDirectoryToContent(mailSystem, CidType.file, tempDirname, m_domain, "attaches");
					foreach (KeyValuePair<MailUser, string[]> responder in m_autorespondersAttachments)
					{
						string mailName = responder.Key.name;
						m_contentBuilder.AddCidToObjectContent(responder.Key.preferences.autoresponders, content.GetRefCid(CidType.file, mailName));
					}
				}
				catch (Exception e)
				{
					DumpEnv.onError(String.Format("Cannot dump autoresponder attachments"), e);
				}
				finally
				{
					// The temporary tree is removed whether or not packing succeeded, and a failed
					// delete is ignored.
					try
					{
						Directory.Delete(tempDirname, true);
					}
					catch (Exception e)
					{
						DumpEnv.ignoreException(e);
					}
				}
			
		}

		/// <summary>
		/// Order matters here: preferences must exist before the filters, aliases and
		/// autoresponders are set, and the mailbox check relies on the postbox value parsed above.
		/// </summary>
		private MailUser dumpMailUser(Cid saContentCid, PSASQLRecordSet rs, Dictionary<string, string> mailParams)
		{
			string mailUserId = rs["id"];
			string mname = rs["mail_name"];
			string accountId = rs["account_id"];

			DumpEnv.addDebug(String.Format("Dump mail user '{0}'@'{1}", mname, m_domain.name));
			psadumpschema.MailUser mailUser = new psadumpschema.MailUser(mailUserId, mname, null);

			mailUser.properties = new MailUserProperties();
			mailUser.properties.password = DumpAgent.DumpersFactory.PasswordDumper.CreateAccountPassword(accountId);

			string quota = rs["mbox_quota"];
			if (!String.IsNullOrEmpty(quota))
				mailUser.mailboxQuota = quota;

			DumpEnv.addDebug("Dump mail user preferences");
			mailUser.preferences = new MailUserPreferences();
			mailUser.preferences.virusfilter = DumpAgent.DumpersFactory.VirusFilterDumper.GetMailUserFilter(mailParams);

			DumpEnv.addDebug("Dump mail user spam settings");
			string email = String.Format("{0}@{1}", mname, m_domain.name);
			// The spam settings are looked up by the plain address, and the same address names
			// this user's entry in the shared spam content when saContentCid is given.
			mailUser.preferences.spamassassin = DumpAgent.DumpersFactory.SpamassassinDumper.GetSpamassassinSettings(email);
			if (saContentCid != null)
				DumpAgent.CreateContentBuilder().AddCidToObjectContent(mailUser.preferences.spamassassin,
				                                                       saContentCid.GetRefCid(CidType.license, email));

			string mailbox = rs["postbox"];
			if (!String.IsNullOrEmpty(mailbox))
			{
				mailUser.preferences.mailbox = new MailBox();
				mailUser.preferences.mailbox.enabled = new CBoolean(mailbox, true);
			}

			// fill aliases
			List<string> aliases = new List<string>();
			using (PSASQLRecordSet rs2 = Db.query("SELECT `alias` FROM `mail_aliases` WHERE `mn_id` = ?", mailUserId))
			{
				while (rs2.next())
				{
					aliases.Add(rs2[0]);
				}
			}
			if (aliases.Count > 0)
				mailUser.preferences.@alias = aliases;

			dumpMailGroup(rs, mailUser);

			if (!DumpEnv.ConfigurationOnly && mailUser.preferences.mailbox != null
				&& mailUser.preferences.mailbox.enabled != null && mailUser.preferences.mailbox.enabled.Value)
			{
				DumpEnv.addDebug("Dump mail box content");

				// Only enabled mailboxes outside configuration-only dumps get here; the password
				// text and the ASCII (IDNA) form of the domain are handed to the content saver.
				dumpMailBoxContent(mailUser.preferences.mailbox, mname, ((TextTypeEntity) mailUser.properties.password).Value,
				                   Idn.ToAscii(m_domain.name));
			}

			dumpAutoresponders(mailUser);

			// The description is always set, even when the column is empty.
			mailUser.preferences.descriptions = new Descriptions {description = new List<Description>{new Description(rs["description"]) }};

			List<NameValueElement> NoElements = new List<NameValueElement>();
			foreach (string parName in mailParams.Keys)
			{
				// Only parameters with this prefix are copied, keeping their full names.
				if (parName.StartsWith("outgoing_messages_"))
				{
					NoElements.Add(new NameValueElement(parName, mailParams[parName]));
				}
			}
			if (NoElements.Count > 0)
				mailUser.preferences.outgoingMessages = NoElements;

			return mailUser;
		}

		private void dumpMailBoxContent(MailBox mailBox, string mailName, string password, string domainName)
		{
			// Without a saver the exception aborts this user, which DumpMailUsers then reports and
			// skips.
			if (DumpAgent.MailContentSaver == null)
			{
				throw new BUException("Call BeginMailNamesDump at first!");
			}
			DumpAgent.MailContentSaver.AddMailName(domainName, mailName, password, mailBox);
		}


		private void dumpAutoresponders(MailUser mailUser)
		{
			DumpEnv.addDebug("Dump mail user autoresponders");
			// Created before the attachment listing, which writes its attach list into this
			// object.
			mailUser.preferences.autoresponders = new MailAutoresponders();

			dumpMailNameAutoResponderAttaches(mailUser);

			// dump autoresponder
			using (PSASQLRecordSet rs = Db.query("SELECT * from `mail_resp` WHERE `mn_id` = ?", mailUser.id))
			{
				// Only the first mail_resp row is used; a failure drops the autoresponder but
				// keeps the attachment list already set.
				if (rs.next())
				{
					try
					{
						MailAutoresponder autoRespModel = dumpAutoresponder(rs);

						// dumpAutoresponder marks HTML with a short flag that is widened to the
						// MIME type here.
						if (autoRespModel.contentType == "html")
							autoRespModel.contentType = "text/html";

						mailUser.preferences.autoresponders.autoresponder =
							new List<MailAutoresponder> {autoRespModel};
					}
					catch (Exception e)
					{
						DumpEnv.addWarning("Cannot backup autoresponder", e.Message);
					}
				}
			}
		}

		private MailAutoresponder dumpAutoresponder(PSASQLRecordSet respRs)
		{
			// resp_on and ishtml are compared case-insensitively with True, so true or TRUE match;
			// any other value, empty included, means off or plain text.
			MailAutoresponder resp = new MailAutoresponder();

			// autoresponder status
			if (String.Compare(respRs["resp_on"], true.ToString(), true) == 0)
				resp.status = new OnOffStatusTypeEntity(OnOffStatusType.on);
			else
				resp.status = new OnOffStatusTypeEntity(OnOffStatusType.off);

			if (String.Compare(respRs["ishtml"], true.ToString(), true) == 0)
				resp.contentType = "html";

			// autoresponder limits
			dumpAutoresponderLimits(respRs, resp);

			// subject
			string subject = respRs["subject"];
			// Subject and text are stored as Base64 of their UTF-8 bytes; an empty text still
			// gives an empty text element, while an empty subject leaves subject unset.
			if (!string.IsNullOrEmpty(subject))
				resp.subject = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(subject));

			// text
			string text = respRs["text"];
			if (!string.IsNullOrEmpty(text))
				resp.text = new MailAutoresponderText(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text)));
			else
				resp.text = new MailAutoresponderText(String.Empty);

			string respId = respRs["id"];

			// dump redirect
			List<string> redirects = new List<string>();

			using (PSASQLRecordSet rsRedir = Db.query("SELECT `address` FROM `resp_forward` WHERE `rn_id` = ?", respId))
			{
				while (rsRedir.next())
				{
					redirects.Add(rsRedir[0]);
				}
			}

			if (redirects.Count > 0)
			{
				resp.redirect = String.Join(",", redirects.ToArray());
			}

			// dump attaches
			List<MailAutoresponderAttach> attaches = new List<MailAutoresponderAttach>();
			using (PSASQLRecordSet rsAttaches = Db.query("SELECT `filename` FROM `resp_attach` WHERE `rn_id` = ?", respId))
			{
				while (rsAttaches.next())
				{
					MailAutoresponderAttach attach = new MailAutoresponderAttach();
					attach.file = rsAttaches[0];
					attaches.Add(attach);
				}
			}

			if (attaches.Count > 0)
				resp.attach = attaches;

			return resp;
		}

		private void dumpAutoresponderLimits(PSASQLRecordSet respRs, MailAutoresponder responder)
		{
			// The list is always created and gets one max_messages_per_day entry only when
			// ans_freq is non-empty.
			responder.autoresponderLimit = new List<MailAutoresponderLimit>();

			string ansFreq = respRs["ans_freq"];
			if (!string.IsNullOrEmpty(ansFreq))
			{
				MailAutoresponderLimit limit = new MailAutoresponderLimit(ansFreq);
				limit.name = new MailAutoresponderLimitNameEntity(MailAutoresponderLimitName.max_messages_per_day);
				responder.autoresponderLimit.Add(limit);
			}
		}

		private void dumpMailGroup(PSASQLRecordSet rs, MailUser mailUser)
		{
			// The forwarding list below is set only when redirect addresses exist.
			mailUser.forwardingEnabled = new CBoolean(rs["mail_group"], false);

			List<string> groupMembers = getMailGroupMembers(mailUser);

			if (groupMembers != null && groupMembers.Count > 0)
				mailUser.preferences.forwarding = groupMembers;
		}

		private List<string> getMailGroupMembers(MailUser mailUser)
		{
			List<string> members = new List<string>();

			using (PSASQLRecordSet rs2 = Db.query("SELECT `address` FROM `mail_redir` WHERE `mn_id` = ?", mailUser.id))
			{
				while (rs2.next())
				{
					members.Add(rs2[0]);
				}
			}

			return members;
		}

		private void dumpMailNameAutoResponderAttaches(MailUser mailUser)
		{
			if (mailUser == null)
				throw new ArgumentNullException("mailUser");

			try
			{
				// mailmng prints one attachment path per line, and empty lines are skipped; full
				// paths are kept for copying, and only file names go into the schema.
				string[] samples =
					DumpEnv.execUtil("mailmng", String.Format("--list-attachments --domain-name={0} --mailname={1}", Idn.ToAscii(m_domain.name), mailUser.name));
			
				List<string> attaches = new List<string>();
				List<MailAutoresponderAttach> respAttaches = new List<MailAutoresponderAttach>();

				foreach (string sample in samples)
				{
					if (!string.IsNullOrEmpty(sample))
					{
						DumpEnv.addDebug("Attach found " + sample);
						attaches.Add(sample);
						MailAutoresponderAttach respAttach = new MailAutoresponderAttach();
						respAttach.file = Path.GetFileName(sample);
						respAttaches.Add(respAttach);
					}
				}

				// Users without attachments get no map entry, so dumpAutorespondersContent does
				// not touch them.
				if (respAttaches.Count == 0)
					return;

				m_autorespondersAttachments[mailUser] = attaches.ToArray();
				mailUser.preferences.autoresponders.attach = respAttaches;
			}
			catch (Exception e)
			{
				// A failed listing only logs a debug trace, and the user is dumped without
				// autoresponder attachments.
				DumpEnv.addDebug(String.Format("Unable list autoresponder attaches for mail name '{0}@{1}'", mailUser.name,  m_domain.name), e.ToString());
			}
		}
	}
}
