// Stand-in for the Windows Installer COM library (msi.dll's automation interface), which this
// machine lacks. Its database of installed products is kept in the registry, one key a product
// under HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\<product code>, with the values
// UpgradeCode (string) and Version (DWORD, packed as major << 24 | minor << 16 | build), written
// by stubs/setup.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;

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
		const string ProductsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

		class ProductList : List<string>, StringList
		{
		}

		static RegistryKey OpenProducts()
		{
			return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(ProductsKey);
		}

		public StringList get_RelatedProducts(string upgradeCode)
		{
			ProductList products = new ProductList();
			using (RegistryKey key = OpenProducts())
			{
				if (key != null)
					foreach (string product in key.GetSubKeyNames())
						using (RegistryKey productKey = key.OpenSubKey(product))
							if (string.Equals(productKey.GetValue("UpgradeCode") as string, upgradeCode, StringComparison.OrdinalIgnoreCase))
								products.Add(product);
			}
			return products;
		}

		public object get_ProductInfo(string product, string attribute)
		{
			using (RegistryKey key = OpenProducts())
			using (RegistryKey productKey = key == null ? null : key.OpenSubKey(product))
			{
				object value = productKey == null ? null : productKey.GetValue(attribute);
				if (value == null)
					throw new ArgumentException("Unknown property " + attribute + " of product " + product);
				return value.ToString();
			}
		}
	}
}
