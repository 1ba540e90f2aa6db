/*
 * Address book data held as plain public fields and marked for XML mapping by the PSAXml and
 * PSAXmlElement tags. An Addressbook holds a single group and a single contact rather than lists.
 * A group holds a single member, and each member, group and contact is identified by a string id.
 */
using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Addressbook classes <<

	public class Addressbook
	{
		#region << Properties

		[PSAXmlElement("addressbook-group")]
		public AddressbookGroup addressbookGroup;

		[PSAXmlElement("addressbook-contact")]
		public AddressbookContact addressbookContact;

		#endregion
	}

	public class AddressbookGroup
	{
		#region << Properties

		[PSAXml]
		public string id;

		[PSAXmlElement("addressbook-member")]
		public AddressbookMember addressbookMember;

		#endregion
	}

	public class AddressbookMember
	{
		#region << Properties

		[PSAXml]
		public string id;	

		#endregion
	}

	public class AddressbookContact
	{
		#region << Properties

		[PSAXml]
		public string id;

		[PSAXml]
		public string name;

		[PSAXml]
		public string alias;

		/// <summary>
		/// Email is typed as CEmail, while every other contact field is a plain string.
		/// </summary>
		[PSAXml]
		public CEmail email;

		[PSAXml]
		public string title;

		[PSAXml]
		public string company;

		[PSAXml("home-phone")]
		public string homePhone;

		[PSAXml("work-phone")]
		public string workPhone;

		[PSAXml("mobile-phone")]
		public string mobilePhone;

		[PSAXml]
		public string fax;

		[PSAXml("home-address")]
		public string homeAddress;

		[PSAXml("work-address")]
		public string workAddress;

		[PSAXml]
		public string notes;

		#endregion
	}

	#endregion
}
