using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUALANIX.Tests
{
	/// <summary>
	/// Runs the SQL Server stand-in on a new database file in a folder of its own, and the loader against it.
	/// </summary>
	public class StandIn : IDisposable {
		public const string Key = @"Software\Agency for Healthcare Research and Quality\Quality Indicators";
		public const string Header = "fips_stco sex_cat age_cat race_cat pop_1995 pop_1996 pop_1997 pop_1998 pop_1999 pop_2000 pop_2001 pop_2002 pop_2003 pop_2004 pop_2005 pop_2006";
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly Process server;

		public StandIn(string arguments) {
			Directory.CreateDirectory(folder);
			server = Start("dotnet", "\"" + Root + "/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll\" qualityindicators.db \"" + Root + "/src/area_population.sql\" " + arguments);
			server.StandardOutput.ReadLine();
		}

		Process Start(string file, string arguments) {
			ProcessStartInfo info = new ProcessStartInfo(file, arguments);
			info.WorkingDirectory = folder;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			return Process.Start(info);
		}

		/// <summary>Runs SQL on the database file with the sqlite3 tool; a row a line, its values separated by spaces.</summary>
		public string Sqlite(string sql) {
			Process sqlite = Start("sqlite3", "-separator \" \" qualityindicators.db \"" + sql + "\"");
			string output = sqlite.StandardOutput.ReadToEnd();
			sqlite.WaitForExit();
			return output;
		}

		public string Rows() {
			return Sqlite("SELECT * FROM area_population ORDER BY rowid");
		}

		/// <summary>Runs the loader as its window does, on a file of these lines, and returns its log.</summary>
		public string Load(params string[] lines) {
			string file = Path.Combine(folder, Path.GetRandomFileName());
			File.WriteAllLines(file, lines);
			return RunLoad(file);
		}

		/// <summary>Runs the loader as its window does, with these arguments, and returns its log.</summary>
		public static string RunLoad(params string[] args) {
			global.args = args;
			LoadPopulation form = new LoadPopulation();
			form.RunLoad();
			return form.Controls["LogWindow"].Text;
		}

		/// <summary>Shows the loader's window, which starts the load with these arguments, until it logs its last line; tells whether the window is still open.</summary>
		public static bool StaysOpen(params string[] args) {
			global.args = args;
			using (LoadPopulation form = new LoadPopulation()) {
				form.Show();
				DateTime end = DateTime.Now.AddSeconds(60);
				while (!form.IsDisposed && !form.Controls["LogWindow"].Text.Contains("Click the X") && DateTime.Now < end)
					Application.DoEvents();
				return !form.IsDisposed;
			}
		}

		/// <summary>A line of 16 values that differ from those of other rows.</summary>
		public static string Row(int n) {
			return string.Join(" ", new int[] {1001 + n, 1 + n % 2, 1 + n % 18, 1 + n % 3}.Concat(Enumerable.Range(0, 12).Select(y => 1000 * n + y)));
		}

		/// <summary>These rows as Rows reads them back.</summary>
		public static string Lines(params int[] numbers) {
			return string.Concat(numbers.Select(n => Row(n) + "\n"));
		}

		/// <summary>Writes the named IS_SQLSERVER_ values, given as name, value, name, value.</summary>
		public static void Settings(RegistryKey hive, params string[] values) {
			using (RegistryKey key = hive.CreateSubKey(Key)) {
				for (int i = 0; i < values.Length; i += 2)
					key.SetValue("IS_SQLSERVER_" + values[i], values[i + 1]);
			}
		}

		public static void ClearSettings() {
			Registry.CurrentUser.DeleteSubKeyTree(Key, false);
			Registry.LocalMachine.DeleteSubKeyTree(Key, false);
		}

		public void Dispose() {
			server.Kill();
			server.WaitForExit();
			// pooled connections to this stand-in would be handed to the next test
			System.Data.SqlClient.SqlConnection.ClearAllPools();
			ClearSettings();
			Directory.Delete(folder, true);
		}
	}
}
