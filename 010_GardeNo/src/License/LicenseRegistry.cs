using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using GardeNo.Update;
using GardeNo.Utilities;

namespace GardeNo.License
{
	/// <summary>A kind of license: a code, a display name and a rank that features are compared against (Order).</summary>
	public class LicenseType
	{
		public LicenseType(string code, string name, int order)
		{
			Code = code;
			Name = name;
			Order = order;
		}

		public string Code { get; }
		public string Name { get; }
		public int Order { get; }

		public override string ToString() => Name;
	}

	/// <summary>The holder of a registered license.</summary>
	public class Licensee
	{
		public string FullName { get; internal set; }
		public string Company { get; internal set; }
		public string EMailAddress { get; internal set; }
	}

	/// <summary>
	/// License state of a product, kept below its registry key (HKLM\SOFTWARE\company\product\License):
	/// the installation id and date, and the license type, which is the default type until a key is registered.
	/// A registration key is a message signed by the licensor, whose public key (DefaultResources.PUBLIC_KEY)
	/// is not part of this source: no key can be verified, so Register refuses every key and the registry
	/// stays at the default type, unregistered and unrestricted in time.
	/// </summary>
	public class LicenseRegistry
	{
		public static readonly DateTime UNRESTRICTED_DATE = DateTime.MaxValue;

		readonly string registryPath;
		readonly List<Action> updateRegistrationListeners = new List<Action>();
		Action<string, string, string> windowsRegistryHelper;

		public LicenseRegistry(Assembly assembly, LicenseType defaultType, params LicenseType[] licenseTypes)
		{
			ArgumentChecker.CheckNotNull(assembly, nameof(assembly));
			registryPath = RegistryUtilities.GetProductKey(assembly, "License");
			LicenseType = ArgumentChecker.CheckNotNull(defaultType, nameof(defaultType));
		}

		public LicenseType LicenseType { get; private set; }
		public bool Registered { get; private set; }
		public DateTime ExpirationDate { get; private set; } = UNRESTRICTED_DATE;
		public Licensee Licensee { get; } = new Licensee();
		public string LicenseNumber { get; private set; }
		public Guid InstallationId { get; set; }
		public DateTime InstallationDate { get; private set; }
		/// <summary>Messages of the licensor, taken from the update server's data (AddEnc).</summary>
		public Messages Messages { get; } = new Messages();

		/// <summary>
		/// Sets the writer of HKLM values (registry path, value name, value), e.g. one that asks the service,
		/// which may write there; null writes directly.
		/// </summary>
		public void SetWindowsRegistryHelper(Action<string, string, string> helper)
		{
			windowsRegistryHelper = helper;
		}

		public void LoadFromRegistry()
		{
			Guid.TryParse(RegistryUtilities.LoadMachineRegistryKey(registryPath, nameof(InstallationId)), out Guid id);
			DateTime.TryParse(RegistryUtilities.LoadMachineRegistryKey(registryPath, nameof(InstallationDate)), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date);
			InstallationId = id;
			InstallationDate = date;
		}

		/// <summary>Writes installation id and date (the date of the first save).</summary>
		/// <param name="registerArgument">The command-line switch of the caller's registration mode; not needed for writing.</param>
		public bool SaveToRegistry(string registerArgument = null)
		{
			if (InstallationDate == default(DateTime))
				InstallationDate = DateTime.Now;
			Write(nameof(InstallationId), InstallationId.ToString());
			Write(nameof(InstallationDate), InstallationDate.ToString("o", CultureInfo.InvariantCulture));
			return true;
		}

		void Write(string name, string value)
		{
			if (windowsRegistryHelper != null)
				windowsRegistryHelper(registryPath, name, value);
			else
				RegistryUtilities.SaveLocalMachineRegistryKey(registryPath, name, value);
		}

		/// <summary>Registers a license key. No key can be verified here (see the class), so every key is refused.</summary>
		public bool Register(string key)
		{
			return false;
		}

		/// <summary>Adds the licensor's messages from the update server's encrypted data; data that does not decrypt is ignored.</summary>
		public void AddEnc(string runData)
		{
			string text = LicenseHelper.DecryptMessage(runData, InstallationId.ToString());
			if (text != null)
				Messages.ReadFromString(text);
		}

		/// <summary>The listener is called when a registration changes the license.</summary>
		public void AddUpdateRegistrationListener(Action listener) => updateRegistrationListeners.Add(listener);

		public void RemoveUpdateRegistrationListener(Action listener) => updateRegistrationListeners.Remove(listener);
	}
}
