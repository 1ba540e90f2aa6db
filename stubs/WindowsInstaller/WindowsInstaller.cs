// Stand-in for the Windows Installer COM library (msi.dll's automation interface), which this
// machine lacks. It answers as an installer database in which no product is installed: the
// related products of any upgrade code are an empty list, and a product's info is not found.
using System;
using System.Collections;
using System.Collections.Generic;

namespace WindowsInstaller
{
	public interface StringList : IEnumerable
	{
	}

	public interface Installer
	{
		StringList get_RelatedProducts(string upgradeCode);
		object get_ProductInfo(string product, string attribute);
	}

	/// <summary>
	/// The installer object that the Windows Installer service hands out.
	/// </summary>
	public class InstallerObject : Installer
	{
		class ProductList : List<string>, StringList
		{
		}

		public StringList get_RelatedProducts(string upgradeCode)
		{
			return new ProductList();
		}

		public object get_ProductInfo(string product, string attribute)
		{
			throw new ArgumentException("Unknown product " + product);
		}
	}
}
