/*
 * Routes object lookups to sub-factories, keeping two registries: one keyed by name for
 * CreateObject and one keyed by Type for GetObject and GetObjects. Each key maps to an ArrayList
 * of factories that are tried in the order they were added, and the first non-null answer wins. A
 * key that was never registered, or whose factories all return null, gives null. Add and Remove
 * change both registries together, and the transaction is kept for subclasses that construct
 * objects.
 */
using System;
using System.Collections;
using psainterfaces.Base;

namespace welraria
{
	/// <summary>
	/// Summary description for ClassFactory.
	/// </summary>
	public class ClassFactory : IClassFactory
	{
		protected ITransaction m_trans;
		/// <summary>
		/// Values are ArrayLists of IClassFactory, so one name or type can be served by several
		/// factories.
		/// </summary>
		protected Hashtable m_ClassFactoryByName = new Hashtable();
		protected Hashtable m_ClassFactoryByType = new Hashtable();

		public ClassFactory(ITransaction trans)
		{
			m_trans = trans;
		}

		#region IClassFactory Members

		public virtual ITransactionObject[] GetObjects(Type requiredType, QueryCondition[] condition)
		{
			// Unknown types return null at once rather than throwing on the Hashtable lookup.
			if (!m_ClassFactoryByType.ContainsKey(requiredType)) return null;
			// Each factory is asked with the same arguments, so a later factory answers only when
			// every earlier one returns null.
			foreach(IClassFactory cf in (ArrayList)m_ClassFactoryByType[requiredType])
			{
				ITransactionObject[] objs = cf.GetObjects(requiredType, condition);
				if (objs != null) return objs;
			}
			return null;
		}
		public virtual ITransactionObject[] GetObjects(Type requiredType, string fieldName, object val, CompareOperator compareOperator)
		{
			if (!m_ClassFactoryByType.ContainsKey(requiredType)) return null;
			foreach(IClassFactory cf in (ArrayList)m_ClassFactoryByType[requiredType])
			{
				ITransactionObject[] objs = cf.GetObjects(requiredType, fieldName, val, compareOperator);
				if (objs != null) return objs;
			}
			return null;
		}
		/// <summary>
		/// Equality is the default comparison for the field-value form.
		/// </summary>
		public virtual ITransactionObject[] GetObjects(Type requiredType, string fieldName, object val)
		{
			return GetObjects(requiredType, fieldName, val, CompareOperator.CMP_EQ);
		}
		public virtual ITransactionObject CreateObject(string name, object[] parameters)
		{
			if (!m_ClassFactoryByName.ContainsKey(name)) return null;
			foreach(IClassFactory cf in (ArrayList)m_ClassFactoryByName[name])
			{
				ITransactionObject obj = cf.CreateObject(name, parameters);
				if (obj != null) return obj;
			}
			return null;
		}
		public virtual ITransactionObject CreateObject(string name)
		{
			if (!m_ClassFactoryByName.ContainsKey(name)) return null;
			foreach(IClassFactory cf in (ArrayList)m_ClassFactoryByName[name])
			{
				ITransactionObject obj = cf.CreateObject(name);
				if (obj != null) return obj;
			}
			return null;
		}
		public virtual ITransactionObject GetObject(Type requiredType, Guid id)
		{
			if (!m_ClassFactoryByType.ContainsKey(requiredType)) return null;
			foreach(IClassFactory cf in (ArrayList)m_ClassFactoryByType[requiredType])
			{
				ITransactionObject obj = cf.GetObject(requiredType, id);
				if (obj != null) return obj;
			}
			return null;
		}
		public virtual ITransactionObject GetObject(Type requiredType)
		{
			if (!m_ClassFactoryByType.ContainsKey(requiredType)) return null;
			foreach(IClassFactory cf in (ArrayList)m_ClassFactoryByType[requiredType])
			{
				ITransactionObject obj = cf.GetObject(requiredType);
				if (obj != null) return obj;
			}
			return null;
		}

		/// <summary>
		/// Duplicates are not checked, so adding the same factory twice lists it twice and it is
		/// asked twice. The ContainsKey test keeps Hashtable.Add from throwing on an existing key.
		/// </summary>
		public virtual void Add(string name, Type requiredType, IClassFactory classFactory)
		{
			if (m_ClassFactoryByName.ContainsKey(name))
			{
				((ArrayList)m_ClassFactoryByName[name]).Add(classFactory);
			}
			else
			{
				ArrayList newArrayList = new ArrayList();
				newArrayList.Add(classFactory);
				m_ClassFactoryByName.Add(name, newArrayList);
			}
			if (m_ClassFactoryByType.ContainsKey(requiredType))
			{
				((ArrayList)m_ClassFactoryByType[requiredType]).Add(classFactory);
			}
			else
			{
				ArrayList newArrayList = new ArrayList();
				newArrayList.Add(classFactory);
				m_ClassFactoryByType.Add(requiredType, newArrayList);
			}
		}

		/// <summary>
		/// Each call removes one occurrence per list. Keys whose lists become empty stay in place,
		/// so later lookups find the key and loop over nothing, which still returns null.
		/// </summary>
		public virtual void Remove(string name, Type requiredType, IClassFactory classFactory)
		{
			if (m_ClassFactoryByName.ContainsKey(name)) ((ArrayList)m_ClassFactoryByName[name]).Remove(classFactory);
			if (m_ClassFactoryByType.ContainsKey(requiredType)) ((ArrayList)m_ClassFactoryByType[requiredType]).Remove(classFactory);
		}

		#endregion
	}

}
