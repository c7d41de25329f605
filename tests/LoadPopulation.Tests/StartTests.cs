/*
 * Running the loader with no file argument must log the missing-filename error and the closing
 * hint.
 */
using Xunit;

namespace QUALANIX.Tests
{
	public class StartTests
	{
		[Fact]
		public void RunLoadWithoutFileLogsTheError() {
			string log = StandIn.RunLoad();
			Assert.Contains("Error.  You must pass the filename to this program.", log);
			Assert.Contains("Click the X to close this window", log);
		}
	}
}
