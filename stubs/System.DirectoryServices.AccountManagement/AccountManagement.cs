// Stand-in for System.DirectoryServices.AccountManagement on an Active Directory domain, which Mono
// lacks and this machine has no domain controller for. The domain is one XML file, named by the
// value Store of HKLM\SOFTWARE\Stand-ins\Active Directory (stubs/setup points it into var/):
// <domain name="DNS name"> holds <user> and <group> elements whose attributes are the directory's
// (sAMAccountName, cn, description, ...; password holds the SHA-256 of the password) and whose
// <member guid=""/> children name their members. A context binds with an enabled account of the
// domain and its password. Changes stay in memory until Save, Delete or CommitChanges writes the file.
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace System.DirectoryServices.AccountManagement
{
	public enum ContextType
	{
		Domain = 1,
	}

	public enum IdentityType
	{
		SamAccountName = 0,
	}

	public class PrincipalContext : IDisposable
	{
		readonly string file;
		internal readonly XmlDocument Store = new XmlDocument();

		/// <summary>
		/// Binds to the domain of this name: its store must exist and name it, and the login must be
		/// an enabled account of the domain with this password.
		/// </summary>
		public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Stand-ins\Active Directory"))
				file = key == null ? null : (string)key.GetValue("Store");
			if (file == null || !File.Exists(file))
				throw new InvalidOperationException("The server could not be contacted.");
			Store.Load(file);
			if (!string.Equals(Store.DocumentElement.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("The server could not be contacted.");
			XmlElement account = Find("user", userName);
			if (account == null || account.GetAttribute("enabled") != "true" || account.GetAttribute("password") != Hash(password))
				throw new AuthenticationException("The user name or password is incorrect.");
		}

		internal static string Hash(string password)
		{
			using (SHA256 sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""))).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>
		/// The account ("user", "group", or null for either) of this sAMAccountName, whatever its case.
		/// </summary>
		internal XmlElement Find(string kind, string samAccountName)
		{
			foreach (XmlElement entry in Store.DocumentElement.SelectNodes("user|group"))
				if ((kind == null || entry.Name == kind) && string.Equals(entry.GetAttribute("sAMAccountName"), samAccountName, StringComparison.OrdinalIgnoreCase))
					return entry;
			return null;
		}

		/// <summary>
		/// Writes the store. As in the directory, two accounts may not share a sAMAccountName, nor
		/// two objects of the container a CN.
		/// </summary>
		internal void Write()
		{
			var samAccountNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var cns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (XmlElement entry in Store.DocumentElement.SelectNodes("user|group"))
				if (!samAccountNames.Add(entry.GetAttribute("sAMAccountName")) || !cns.Add(entry.GetAttribute("cn")))
					throw new InvalidOperationException("The object already exists: " + entry.GetAttribute("sAMAccountName"));
			Store.Save(file);
		}

		public void Dispose()
		{
		}
	}

	public abstract class Principal : IDisposable
	{
		internal readonly PrincipalContext Context;
		internal readonly XmlElement Entry;

		internal Principal(PrincipalContext context, XmlElement entry)
		{
			Context = context;
			Entry = entry;
		}

		/// <summary>
		/// A new account of the context's container, written by Save.
		/// </summary>
		internal Principal(PrincipalContext context, string kind, string samAccountName)
			: this(context, context.Store.CreateElement(kind))
		{
			Entry.SetAttribute("guid", Guid.NewGuid().ToString());
			Entry.SetAttribute("cn", samAccountName);
			Entry.SetAttribute("sAMAccountName", samAccountName);
		}

		/// <summary>
		/// Null removes the attribute.
		/// </summary>
		internal void Set(string name, string value)
		{
			if (value == null)
				Entry.RemoveAttribute(name);
			else
				Entry.SetAttribute(name, value);
		}

		public string Description { set { Set("description", value); } }

		public string DisplayName { set { Set("displayName", value); } }

		public void Save()
		{
			if (Entry.ParentNode == null)
				Context.Store.DocumentElement.AppendChild(Entry);
			Context.Write();
		}

		/// <summary>
		/// Removes the account and its memberships.
		/// </summary>
		public void Delete()
		{
			foreach (XmlElement member in Context.Store.SelectNodes("//member[@guid='" + Entry.GetAttribute("guid") + "']"))
				member.ParentNode.RemoveChild(member);
			Entry.ParentNode.RemoveChild(Entry);
			Context.Write();
		}

		public object GetUnderlyingObject()
		{
			return new DirectoryEntry(Context, Entry);
		}

		public void Dispose()
		{
		}
	}

	public class UserPrincipal : Principal
	{
		UserPrincipal(PrincipalContext context, XmlElement entry) : base(context, entry)
		{
		}

		public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled)
			: base(context, "user", samAccountName)
		{
			SetPassword(password);
			Enabled = enabled;
		}

		public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			XmlElement entry = context.Find("user", identityValue);
			return entry == null ? null : new UserPrincipal(context, entry);
		}

		public string HomeDirectory { set { Set("homeDirectory", value); } }

		public bool UserCannotChangePassword { set { Set("userCannotChangePassword", XmlConvert.ToString(value)); } }

		public bool PasswordNeverExpires { set { Set("passwordNeverExpires", XmlConvert.ToString(value)); } }

		public bool Enabled { set { Set("enabled", XmlConvert.ToString(value)); } }

		public void SetPassword(string newPassword)
		{
			Set("password", PrincipalContext.Hash(newPassword));
		}
	}

	public class GroupPrincipal : Principal
	{
		GroupPrincipal(PrincipalContext context, XmlElement entry) : base(context, entry)
		{
		}

		public GroupPrincipal(PrincipalContext context, string samAccountName) : base(context, "group", samAccountName)
		{
		}

		public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			XmlElement entry = context.Find("group", identityValue);
			return entry == null ? null : new GroupPrincipal(context, entry);
		}

		public PrincipalCollection Members { get { return new PrincipalCollection(Entry); } }
	}

	/// <summary>
	/// The members of a group: member elements of its entry naming each member's guid, so that a
	/// renamed member stays one.
	/// </summary>
	public class PrincipalCollection
	{
		readonly XmlElement group;

		internal PrincipalCollection(XmlElement group)
		{
			this.group = group;
		}

		/// <summary>
		/// The member element of the account of this name, or null; an unknown account throws.
		/// </summary>
		XmlElement Member(PrincipalContext context, string identityValue, out string guid)
		{
			XmlElement account = context.Find(null, identityValue);
			if (account == null)
				throw new InvalidOperationException("No principal matching the specified parameters was found: " + identityValue);
			guid = account.GetAttribute("guid");
			return (XmlElement)group.SelectSingleNode("member[@guid='" + guid + "']");
		}

		public bool Contains(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			return Member(context, identityValue, out _) != null;
		}

		public void Add(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			if (Member(context, identityValue, out string guid) != null)
				throw new InvalidOperationException("The principal already occurs in the collection.");
			XmlElement member = group.OwnerDocument.CreateElement("member");
			member.SetAttribute("guid", guid);
			group.AppendChild(member);
		}

		public bool Remove(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			XmlElement member = Member(context, identityValue, out _);
			if (member != null)
				group.RemoveChild(member);
			return member != null;
		}
	}
}
