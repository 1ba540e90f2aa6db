// Stand-in for IIS's Microsoft.Web.Administration (configuration collections): the items of a
// collection are the child elements of its XML element that carry its item tag ("add" unless the
// collection's element name says otherwise, as IIS's schema does); "remove" and "clear" entries
// and other children are not items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Web.Administration
{
	public class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
	{
		/// <summary>
		/// Item tags of the collections whose items are not "add", by the collection's element name.
		/// </summary>
		static readonly Dictionary<string, string> itemTags = new Dictionary<string, string>
		{
			{ "sites", "site" }, { "site", "application" }, { "application", "virtualDirectory" },
			{ "staticContent", "mimeMap" }, { "httpErrors", "error" }, { "rules", "rule" }, { "globalRules", "rule" },
			{ "outboundRules", "rule" }, { "preConditions", "preCondition" }, { "serverVariables", "set" },
			{ "fastCgi", "application" }, { "environmentVariables", "environmentVariable" }, { "isapiFilters", "filter" },
			{ "authorizationRules", "scope" }, { "delegation", "rule" }, { "permissions", "user" }, { "sessions", "session" },
		};

		protected internal ConfigurationElementCollectionBase()
		{
		}

		string ItemTag
		{
			get
			{
				string tag;
				return itemTags.TryGetValue(Xml.LocalName, out tag) ? tag : "add";
			}
		}

		List<XmlElement> Items
		{
			get
			{
				List<XmlElement> items = new List<XmlElement>();
				foreach (XmlNode node in Xml.ChildNodes)
				{
					if (node is XmlElement && node.LocalName == ItemTag)
						items.Add((XmlElement)node);
				}
				return items;
			}
		}

		T Wrap(XmlElement xml)
		{
			return Bind(CreateNewElement(xml.LocalName), xml, Owner);
		}

		protected virtual T CreateNewElement(string elementTagName)
		{
			return (T)Activator.CreateInstance(typeof(T), true);
		}

		/// <summary>
		/// A new item, not yet in the collection: Add puts it there.
		/// </summary>
		public T CreateElement()
		{
			return Wrap(Xml.OwnerDocument.CreateElement(ItemTag));
		}

		public T Add(T element)
		{
			Xml.AppendChild(element.Xml);
			return element;
		}

		public void Remove(T element)
		{
			if (element.Xml.ParentNode == Xml)
				Xml.RemoveChild(element.Xml);
		}

		public int Count
		{
			get { return Items.Count; }
		}

		public T this[int index]
		{
			get { return Wrap(Items[index]); }
		}

		public IEnumerator<T> GetEnumerator()
		{
			foreach (XmlElement xml in Items)
				yield return Wrap(xml);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
