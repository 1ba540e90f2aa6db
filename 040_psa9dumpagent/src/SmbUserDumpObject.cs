/*
 * Fills a User object, which already carries a login name, from the database in a fixed order: the
 * main user row, then the file-sharing account id, assigned application ids and subscription
 * domain name. The first query must run first because it sets the user id used by the later
 * queries and creates the limits and properties objects the later steps write into. A missing user
 * row raises an exception and stops the dump of that user. In secure-password mode the password is
 * finally re-marked as internally encrypted.
 */
using System;
using System.Collections.Generic;
using PsaFactory;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using ixvarel;


namespace psa9dumpagent
{

	//-------------------------------------------------------------------------------------
	class SmbUserDumpObject : PSADumpObject
	{
		/// <summary>
		/// The object being filled in; it is supplied by the caller and changed in place.
		/// </summary>
		User m_user;

		public SmbUserDumpObject(Psa9DumpAgent dumpAgent, object owner, User user) :
			base(dumpAgent, owner)
		{
			m_user = user;
		}

		/// <summary>
		/// The joins with mail and domains are LEFT joins, so a user without a mailbox still
		/// returns one row with empty mail columns; only the first row is read.
		/// </summary>
		public override void dump()
		{
			using (var userRs = DumpEnv.db.query(
					@"SELECT smb_users.id, smb_users.password, smb_users.contactName, smb_users.email, smb_users.creationDate, smb_users.uuid,
smb_users.isLocked, smb_users.isBuiltIn, smb_roles.name, smb_users.companyName, smb_users.phone, smb_users.fax, smb_users.address, smb_users.city,
smb_users.state, smb_users.zip, smb_users.country, smb_users.isDomainAdmin, smb_users.externalId, mail.id AS mailId, mail.mail_name AS mailName,
domains.displayName AS domainName
FROM smb_users
INNER JOIN smb_roles ON smb_users.roleId = smb_roles.id
LEFT JOIN mail ON smb_users.id = mail.userId
LEFT JOIN domains ON mail.dom_id = domains.id
WHERE smb_users.login = '?'", m_user.name)
					 )
			{
				if (!userRs.next())
				{
					throw new BUException(String.Format("User {0} not found", m_user.name));
				}

				// Must run before the lines below, which write into the limits and properties
				// objects it creates.
				dumpUserCommonInfo(userRs);
				// The column is parsed as an integer; only 1 means domain administrator, any other
				// number means not.
				int isDomainAdmin = int.Parse(userRs["isDomainAdmin"]);
				m_user.isDomainAdmin = new CBoolean(isDomainAdmin == 1);
				// An empty mailId means no mailbox row was joined, so the user's address lives
				// outside the server.
				if (string.IsNullOrEmpty(userRs["mailId"]))
				{
					m_user.externalEmail = new CBoolean(true);
				}

				if (!string.IsNullOrEmpty(userRs["externalId"]))
				{
					m_user.externalId = userRs["externalId"];
				}

				// Contacts are read from the same row, so the record set must still be open here.
				dumpUserContacts(userRs);
			}

			using (var rs = DumpEnv.db.query(
				@"SELECT smb_servicePermissionAccounts.externalId FROM smb_servicePermissionAccounts
INNER JOIN smb_servicePermissions ON smb_servicePermissionAccounts.servicePermissionId = smb_servicePermissions.id
INNER JOIN smb_serviceProviders ON smb_serviceProviders.id = smb_servicePermissions.serviceProviderId
WHERE smb_serviceProviders.classname ='Smb_Service_Provider_FileSharing' AND smb_servicePermissions.permissionCode='sharing' AND smb_servicePermissionAccounts.userId = ?", m_user.id))
			{
				// Only the first matching file-sharing account is used; its id is kept only when
				// non-empty.
				if (rs.next())
				{
					if (!string.IsNullOrEmpty(rs["externalId"]))
					{
						m_user.fileSharingId = rs["externalId"];
					}
				}
			}

			using (var rs = DumpEnv.db.query(
					@"SELECT smb_serviceInstances.externalId FROM smb_serviceInstances
INNER JOIN smb_servicePermissions ON smb_serviceInstances.id = smb_servicePermissions.serviceInstanceId
INNER JOIN smb_userServicePermissions ON smb_userServicePermissions.servicePermissionId = smb_servicePermissions.id
WHERE smb_userServicePermissions.userId = ?", m_user.id
					 )
			)
			{
				while (rs.next())
				{
					// Each matching service instance adds one external id, so a user with three
					// permitted instances gets three entries.
					m_user.limitsAndPermissions.assignedApplication.Add(rs["externalId"]);
				}
			}
			using (var rs = DumpEnv.db.query(
				@"SELECT domains.displayName, smb_users.subscriptionDomainId FROM smb_users LEFT OUTER JOIN domains ON smb_users.subscriptionDomainId = domains.id WHERE smb_users.id = ?", m_user.id
				))
			{
				if (rs.next())
				{
					// A joined domain gives its display name. With no joined domain but a non-zero
					// subscriptionDomainId the domain no longer exists, so the marker "removed" is
					// stored; "0" means no subscription and leaves the name unset.
					if (!string.IsNullOrEmpty(rs["displayName"]))
					{
						m_user.subscriptionName = rs["displayName"];
					}
					else if (rs["subscriptionDomainId"] != "0")
					{
						m_user.subscriptionName = "removed";
					}
				}
			}

			// Secure user passwords.
			if (DumpAgent.DumpEnv.IsSecurePasswords)
			{
				// Drops the base64 encoding set in dumpUserCommonInfo and marks the stored value
				// as internally encrypted instead of plain.
				m_user.properties.password.encoding = null;
				m_user.properties.password.type = new PasswordTypeEntity(PasswordType.pcs_internal);
			}
		}

		void dumpUserCommonInfo(PSASQLRecordSet userRs)
		{
			m_user.id = userRs["id"];
			m_user.guid = userRs["uuid"];
			m_user.contact = userRs["contactName"];
			m_user.email = (!string.IsNullOrEmpty(userRs["mailName"]) && !string.IsNullOrEmpty(userRs["domainName"]))
				? String.Format("{0}@{1}", userRs["mailName"], userRs["domainName"])
				: userRs["email"];
			// The creation date column is converted with the SMB-specific string parser before
			// being wrapped.
			m_user.crDate = new CDate(CDate.DateTimeFromSmbString(userRs["creationDate"]));
			m_user.isBuiltIn = new CBoolean(userRs.getInt32("isBuiltIn") == 1);
			m_user.limitsAndPermissions =
				new UserLimitsAndPermissions
					{
						roleRef = userRs["name"]
					};


			// The password column is stored as received and labelled plain text in base64
			// encoding; the dump method may relabel it afterwards.
			m_user.properties =
				new UserProperties
					{
						password =
							new Password(userRs["password"])
								{
									type = new PasswordTypeEntity(PasswordType.plain),
									encoding = new EncodingEntity(Encoding.base64)
								},
						status = new Status()
					};

			// 0 means unlocked and yields an enabled status; any other number records the user as
			// disabled by the admin.
			int isLocked = int.Parse(userRs["isLocked"]);
			if (isLocked == 0)
			{
				m_user.properties.status.enabled = new DumpObject();
			}
			else
			{
				m_user.properties.status.disabledBy = new List<DisabledBy>
				{
					new DisabledBy
						{
							name = new DisabledByNameEntity(DisabledByName.admin)
						}
				};
			}
		}

		/// <summary>
		/// Only non-empty columns become contact entries, added in a fixed order from organization
		/// to country.
		/// </summary>
		void dumpUserContacts(PSASQLRecordSet userRs)
		{
			List<PInfo> contacts = new List<PInfo>();

			if (!string.IsNullOrEmpty(userRs["companyName"]))
				contacts.Add(new PInfo(PInfoName.organization, userRs["companyName"]));

			if (!string.IsNullOrEmpty(userRs["phone"]))
				contacts.Add(new PInfo(PInfoName.phone, userRs["phone"]));

			if (!string.IsNullOrEmpty(userRs["fax"]))
				contacts.Add(new PInfo(PInfoName.fax, userRs["fax"]));

			if (!string.IsNullOrEmpty(userRs["address"]))
				contacts.Add(new PInfo(PInfoName.address, userRs["address"]));

			if (!string.IsNullOrEmpty(userRs["city"]))
				contacts.Add(new PInfo(PInfoName.city, userRs["city"]));

			if (!string.IsNullOrEmpty(userRs["state"]))
				contacts.Add(new PInfo(PInfoName.state, userRs["state"]));

			if (!string.IsNullOrEmpty(userRs["zip"]))
				contacts.Add(new PInfo(PInfoName.zip, userRs["zip"]));

			if (!string.IsNullOrEmpty(userRs["country"]))
				contacts.Add(new PInfo(PInfoName.country, userRs["country"]));

			// The previous contact list is replaced, and may become empty when every column is
			// empty.
			m_user.pinfos = contacts;
		}
	}
}
