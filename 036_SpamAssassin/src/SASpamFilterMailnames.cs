/*
 * Keeps per-mailname filter settings in a cache keyed by name. Each entry is created from its
 * user_prefs file the first time its name is requested.
 */
using System;
using psainterfaces.Base;
using psainterfaces.Devices.Mail.SpamFilter;
using System.Collections;

namespace SpamAssassin
{
	public class SASpamFilterMailnames: ISpamFilterMailnames, IEnumerable, ICloneable {
		protected ITransaction m_transaction;
		protected Hashtable m_data = new Hashtable();

		public SASpamFilterMailnames(ITransaction transaction)
		{
			m_transaction = transaction;
		}

		#region SpamFilterMailnames Members

        /// <summary>
        /// An unknown name is loaded and cached on first access. As a result, enumeration yields
        /// only the mailnames that have been looked up so far.
        /// </summary>
        public ISpamFilterMailname this[string name]
		{
			get { 
				if (m_data.ContainsKey(name))
					return (ISpamFilterMailname)m_data[name];

                ISpamFilterMailname result = new SASpamFilterMailname(m_transaction, name);
				m_data.Add(name, result);
				return result;
			}
		}

		/// <summary>
		/// Index access, Count, RemoveAt, Remove and CreateNew all throw NotSupportedException, so
		/// entries are reached only through the name indexer.
		/// </summary>
		ISpamFilterMailname ISpamFilterMailnames.this[int index]
		{
			get { throw new System.NotSupportedException();  }
		}

		public void RemoveAt(int index)
		{
			throw new System.NotSupportedException();
		}

		public int Count 
		{
			get { throw new System.NotSupportedException();  }
		}

		public void Remove(ISpamFilterMailname mailName)
		{
			throw new System.NotSupportedException();
		}

		public ISpamFilterMailname CreateNew(string Name)
		{
			throw new System.NotSupportedException();
		}

        #endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			return m_data.Values.GetEnumerator();
		}

		#endregion

		#region ICloneable Members

		public object Clone()
		{
			// Entries that implement ICloneable are copied, and any others are shared with the
			// original.
			SASpamFilterMailnames result = new SASpamFilterMailnames(m_transaction);
			foreach (DictionaryEntry entry in m_data)
			{
				ICloneable mailName = entry.Value as ICloneable;
				result.m_data.Add(entry.Key, (mailName != null) ? mailName.Clone() : entry.Value);
			}
			return result;
		}

		#endregion
	}
}
