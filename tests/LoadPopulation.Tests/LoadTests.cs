using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace QUALANIX.Tests
{
	public class LoadTests
	{
		[Fact]
		public void LoadReplacesTheTableWithTheFilesRows() {
			using (StandIn db = new StandIn("-port 14330")) {
				StandIn.Settings(Registry.CurrentUser, "SERVER", "localhost,14330", "AUTHENTICATION", "1");
				// The stray row 99999 must be gone afterwards, showing that the load empties the
				// table first.
				db.Sqlite("INSERT INTO area_population (fips_stco) VALUES (99999)");
				string log = db.Load(new string[] {StandIn.Header}.Concat(Enumerable.Range(0, 7).Select(StandIn.Row)).ToArray());
				// Seven rows go in as a batch of five, then the remaining two.
				Assert.Contains("Adding the remaining 2 rows.", log);
				Assert.Contains("Loaded 7 in", log);
				Assert.Equal(StandIn.Lines(0, 1, 2, 3, 4, 5, 6), db.Rows());
			}
		}

		[Fact]
		public void LoadFileSkipsBadLinesAndStopsOnErrors() {
			using (StandIn db = new StandIn("-port 14330")) {
				StandIn.Settings(Registry.CurrentUser, "SERVER", "localhost,14330", "AUTHENTICATION", "1");
				string bad = "1001 1 x 1";
				string log = db.Load(StandIn.Header, bad, StandIn.Row(1), "1001 1 3", bad, "", bad, StandIn.Row(2));
				Assert.Contains("Loaded 2 in", log);
				Assert.Equal(StandIn.Lines(1, 2), db.Rows());

				Assert.Contains("Too many errors. quitting", db.Load(StandIn.Header, bad, bad, bad, bad, bad, bad, StandIn.Row(3)));
				// The table ends empty, so rows 1 and 2 from the load before are gone too.
				Assert.Equal("", db.Rows());

				Assert.Contains("The file is empty", db.Load());
				Assert.True(StandIn.StaysOpen("no such file.txt"));

				// sex_cat 300 doesn't fit its tinyint: the insert fails, in a batch of five or alone
				string tooLarge = "1001 300 1 1 1 2 3 4 5 6 7 8 9 10 11 12";
				Assert.DoesNotContain("Loaded", db.Load(StandIn.Header, StandIn.Row(1), tooLarge, StandIn.Row(2), StandIn.Row(3), StandIn.Row(4)));
				Assert.Equal("", db.Rows());
				Assert.DoesNotContain("Loaded", db.Load(StandIn.Header, StandIn.Row(1), StandIn.Row(2), StandIn.Row(3), StandIn.Row(4), StandIn.Row(5), tooLarge));

				StandIn.Settings(Registry.CurrentUser, "SERVER", "localhost,1");
				Assert.Contains("Error opening database", db.Load(StandIn.Header, StandIn.Row(1)));
			}
		}
	}
}
