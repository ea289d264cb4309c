/*
 * Parses the command line into one of four commands (list, set, server, delete) and hands each to
 * the shared CommonSettingManager instance. An argument count, type name, option or port that no
 * branch accepts falls through to the usage text on standard error and exit code 1.
 */
using System;
using System.Linq;

namespace CommonSettings
{
	public static class Program
	{
		private const string Usage = @"Usage:
  CommonSettings.exe list [REGEX]
  CommonSettings.exe set NAME TYPE VALUE      (TYPE: Int, Long, String, Boolean)
  CommonSettings.exe server [--address A] [--port N] [--secure-port N]
  CommonSettings.exe delete REGEX | --all";

		public static int Main(string[] args)
		{
			var command = args.FirstOrDefault();
			if (command == "list" && args.Length <= 2)
			{
				CommonSettingManager.Instance.Print(args.ElementAtOrDefault(1));
				return 0;
			}
			if (command == "set" && args.Length == 4)
			{
				// TYPE is matched against the enum names ignoring case, so "int" finds "Int". An
				// unknown name leaves typeName null, and the command falls through to the usage.
				var typeName = Enum.GetNames(typeof(CommonSettingValue.CommonSettingType))
					.FirstOrDefault(n => n.Equals(args[2], StringComparison.OrdinalIgnoreCase));
				if (typeName != null)
				{
					var type = (CommonSettingValue.CommonSettingType) Enum.Parse(typeof(CommonSettingValue.CommonSettingType), typeName);
					CommonSettingManager.Instance.SetValue(args[1], type, args[3]);
					return 0;
				}
			}
			// The command must be followed by option/value pairs, so the count is odd: "server
			// --port 8080" has 3. An unknown option, or a port that fails ushort parsing (such as
			// "70000"), marks the line invalid. A repeated option keeps its last value, and
			// options not given stay null.
			if (command == "server" && args.Length >= 3 && args.Length % 2 == 1)
			{
				string address = null;
				int? port = null;
				int? securePort = null;
				var valid = true;
				for (var i = 1; i < args.Length; i += 2)
				{
					ushort number;
					if (args[i] == "--address")
					{
						address = args[i + 1];
					}
					else if (args[i] == "--port" && ushort.TryParse(args[i + 1], out number))
					{
						port = number;
					}
					else if (args[i] == "--secure-port" && ushort.TryParse(args[i + 1], out number))
					{
						securePort = number;
					}
					else
					{
						valid = false;
					}
				}
				if (valid)
				{
					CommonSettingManager.Instance.SetServerSettings(address, port, securePort);
					return 0;
				}
			}
			if (command == "delete" && args.Length == 2)
			{
				// "--all" sends a null pattern along with the flag, so the literal text "--all" is
				// never used as a regex.
				var deleteAll = args[1] == "--all";
				CommonSettingManager.Instance.DeleteSettings(deleteAll ? null : args[1], deleteAll);
				return 0;
			}
			Console.Error.WriteLine(Usage);
			return 1;
		}
	}
}
