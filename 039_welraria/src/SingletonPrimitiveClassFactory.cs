/*
 * Factory that answers GetObject(Type) for one requested type with a single lazily built instance
 * of its target type. Other types, and every other lookup, go through the base dispatch.
 */
using System;
using psainterfaces.Base;

namespace welraria
{
	/// <summary>
	/// Summary description for SingletonPrimitiveClassFactory.
	/// </summary>
	public class SingletonPrimitiveClassFactory : ClassFactory
	{
		protected string m_name;
		protected Type m_requestType;
		protected Type m_targer;
		protected ITransactionObject m_singleton;

		public SingletonPrimitiveClassFactory(ITransaction trans, string _name, Type _requestType, Type _targer):
			base(trans)
		{
			m_name = _name;
			m_requestType = _requestType;
			m_targer = _targer;
		}

		public override ITransactionObject GetObject(Type requiredType)
		{
			if (requiredType == m_requestType)
			{
				// The first call builds the instance with the transaction as its only constructor
				// argument; every later call returns that same object.
				if (m_singleton == null) return m_singleton = (ITransactionObject)Activator.CreateInstance(m_targer, new object[]{m_trans});
				else return m_singleton;
			}
			else return base.GetObject (requiredType);
		}
	}

}
