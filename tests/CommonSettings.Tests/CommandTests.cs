/*
 * Runs Program.Main end to end. Set and list are called in process and checked through a separate
 * CommonSettingManager or captured Console.Out. Malformed lines are checked for the usage text and
 * exit code 1. Server and delete run the built program through script, and Dispose clears both
 * kinds of leftovers.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using SettingType = CommonSettings.CommonSettingValue.CommonSettingType;

namespace CommonSettings.Tests
{
	// In-process runs use the current user's registry under names of their own, removed afterwards;
	// runs of the built program get a registry of their own under a temporary HOME.
	public class CommandTests : IDisposable
	{
		/// <summary>
		/// Dispose removes only these names, so any name an in-process test sets must be listed
		/// here or it stays in the user's registry.
		/// </summary>
		private static readonly string[] _names = { "TestSetInt", "TestSetLong", "TestSetString", "TestSetBoolean", "TestListAlpha", "TestListBeta" };
		/// <summary>
		/// Each test gets its own instance and therefore its own GUID-named HOME, so runs of the
		/// built program never see another test's settings.
		/// </summary>
		private readonly string _home = Path.Combine(Path.GetTempPath(), "CommonSettingsTests" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			foreach (var name in _names)
			{
				var setting = CommonSettingManager.Instance.GetSetting(name);
				if (setting != null) CommonSettingManager.Instance.Remove(setting);
			}
			if (Directory.Exists(_home)) Directory.Delete(_home, true);
		}

		[Fact]
		public void SetStoresEachTypeThatAFreshManagerReadsBack()
		{
			Assert.Equal(0, Program.Main(new[] { "set", "TestSetInt", "int", "42" }));
			// 9000000000 is beyond the Int range, so the value needs the Long type.
			Program.Main(new[] { "set", "TestSetLong", "Long", "9000000000" });
			Program.Main(new[] { "set", "TestSetString", "String", "hello" });
			Program.Main(new[] { "set", "TestSetBoolean", "Boolean", "true" });

			// A second manager, separate from the Instance that Main wrote through, does the
			// reading back.
			var manager = new CommonSettingManager();
			AssertLocal(manager, "TestSetInt", SettingType.Int, 42);
			AssertLocal(manager, "TestSetLong", SettingType.Long, 9000000000L);
			AssertLocal(manager, "TestSetString", SettingType.String, "hello");
			// a Boolean is stored as a DWord, which reads back as an Int
			AssertLocal(manager, "TestSetBoolean", SettingType.Int, 1);
			Assert.Null(manager.GetSetting("TestSetMissing"));
		}

		[Fact]
		public void ListPrintsOnlyTheNamesTheRegexMatches()
		{
			Program.Main(new[] { "set", "TestListAlpha", "String", "a" });
			Program.Main(new[] { "set", "TestListBeta", "String", "b" });

			// The lowercase pattern still finds "TestListAlpha", so list matching ignores case.
			var output = Capture("list", "testlista");
			Assert.Contains("TestListAlpha", output);
			Assert.DoesNotContain("TestListBeta", output);
			// An anchored pattern that matches nothing leaves only the message, once surrounding
			// whitespace is trimmed.
			Assert.Equal("No settings were found", Capture("list", "^TestListNone$").Trim());
		}

		[Theory]
		[InlineData("")]
		[InlineData("frobnicate")]
		[InlineData("set TestSetInt Double 1")]
		[InlineData("server --port 70000")]
		[InlineData("delete")]
		public void AnythingElseGetsTheUsageAndFails(string line)
		{
			var error = new StringWriter();
			var original = Console.Error;
			// Standard error is swapped for a buffer and restored in finally, so a failed
			// assertion can't leave later tests writing into it.
			Console.SetError(error);
			try
			{
				// Empty entries are dropped, so "" becomes an empty array, and FirstOrDefault in
				// Main then returns null.
				Assert.Equal(1, Program.Main(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
			}
			finally
			{
				Console.SetError(original);
			}
			Assert.StartsWith("Usage:", error.ToString());
		}

		[Fact]
		public void ServerWithOnlyAPortKeepsTheStoredAddress()
		{
			Run("server --address localhost --port 8080");
			// The second call passes a null address, and the test expects the stored address to
			// survive it.
			Run("server --port 9090");

			// The output is expected as name, type and value columns separated by whitespace.
			var output = Run("list ^Server");
			Assert.Matches(@"ServerAddress\s+String\s+localhost", output);
			Assert.Matches(@"ServerPort\s+Int\s+9090", output);
		}

		[Fact]
		public void DeleteRemovesTheMatchingSettingsOnlyWhenAnsweredY()
		{
			Run("set TestDeleteA1 Int 1");
			Run("set TestDeleteA2 Int 2");
			Run("set TestDeleteB Int 3");

			// Answering "n" must still show the prompt and keep every matching setting.
			Assert.Contains("Confirm? (Y/N)", Run("delete testdeletea", "n"));
			Assert.Contains("TestDeleteA1", Run("list"));
			Run("delete testdeletea", "y");
			var output = Run("list");
			Assert.DoesNotContain("TestDeleteA", output);
			Assert.Contains("TestDeleteB", output);
		}

		private static void AssertLocal(CommonSettingManager manager, string name, SettingType type, object value)
		{
			var setting = manager.GetSetting(name);
			// A missing setting would throw here, which fails the test.
			Assert.Equal(type, setting.Local.Type);
			Assert.Equal(value, setting.Local.Value);
		}

		private static string Capture(params string[] args)
		{
			var output = new StringWriter();
			var original = Console.Out;
			Console.SetOut(output);
			try
			{
				Program.Main(args);
			}
			finally
			{
				Console.SetOut(original);
			}
			return output.ToString();
		}

		// the built program at a terminal (util-linux script), as Console.ReadKey needs one for the Y/N answer
		private string Run(string arguments, string input = "")
		{
			// Only the program path is quoted, so the shell splits the arguments on spaces.
			var command = "mono '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CommonSettings.exe") + "' " + arguments;
			// script runs the command at a pseudo-terminal. -q drops its banners, -e returns the
			// child's exit code, -c gives the command, and /dev/null discards the typescript file.
			var info = new ProcessStartInfo("script", "-qec \"" + command + "\" /dev/null")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			// The program's settings then live under the per-test directory rather than the real
			// home.
			info.EnvironmentVariables["HOME"] = _home;
			info.EnvironmentVariables["TERM"] = "xterm";
			using (var process = Process.Start(info))
			{
				process.StandardInput.Write(input);
				// Closing standard input right after the answer lets the program reach end of
				// input instead of waiting.
				process.StandardInput.Close();
				// Output is read to the end before WaitForExit, so a full pipe can't block the
				// child while the test waits on it.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}
