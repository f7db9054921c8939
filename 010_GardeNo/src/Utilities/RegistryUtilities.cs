/*
 * Reads and writes string values under HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE, and builds a
 * SOFTWARE key path from an assembly's company and product. The load methods open the key
 * read-only and return null when the key or the value is missing. The save methods open the key
 * for writing, create it with any missing parent keys if it is absent, write a string value and
 * flush. GetProductKey produces the kind of path the other methods take as regPath.
 */
using System;
using System.Reflection;

using Microsoft.Win32;

namespace GardeNo.Utilities
{
	/// <summary>
	/// Supports reading and writing of values from / to the Windows system registry.
	/// </summary>
	public static class RegistryUtilities
	{
		/// <summary>
		/// Gets a value in the user's section of the system registry.
		/// </summary>
		/// <returns>The key value in the user's section for name directory.</returns>
		/// <param name="regPath">The section to read, in the root directory HKEY_CURRENT_USER.</param>
		/// <param name="name">The name of the key within the section to read.</param>
		/// <remarks><b>WARNING:</b> This method can raise security exceptions. You need write permission to access and alter the user's registry section.</remarks>
		public static string LoadUserRegistryKey(string regPath, string name) {
			ArgumentChecker.CheckNotNull(regPath, "regPath");
			ArgumentChecker.CheckNotNull(name, "name");
			var reg = Registry.CurrentUser.OpenSubKey(regPath, false);
			string valueString = null;
			if (reg != null) {
				// A missing value name gives null; a value stored with another kind, such as a
				// DWORD, fails this cast with InvalidCastException.
				valueString = (string)reg.GetValue(name);
				reg.Close();
			}
			return valueString;
		}

		/// <summary>
		/// Sets a value in the user's section of the system registry.
		/// </summary>
		/// <param name="regPath">The section of the system registry to store the value in.</param>
		/// <param name="name">The name of the key to store the value in.</param>
		/// <param name="data">The value to store for this key.</param>
		/// <remarks><b>WARNING:</b> This method can raise security exceptions. You need write permission to access and alter the user's registry section.</remarks>
		public static void SaveUserRegistryKey(string regPath, string name, string data) {
			ArgumentChecker.CheckNotNull(regPath, "regPath");
			ArgumentChecker.CheckNotNull(name, "name");
			ArgumentChecker.CheckNotNull(data, "data");
			// The key is opened writable because SetValue on a read-only key throws; CreateSubKey
			// covers the first save.
			var reg = Registry.CurrentUser.OpenSubKey(regPath, true);
			if (reg == null) {
				reg = Registry.CurrentUser.CreateSubKey(regPath);
			}
			// The value is always stored as RegistryValueKind.String, the kind that the load
			// methods can cast back to string.
			reg.SetValue(name, data, RegistryValueKind.String);
			reg.Flush();
			reg.Close();
		}
		
		/// <summary>
		/// Gets a value in the local machine's section of the system registry.
		/// </summary>
		/// <returns>The key value in the machine's section for name directory.</returns>
		/// <param name="regPath">The section to read, in the root directory LOCAL_MACHINE.</param>
		/// <param name="name">The name of the key within the section to read.</param>
		public static string LoadMachineRegistryKey(string regPath, string name) {
			ArgumentChecker.CheckNotNull(regPath, "regPath");
			ArgumentChecker.CheckNotNull(name, "name");
			RegistryKey reg = Registry.LocalMachine.OpenSubKey(regPath, false);
			string valueString = null;
			if (reg != null) {
				valueString = (string)reg.GetValue(name);
				reg.Close();
			}
			return valueString;
		}

		/// <summary>
		/// Sets a value in the local machine's section of the system registry.
		/// </summary>
		/// <param name="regPath">The section of the system registry to store the value in.</param>
		/// <param name="name">The name of the key to store the value in.</param>
		/// <param name="data">The value to store for this key.</param>
		public static void SaveLocalMachineRegistryKey(string regPath, string name, string data) {
			ArgumentChecker.CheckNotNull(regPath, "regPath");
			ArgumentChecker.CheckNotNull(name, "name");
			ArgumentChecker.CheckNotNull(data, "data");
			// Writing below HKEY_LOCAL_MACHINE normally needs administrative rights; without them,
			// this call or CreateSubKey throws.
			RegistryKey reg = Registry.LocalMachine.OpenSubKey(regPath, true);
			if (reg == null) {
				reg = Registry.LocalMachine.CreateSubKey(regPath);
			}
			reg.SetValue(name, data, RegistryValueKind.String);
			reg.Flush();
			reg.Close();
		}
		
		/// <summary>
		/// Gets the product key for the specified assembly.
		/// </summary>
		/// <returns>The product key.</returns>
		/// <param name="assembly">The assembly the product key is for.</param>
		/// <param name="subkey">Registry subkey. Pass null to get the product key only.</param>
		public static string GetProductKey (Assembly assembly, string subkey = null) {
			ArgumentChecker.CheckNotNull (assembly, "assembly");
			// For company C and product P this gives SOFTWARE\C\P; a non-null subkey is appended
			// with PathUtilities.CombinePaths, while an empty one is still passed to it.
			var productKey = String.Format(@"SOFTWARE\{0}\{1}", AssemblyHelper.GetAssemblyCompany(assembly), AssemblyHelper.GetAssemblyProduct(assembly));
			if (subkey != null) {
				productKey = PathUtilities.CombinePaths(productKey, subkey);
			}
			return productKey;
		}
	}
}
