// Stand-in for System.DirectoryServices.DirectoryEntry as the stand-in principals hand it out
// (GetUnderlyingObject): the directory object of an account in the XML store of
// AccountManagement.cs. It lives in this assembly, so that Mono's own System.DirectoryServices,
// whose InvokeSet and NativeObject are not implemented, stays untouched.
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml;

namespace System.DirectoryServices
{
	public class DirectoryEntry : IDisposable
	{
		readonly PrincipalContext context;
		readonly XmlElement entry;

		internal DirectoryEntry(PrincipalContext context, XmlElement entry)
		{
			this.context = context;
			this.entry = entry;
		}

		public void InvokeSet(string propertyName, params object[] args)
		{
			entry.SetAttribute(propertyName, Convert.ToString(args[0]));
		}

		public void CommitChanges()
		{
			context.Write();
		}

		/// <summary>
		/// Takes the new relative name ("CN=name"); the object stays in its container.
		/// </summary>
		public void Rename(string newName)
		{
			entry.SetAttribute("cn", newName.Substring(newName.IndexOf('=') + 1));
		}

		/// <summary>
		/// The ADSI object of the account; it answers the Remote Desktop user extension.
		/// </summary>
		public object NativeObject
		{
			get { return new TerminalServicesUser(entry).GetTransparentProxy(); }
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The Remote Desktop (terminal services) extension of a user's ADSI object. The caller declares
	/// its interface IADsTSUserEx itself, so this proxy answers a cast to any interface of that GUID,
	/// and keeps AllowLogon in the user's entry until it is written. A user on whom it was never set
	/// has no value: reading it fails with E_ADS_PROPERTY_NOT_FOUND.
	/// </summary>
	class TerminalServicesUser : RealProxy, IRemotingTypeInfo
	{
		static readonly Guid IADsTSUserEx = new Guid("C4930E79-2989-4462-8A60-2FCF2F2955EF");
		const int E_ADS_PROPERTY_NOT_FOUND = unchecked((int)0x8000500D);
		readonly XmlElement entry;

		public TerminalServicesUser(XmlElement entry) : base(typeof(MarshalByRefObject))
		{
			this.entry = entry;
		}

		public string TypeName { get; set; }

		public bool CanCastTo(Type fromType, object o)
		{
			return fromType.GUID == IADsTSUserEx;
		}

		public override IMessage Invoke(IMessage msg)
		{
			var call = (IMethodCallMessage)msg;
			object result = null;
			if (call.MethodName == "set_AllowLogon")
				entry.SetAttribute("allowLogon", call.Args[0].ToString());
			else if (call.MethodName == "get_AllowLogon" && entry.HasAttribute("allowLogon"))
				result = int.Parse(entry.GetAttribute("allowLogon"));
			else
				return new ReturnMessage(new COMException("The directory property cannot be found in the cache.", E_ADS_PROPERTY_NOT_FOUND), call);
			return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
		}
	}
}
