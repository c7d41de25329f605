using System.Windows.Forms;
using Xunit;

namespace QUALANIX.Tests
{
	public class StartTests
	{
		[Fact]
		public void RunLoadWithoutFileLogsTheError() {
			global.args = new string[0];
			LoadPopulation form = new LoadPopulation();
			form.RunLoad();
			string log = form.Controls["LogWindow"].Text;
			Assert.Contains("Error.  You must pass the filename to this program.", log);
			Assert.Contains("Click the X to close this window", log);
		}
	}
}
