/*
 * Keeps an in-memory list of CommonSetting objects that mirrors the values under a per-user
 * registry key. It offers console listing, deletion by regex with confirmation, and typed writes.
 * Load fills the list when an instance is built. Store writes a setting's Remote value to the
 * registry, copies it into Local and replaces any list entry with the same name. Remove deletes
 * both the registry value and the list entry, and SetValue and SetServerSettings prepare Remote
 * and then call Store. Registry exceptions are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NLog;

namespace CommonSettings
{
	public class CommonSettingManager
	{
		/// <summary>
		/// Registry value names; only the three Server* names are used by this class itself.
		/// </summary>
		public const string NetworkLoggingAddress = "NetworkLoggingAddress";
		public const string NetworkLoggingEnabled = "NetworkLoggingEnabled";
		public const string NetworkLoggingLevel = "NetworkLoggingLevel";
		public const string NetworkLoggingPort = "NetworkLoggingPort";

		public const string ServerAddressSettingName = "ServerAddress";
		public const string ServerPortSecureSettingName = "ServerPortSecure";
		public const string ServerPortSettingName = "ServerPort";

		public const string DesignatedServerUpdater = "DesignatedServerUpdater";
		public const string TerminalFilterRegexExcludeName = "TerminalFilterRegexExclude";
		public const string TerminalFilterRegexName = "TerminalFilterRegex";

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// The shared instance is created on the first read of Instance. The constructor is also
		/// public, and each new instance reads the registry again into its own list.
		/// </summary>
		private static CommonSettingManager _instance;
		private readonly string _companyName;


		/// <summary>
		/// Name lookups use the case-sensitive == comparison, while the regex filters ignore case.
		/// </summary>
		private List<CommonSetting> _settings = new List<CommonSetting>();

		public CommonSettingManager()
		{
			_companyName = "Contoso Games";

			Load();
		}

		public static CommonSettingManager Instance
		{
			get
			{
				if (_instance == null) _instance = new CommonSettingManager();
				return _instance;
			}
		}

		private string CommonSettingsRegistryKey
		{
			get
			{
				// Relative path under HKEY_CURRENT_USER; Load, Store and Remove all use it.
				return @"Software\" + _companyName + @"\CommonSettings";
			}
		}

		public void DeleteSettings(string regEx, bool? deleteAll)
		{
			// With no pattern and deleteAll null, nothing happens. With no pattern and deleteAll
			// false, the list stays null and "No settings were found" is printed.
			if (string.IsNullOrEmpty(regEx) && !deleteAll.HasValue)
			{
				return;
			}

			List<CommonSetting> settings = null;
			// deleteAll true takes precedence over any pattern. Both branches build a separate
			// list because Remove edits _settings while the loop below runs.
			if (deleteAll == true)
			{
				settings = new List<CommonSetting>(_settings);
			} else if (!string.IsNullOrEmpty(regEx))
			{
				// An invalid pattern makes the Regex constructor throw ArgumentException, which is
				// not caught here.
				var regex = new Regex(regEx, RegexOptions.IgnoreCase);
				settings = _settings.Where(s => regex.IsMatch(s.Name)).ToList();
			}

			if (settings != null && settings.Any())
			{
				// confirm deletion
				var settingNames = string.Join(", ", settings.Select(s => s.Name));
				_logger.Warn("Confirming setting deletion: " + settingNames);
				Console.WriteLine("You are about to delete the following common settings: " + settingNames +
				                  Environment.NewLine + "Confirm? (Y/N)");
				// Checks the key rather than the character, so both y and Y confirm; any other key
				// aborts.
				if (Console.ReadKey().Key == ConsoleKey.Y)
				{
					_logger.Warn("Setting deletion confirmed");
					// delete the settings
					foreach (var setting in settings)
					{
						Remove(setting);
					}
				}
				else
				{
					_logger.Warn("Setting deletion aborted");
					return;
				}
			}
			else
			{
				Console.WriteLine("No settings were found");
			}
		}

		public CommonSetting GetSetting(string name)
		{
			// Returns the first exact match, or null when the name is absent.
			return _settings.FirstOrDefault(s => s.Name == name);
		}

		public void Load()
		{
			RegistryKey subkey = null;
			try
			{
				// Opened writable and created when missing, so that later Store calls find the
				// key.
				subkey = Registry.CurrentUser.OpenSubKey(CommonSettingsRegistryKey, true);
				if (subkey == null)
				{
					_logger.Warn("Registry key not found while attempting to list settings (CommonSettingsRegistryKey={0})",
						CommonSettingsRegistryKey);
					subkey = Registry.CurrentUser.CreateSubKey(CommonSettingsRegistryKey);
				}
				if (subkey == null)
				{
					_logger.Error("Unable to create registry key (CommonSettingsRegistryKey={0})", CommonSettingsRegistryKey);
					return;
				}

				// this is a bit gross, but it handles the fact that the registry type may be different than what we'd expect
				var valueNames = subkey.GetValueNames();
				foreach (var valueName in valueNames)
				{
					var type = CommonSettingValue.CommonSettingType.String;
					var kind = subkey.GetValueKind(valueName);
					var value = subkey.GetValue(valueName);
					// QWord maps to Long, DWord to Int, and every other kind to String; a Boolean
					// that Store wrote as DWord therefore loads as Int.
					if (kind == RegistryValueKind.QWord)
					{
						type = CommonSettingValue.CommonSettingType.Long;
					}
					else if (kind == RegistryValueKind.DWord)
					{
						type = CommonSettingValue.CommonSettingType.Int;
					}
					// The nested initializers set Type and then Value on the instances the
					// constructor created, so the parse uses the mapped type and Local equals
					// Remote. Entries are appended without clearing the list, so a second call
					// adds a second copy of each name.
					_settings.Add(new CommonSetting {Name = valueName, Local = {Type = type, Value = value}, Remote = {Type = type, Value = value}});
				}
			}
			catch (Exception ex)
			{
				// Settings read before the exception stay in the list.
				_logger.Fatal(ex, "Exception while attempting to load settings list from registry");
			}
			finally
			{
				subkey?.Dispose();
			}
		}

		/// <summary>
		/// An empty or null pattern prints every setting.
		/// </summary>
		public void Print(string regEx)
		{
			List<CommonSetting> settings = null;
			if (!string.IsNullOrEmpty(regEx))
			{
				var regex = new Regex(regEx, RegexOptions.IgnoreCase);
				settings = _settings.Where(s => regex.IsMatch(s.Name)).ToList();
			}
			else
			{
				settings = new List<CommonSetting>(_settings);
			}

			if (settings.Any())
			{
				// println name type value
				var maxNameLength = settings.Max(s => s.Name.Length) + 2;
				var maxTypeLength = settings.Max(s => s.Local.Type.ToString().Length) + 2;
				var maxValueLength = settings.Max(s => s.Local.Value.ToString().Length) + 2;

				// The doubled braces become literal braces, producing a format such as "{0,12}
				// {1,8} {2,7}" in which positive widths right-align each column.
				var format = string.Format("{{0,{0}}} {{1,{1}}} {{2,{2}}}",
					maxNameLength,
					maxTypeLength,
					maxValueLength);

				Console.WriteLine(format, "Name", "Type", "Value");
				Console.WriteLine(format, "----", "----", "-----");

				foreach (var setting in settings)
				{
					Console.WriteLine(format, setting.Name, setting.Local.Type, setting.Local.Value);
				}
			}
			else
			{
				Console.WriteLine("No settings were found");
			}
		}

		public void Remove(CommonSetting setting)
		{
			try
			{
				using (var subkey = Registry.CurrentUser.OpenSubKey(CommonSettingsRegistryKey, true))
				{
					// A missing key is logged, but the list entry is still removed below.
					if (subkey == null)
					{
						_logger.Error(
							"Registry key not found while attempting to delete (CommonSettingsRegistryKey={0},Name={1})",
							CommonSettingsRegistryKey, setting.Name);
					}
					else
					{
						// DeleteValue throws when the name is absent, so the catch runs and the
						// list entry stays.
						subkey.DeleteValue(setting.Name);
						_logger.Warn("Successfully deleted setting (CommonSettingsRegistryKey={0},Name={1})",
							CommonSettingsRegistryKey, setting.Name);
					}
				}

				_settings.Remove(setting);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Exception while attempting to delete registry key value (CommonSettingsRegistryKey={0},Name={1})",
					CommonSettingsRegistryKey, setting.Name);
			}
		}

		/// <summary>
		/// Each null argument is skipped. The three Store calls are independent, so one can fail
		/// while the others succeed.
		/// </summary>
		public void SetServerSettings(string address, int? port, int? securePort)
		{
			if (address != null)
			{
				var addressSetting = _settings.FirstOrDefault(s => s.Name == ServerAddressSettingName);
				if (addressSetting == null)
				{
					addressSetting = new CommonSetting(ServerAddressSettingName);
					// The type is set only for a new setting. An existing one keeps its loaded
					// type, so a port read from a string value is stored again as text.
					addressSetting.Remote.Type = CommonSettingValue.CommonSettingType.String;
				}
				addressSetting.Remote.Value = address;
				Store(addressSetting);
			}
			if (port != null)
			{
				var serverPortSetting = _settings.FirstOrDefault(s => s.Name == ServerPortSettingName);
				if (serverPortSetting == null)
				{
					serverPortSetting = new CommonSetting(ServerPortSettingName);
					serverPortSetting.Remote.Type = CommonSettingValue.CommonSettingType.Int;
				}
				serverPortSetting.Remote.Value = port;
				Store(serverPortSetting);
			}
			if (securePort != null)
			{
				var serverPortSecureSetting = _settings.FirstOrDefault(s => s.Name == ServerPortSecureSettingName);
				if (serverPortSecureSetting == null)
				{
					serverPortSecureSetting = new CommonSetting(ServerPortSecureSettingName);
					serverPortSecureSetting.Remote.Type = CommonSettingValue.CommonSettingType.Int;
				}
				serverPortSecureSetting.Remote.Value = securePort;
				Store(serverPortSecureSetting);
			}
		}

		public void SetValue(string name, CommonSettingValue.CommonSettingType type, object value)
		{
			// Type is set before Value, so the value parses against the new type and the old slot
			// is cleared; for example, SetValue("X", Int, "12") stores IntValue 12.
			var cs = _settings.FirstOrDefault(s => s.Name == name) ?? new CommonSetting(name);
			cs.Remote.Type = type;
			cs.Remote.Value = value;
			Store(cs);
		}

		public bool Store(CommonSetting setting)
		{
			RegistryKey subkey = null;
			try
			{
				subkey = Registry.CurrentUser.OpenSubKey(CommonSettingsRegistryKey, true);
				if (subkey == null)
				{
					_logger.Warn("Registry key not found while attempting to write (CommonSettingsRegistryKey={0},Name={1})",
						CommonSettingsRegistryKey, setting.Name);
					subkey = Registry.CurrentUser.CreateSubKey(CommonSettingsRegistryKey);
				}
				if (subkey == null)
				{
					_logger.Error("Unable to create registry key (CommonSettingsRegistryKey={0},Name={1})", CommonSettingsRegistryKey,
						setting.Name);
					return false;
				}

				// Long is forced to QWord and Boolean to DWord. Otherwise the registry kind
				// follows the runtime type of Value, so an Int becomes a DWord and a String a
				// string value.
				if (setting.Remote.Type == CommonSettingValue.CommonSettingType.Long)
				{
					subkey.SetValue(setting.Name, setting.Remote.Value, RegistryValueKind.QWord);
				}
				else if (setting.Remote.Type == CommonSettingValue.CommonSettingType.Boolean)
				{
					subkey.SetValue(setting.Name, setting.Remote.Value, RegistryValueKind.DWord);
				}
				else
				{
					subkey.SetValue(setting.Name, setting.Remote.Value);
				}

				// Local becomes a clone of Remote only after the write, so UpdateRequired is then
				// false for this setting.
				setting.Local = setting.Remote.Clone();
				// Replaces the first list entry with the same name by the instance passed in,
				// keeping one entry per name even when that instance is new.
				var cs = _settings.FirstOrDefault(s => s.Name == setting.Name);
				if (cs != null)
				{
					_settings.Remove(cs);
				}
				_settings.Add(setting);

				_logger.Info("Successfully set setting value (CommonSettingsRegistryKey={0},Name={1},Value={2},Type={3})",
					CommonSettingsRegistryKey, setting.Name, setting.Local.Value, setting.Local.Type);
				return true;
			}
			catch (Exception ex)
			{
				_logger.Fatal(ex, "Exception while attempting to store setting in registry");
			}
			finally
			{
				subkey?.Dispose();
			}
			// Reached only after an exception has been logged.
			return false;
		}
	}
}
