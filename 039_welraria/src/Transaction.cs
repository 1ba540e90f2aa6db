/*
 * Runs a transaction as an ordered list of phase items and tracks every object handed out through
 * it. Objects come from the transaction's own ClassFactory. Each one passes through AddObject or
 * AddObjects, which store a Clone snapshot next to the live object under its Id and return the
 * already tracked instance on repeat lookups, so one Id maps to one live object. Commit drives the
 * inherited phase loops: OK, then COMMIT, then COMPLETED, or NOT_OK when something throws.
 */
using System;
using System.Collections;
using psainterfaces.Base;

namespace welraria
{
	/// <summary>
	/// Pairs the Clone snapshot taken when an object was first tracked with the live instance
	/// callers change.
	/// </summary>
	public struct TransObject
	{
		public ITransactionObject oldObject;
		public ITransactionObject newObject;
		public TransObject(ITransactionObject _oldObject, ITransactionObject _newObject)
		{
			oldObject = _oldObject;
			newObject = _newObject;
		}
	}

	/// <summary>
	/// transaction
	/// </summary>
	public class Transaction : TransactionGroup, ITransaction
	{
		protected ClassFactory      m_classFactory;
		/// <summary>
		/// Flags per task name; a missing name reads as false.
		/// </summary>
		protected Hashtable         m_namedTaskState = new Hashtable();
		/// <summary>
		/// Keys are object Ids and values are TransObject pairs.
		/// </summary>
		protected Hashtable         m_objects = new Hashtable();

		protected Hashtable m_parameters = new Hashtable();
		public Transaction()
		{
			m_classFactory = new ClassFactory(this);
		}

		#region ITransaction Members

		public System.Collections.ICollection objects
		{
			get
			{
				return m_objects.Values;
			}
		}
		/// <summary>
		/// Returns the snapshot for an object, or null if this transaction never tracked that Id.
		/// </summary>
		public ITransactionObject Old(ITransactionObject obj)
		{
			if (!m_objects.ContainsKey(obj.Id)) return null;
			return ((TransObject)m_objects[obj.Id]).oldObject;
		}


		/// <summary>
		/// The table itself is returned, so callers change it directly.
		/// </summary>
		public Hashtable Parameters
		{
			get
			{
				return m_parameters;
			}
		}


		/// <summary>
		/// OK and COMMIT run with exceptions propagating. The first failure stops the pass, runs
		/// NOT_OK with every item's errors swallowed, and rethrows the original exception.
		/// </summary>
		public virtual void Commit() 
		{
			try
			{
				BeforePhase(this, TransactionPhase.OK);
				AfterPhase(this, TransactionPhase.OK);
				BeforePhase(this, TransactionPhase.COMMIT);
				AfterPhase(this, TransactionPhase.COMMIT);
			}
			catch
			{
				BeforePhase(this, TransactionPhase.NOT_OK, false);
				AfterPhase(this, TransactionPhase.NOT_OK, false);
				throw;
			}
			// COMPLETED runs only after a successful commit, and its item errors are ignored.
			BeforePhase(this, TransactionPhase.COMPLETED, false);
			AfterPhase(this, TransactionPhase.COMPLETED, false);
		}

		public virtual void Rollback() 
		{
		}

		public bool GetNamedTaskState(string name)
		{
			if (!m_namedTaskState.ContainsKey(name)) return false;
			return (bool)m_namedTaskState[name];
		}

		public void SetNamedTaskState(string name, bool newState)
		{
			m_namedTaskState[name] = newState;
		}
		/// <summary>
		/// Runs once per name. The first call returns true and sets the flag, and later calls
		/// return false until SetNamedTaskState(name, false) clears it.
		/// </summary>
		public bool StartNamedTask(string name)
		{
			if (GetNamedTaskState(name)) return false;
			SetNamedTaskState(name, true);
			return true;
		}

		public ITransactionObject[]  GetObjects(Type    requiredType,
			QueryCondition[]    condition)
		{
			return AddObjects(m_classFactory.GetObjects(requiredType,
				condition));
		}

		public ITransactionObject[]  GetObjects(Type            requiredType,
			string          fieldName,
			object          val,
			CompareOperator compareOperator)
		{
			return AddObjects(m_classFactory.GetObjects(requiredType,
				fieldName,
				val,
				compareOperator));
		}

		public ITransactionObject[]  GetObjects(Type    requiredType,
			string  fieldName,
			object  val)
		{
			return AddObjects(m_classFactory.GetObjects(requiredType,
				fieldName,
				val));
		}

		public void Remove(string    name,
			Type      requiredType,
			IClassFactory classFactory)
		{
			m_classFactory.Remove(name,
				requiredType,
				classFactory);
		}
		public ITransactionObject CreateObject(string   name,
			object[] parameters)
		{
			return AddObject(m_classFactory.CreateObject(name, parameters));
		}

		public ITransactionObject CreateObject(string name)
		{
			return AddObject(m_classFactory.CreateObject(name));
		}

		public void  Add(string        name,
			Type          requiredType,
			IClassFactory classFactory)
		{
			m_classFactory.Add(name, requiredType, classFactory);
		}

		public ITransactionObject GetObject(Type    requiredType,
			Guid    id)
		{
			// Ids that are already tracked are answered from the cache, so the factory is not
			// asked again.
			if (m_objects.ContainsKey(id))
			{
				return ((TransObject)m_objects[id]).newObject;
			}
			return AddObject(m_classFactory.GetObject(requiredType,
				id));
		}

		public ITransactionObject GetObject(Type requiredType)
		{
			return AddObject(m_classFactory.GetObject(requiredType));
		}

		/// <summary>
		/// Null passes through unchanged. A new Id stores the pair (Clone, obj); a known Id returns
		/// the tracked live object, not the one passed in.
		/// </summary>
		public ITransactionObject AddObject(ITransactionObject obj)
		{
			if (obj != null)
			{
				if (!m_objects.ContainsKey(obj.Id))
				{
					m_objects.Add(obj.Id, new TransObject((ITransactionObject)obj.Clone(), obj));
				}
				else
				{
					return ((TransObject)m_objects[obj.Id]).newObject;
				}
			}
			return obj;
		}

		/// <summary>
		/// Entries are replaced in place, so the caller's array ends up holding the tracked
		/// instances. A null element throws when its Id is read.
		/// </summary>
		public ITransactionObject[] AddObjects(ITransactionObject[] objs)
		{
			if (objs != null)
			{
				for(int i=0; i < objs.Length; i++)
				{
					ITransactionObject obj = objs[i];
					if (!m_objects.ContainsKey(obj.Id))
					{
						m_objects.Add(obj.Id, new TransObject((ITransactionObject)obj.Clone(), obj));
					}
					else
					{
						objs[i] = ((TransObject)m_objects[obj.Id]).newObject;
					}
				}
			}
			return objs;
		}
		#endregion
	}

}
