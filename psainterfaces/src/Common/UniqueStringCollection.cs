using System.Collections;
using psainterfaces.Devices.Mail.SpamFilter;

namespace psainterfaces.Common
{
	/// <summary>
	/// Strings in the order they were added, each held once.
	/// </summary>
	public class UniqueStringCollection : IUniqueStringCollection
	{
		protected ArrayList m_data = new ArrayList();

		public UniqueStringCollection()
		{
		}

		/// <summary>
		/// A copy with a list of its own, so edits to one do not reach the other.
		/// </summary>
		public UniqueStringCollection(UniqueStringCollection orig)
		{
			m_data = new ArrayList(orig.m_data);
		}

		public void CreateNew(string value)
		{
			if (!m_data.Contains(value))
				m_data.Add(value);
		}

		public void Remove(string value)
		{
			m_data.Remove(value);
		}

		public void RemoveAll()
		{
			m_data.Clear();
		}

		public bool Contains(string value)
		{
			return m_data.Contains(value);
		}

		public IEnumerator GetEnumerator()
		{
			return m_data.GetEnumerator();
		}
	}
}
