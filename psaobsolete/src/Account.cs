using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace psaobsolete
{
	/// <summary>
	/// A Windows account (user or group) by its security identifier: SID points to its binary
	/// form in unmanaged memory, as the LSA and NetApi functions take it.
	/// </summary>
	public class Account
	{
		public enum Wellknown
		{
			LocalSystem,
			Admins,
			Admin,
			Users,
			Everyone,
			NetworkService
		}

		// The identifiers of the well-known accounts, in the order of Wellknown: a SID, or the
		// name of the local administrator, whose SID is the machine's.
		static readonly string[] wellknownIdentifiers = { "S-1-5-18", "S-1-5-32-544", "Administrator", "S-1-5-32-545", "S-1-1-0", "S-1-5-20" };

		protected IntPtr SID = IntPtr.Zero;

		protected Account()
		{
		}

		public Account(Wellknown type)
			: this(wellknownIdentifiers[(int)type], type == Wellknown.Admin)
		{
		}

		/// <param name="identifier">the account's name when name is true, else its SID (S-1-…)</param>
		public Account(string identifier, bool name)
		{
			SecurityIdentifier sid = name ? (SecurityIdentifier)new NTAccount(identifier).Translate(typeof(SecurityIdentifier)) : new SecurityIdentifier(identifier);
			byte[] binary = new byte[sid.BinaryLength];
			sid.GetBinaryForm(binary, 0);
			SID = Marshal.AllocHGlobal(binary.Length);
			Marshal.Copy(binary, 0, SID, binary.Length);
		}
	}
}
