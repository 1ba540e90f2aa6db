/*
 * Factory that builds instances of a single target type whenever the requested name matches its
 * own name, and otherwise hands the request to any sub-factories registered on it.
 */
using System;
using psainterfaces.Base;

namespace welraria
{
	/// <summary>
	/// Summary description for PrimitiveClassFactory.
	/// </summary>
	public class PrimitiveClassFactory : ClassFactory
	{
		protected string m_name;
		protected Type m_requestType;
		protected Type m_targer;

		public PrimitiveClassFactory(ITransaction trans, string _name, Type _requestType, Type _targer):
			base(trans)
		{
			m_name = _name;
			m_requestType = _requestType;
			m_targer = _targer;
		}

		public override ITransactionObject CreateObject(string name, object[] parameters)
		{
			if (name == m_name)
			{
				// Activator picks the target constructor that matches the given arguments; a
				// missing match or a target that is not an ITransactionObject makes this throw.
				return (ITransactionObject)Activator.CreateInstance(m_targer, parameters);
			}
			return base.CreateObject(name, parameters);
		}

		public override ITransactionObject CreateObject(string name)
		{
			if (name == m_name)
			{
				// Without parameters, the owning transaction is passed as the only argument, so
				// the target needs a constructor that accepts it.
				return (ITransactionObject)Activator.CreateInstance(m_targer, new object[]{m_trans});
			}
			return base.CreateObject(name);
		}
	}

}
