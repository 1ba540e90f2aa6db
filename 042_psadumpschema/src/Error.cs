/*
 * Defines a base exception for this schema code and a not-found subtype. Both only pass the
 * message on to Exception.
 */
using System;

namespace psadumpschema
{
	#region >> Exceptions <<

	class PSADumpSchemaException : Exception
	{
		#region << Methods

		public PSADumpSchemaException( string message )
			: base( message )
		{ }

		#endregion
	}

	class ObjectNotFoundException : PSADumpSchemaException
	{
		#region << Methods

		public ObjectNotFoundException( string message )
			: base( message )
		{ }

		#endregion
	}

	#endregion
}
