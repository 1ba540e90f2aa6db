/*
 * Reports fixed identity values for a remote SmarterMail server through the MailSrvProvider
 * overrides. It holds no state, and COM clients reach it only through its implemented interfaces,
 * since it exposes no class interface.
 */
using System;
using System.Runtime.InteropServices;

using MailMsgMigrMng;

namespace SmarterMailRemotemailsrvprovider
{
	/// <summary>
	/// Mail server provider for a remote SmarterMail server.
	/// </summary>
	[Guid("D02B93F9-FDE6-4669-B216-0BB8AECB6CEF")]
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class SmarterMailSrvProvider : MailSrvProvider
	{
		static SmarterMailSrvProvider()
		{
		}

		public SmarterMailSrvProvider() : base(0)
		{
		}

		#region MailSrvProvider Members

		public override string IdString
		{
			get
			{
				return "SmarterMail Remote";
			}
		}

		public override string DisplayName
		{
			get
			{
				// Returns Version, so changing Version also changes the displayed name.
				return Version;
			}
		}

		public override int Priotity
		{
			get
			{
				return 30;
			}
		}

		public override bool Installed
		{
			get
			{
				// Reported unconditionally, without checking anything on the local machine.
				return true;
			}
		}

		public override string Version
		{
			get
			{
				return "SmarterMail Remote";
			}
		}

		/// <summary>
		/// Empty because this provider creates no objects to release.
		/// </summary>
		public override void CloseObjects()
		{
		}

		#endregion
	}
}
