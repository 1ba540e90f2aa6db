/*
 * Holds one certificate entry: its name, its default flag, and the text of the certificate,
 * signing request, CA certificate and private key.
 */
using psadumpschema.Types;

namespace psadumpschema
{
	#region >> Certificate class <<

	/// <summary>
	/// Class for containing certificate related information
	/// </summary>
	public class Certificate
	{
		#region << Fields

		/// <summary>
		/// The id field has no PSAXml tag, unlike name and the other fields.
		/// </summary>
		public string	id;

		[PSAXml]
		public string	name;

		[PSAXml( "default" )]
		public CBoolean	Default;

		[PSAXmlElement( "certificate-data" )]
		public string	certificateData;

		[PSAXmlElement( "signing-request" )]
		public string	signingRequest;

		[PSAXmlElement( "ca-certificate" )]
		public string	caCertificate;

		[PSAXmlElement( "private-key" )]
		public string	privateKey;

		#endregion
	}

	#endregion
}
