using System;
using Microsoft.Win32;
using Xunit;

namespace QUALANIX.Tests
{
	public class SettingsTests
	{
		const string Default = @"Data Source=(local)\ahrqqi;Initial Catalog=qualityindicators;Integrated Security=SSPI";

		/// <summary>
		/// Each call starts from the default string and clears both hives afterwards, so the cases
		/// don't leak into one another.
		/// </summary>
		static string Dsn() {
			global.dsn = Default;
			new LoadPopulation().GetDatabaseDSNandHelpLocation();
			StandIn.ClearSettings();
			return global.dsn;
		}

		[Fact]
		public void RegistryChoosesTheConnectionString() {
			StandIn.Settings(Registry.CurrentUser, "SERVER", "db1", "DATABASE", "census", "AUTHENTICATION", "1", "USERNAME", "loader", "PASSWORD", "pw");
			Assert.Equal("Data Source=db1;Initial Catalog=census;User Id=loader;Password=pw;", Dsn());
			StandIn.Settings(Registry.CurrentUser, "SERVER", "db1", "AUTHENTICATION", "1");
			// Without USERNAME or PASSWORD, authentication 1 falls back to user sa with an empty
			// password.
			Assert.Equal("Data Source=db1;Initial Catalog=qualityindicators;User Id=sa;Password=;", Dsn());
			StandIn.Settings(Registry.CurrentUser, "SERVER", "db1", "AUTHENTICATION", "0");
			Assert.Equal("Data Source=db1;Initial Catalog=qualityindicators;Integrated Security=SSPI", Dsn());
			StandIn.Settings(Registry.CurrentUser, "DATABASE", "census", "AUTHENTICATION", "1");
			// With no SERVER, the registry values leave the default untouched.
			Assert.Equal(Default, Dsn());
			StandIn.Settings(Registry.LocalMachine, "SERVER", "db2", "AUTHENTICATION", "0");
			Assert.Equal("Data Source=db2;Initial Catalog=qualityindicators;Integrated Security=SSPI", Dsn());
		}

		[Fact]
		public void LoadThroughTheDefaultConnectionLandsTheRows() {
			using (StandIn db = new StandIn("-port 14331 -instance ahrqqi")) {
				global.dsn = Default;
				Environment.SetEnvironmentVariable("NTLM_USER_FILE", StandIn.Root + "/stubs/ntlm-user");
				Assert.Contains("Loaded 2 in", db.Load(StandIn.Header, StandIn.Row(1), StandIn.Row(2)));
				Assert.Equal(StandIn.Lines(1, 2), db.Rows());
			}
		}
	}
}
