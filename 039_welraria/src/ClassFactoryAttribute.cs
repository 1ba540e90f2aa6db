/*
 * Attribute for a class that names it, the Type it is requested by, and whether a single shared
 * instance is wanted. A class may carry it several times, and the two-argument form sets singleton
 * to false.
 */
using System;
using psacommon;

namespace welraria
{
	/// <summary>
	/// Summary description for ClassFactoryAttribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
	public class ClassFactoryAttribute : System.Attribute
	{
		public string name;
		public Type requestType;
		public bool singleton;
		public ClassFactoryAttribute(string _name, Type _requestType, bool _singleton)
		{
			name = _name;
			requestType = _requestType;
			singleton = _singleton;
		}

		public ClassFactoryAttribute(string _name, Type _requestType):this(_name, _requestType, false) {}

	}

}
