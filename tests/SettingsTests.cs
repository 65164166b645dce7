/*
 * Runs the importer against a temporary install and checks how settings are layered and logged:
 * main.cfg first, then files given with -p, then single keys given with -c. It also checks that a
 * bad main.cfg line or an unusable library database stops the run before anything is imported.
 */
using System.IO;
using Xunit;

namespace DataImporter.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void MainCfgThenPFilesThenCArgumentsAreLoggedToTheWholeRunLog()
		{
			using Install install = new Install(Install.DefaultCfg + "gtl_dataimporter_change_parameter = FromMain\ngtl_dataimporter_multiple_value_separator = |\ngtl_dataimporter_wc_login_password = pw-in-main\n");
			install.Write("extra.cfg", "gtl_dataimporter_change_parameter = FromP\ngtl_dataimporter_log_dir = logs\n");

			// The order of the arguments matters here: main.cfg, then extra.cfg, then -c each set
			// change_parameter, so the value that wins must be FromC; the unknown key and the
			// trailing write_log with no value must not stop the run.
			string output = install.Run("-p", "extra.cfg", "-c", "gtl_dataimporter_change_parameter", "FromC", "-c", "gtl_dataimporter_no_such_key", "1", "-c", "gtl_dataimporter_write_log");

			// The log is read from the logs folder named in extra.cfg, so this only passes if the
			// -p file's log_dir was applied.
			string log = install.Log("logs");
			Assert.Contains("Configuration settings as found in: main.cfg", log);
			Assert.Contains("ERROR: Configoption \"gtl_dataimporter_no_such_key\" is invalid", log);
			// Only the text after "Final Configuration" is searched, because earlier sections of
			// the log still list FromMain and FromP.
			Assert.Contains("Key: gtl_dataimporter_change_parameter Value: FromC", log.Substring(log.IndexOf("Final Configuration")));
			Assert.Contains("Key: gtl_dataimporter_multiple_value_separator Value: |", log);
			Assert.Contains("Key: gtl_dataimporter_wc_login_password Value: [encrypted]", log);
			// The plain password must appear neither on the console nor in the log, not just be
			// masked in the final listing.
			Assert.DoesNotContain("pw-in-main", output + log);
			Assert.Contains("Library Version = 1.9", log);
			// With log_dir moved by the -p file, the default log location must stay empty.
			Assert.Equal("", install.Log());
			foreach (string dir in new[] { "polling", "success", "error" })
			{
				Assert.True(Directory.Exists(install.Full("data/" + dir)));
			}

			// This second run has no -p file, so the log folder is data/log, which must get no
			// files when write_log is 0.
			install.Run("-c", "gtl_dataimporter_write_log", "0");
			Assert.Empty(Directory.GetFiles(install.Full("data/log")));
		}

		[Theory]
		[InlineData("gtl_dataimporter_colour = red", "Key \"gtl_dataimporter_colour\" from file\"main.cfg\" does not exist")]
		[InlineData("gtl_dataimporter_sleeptime_int 0", "Line \"gtl_dataimporter_sleeptime_int 0\" has an invalid format")]
		public void AnInvalidMainCfgLineEndsTheRun(string line, string error)
		{
			using Install install = new Install(Install.DefaultCfg + line + "\n");

			string output = install.Run();

			Assert.Contains(error, output);
			// The run must end before the data folders are created and before the final
			// configuration is printed.
			Assert.False(Directory.Exists(install.Full("data/success")));
			Assert.DoesNotContain("Final Configuration", output);
		}

		[Theory]
		[InlineData(null, "A path to a database is mandatory!")]
		[InlineData("2.0", "database version other than 1.9")]
		[InlineData("", "Could not connect to Database")]
		public void WithoutTheLibraryDatabaseVersionNothingIsImported(string version, string error)
		{
			using Install install = new Install(version == null ? "gtl_dataimporter_sleeptime_int = 0\n" : Install.DefaultCfg);
			// In the null case the concatenation writes an empty version, but that run never
			// reaches the database.
			install.Sql("UPDATE tblversion SET version = '" + version + "'");
			if (version == "")
			{
				// Deleting the database file makes the empty-version case fail at connecting, not
				// at the version check.
				File.Delete(install.Full("data/library.db"));
			}
			install.Write("data/polling/a.csv", "x");

			string output = install.Run();

			Assert.Contains(error, output);
			// The CSV must stay in polling and no CSV processing may start, whichever check
			// failed.
			Assert.True(install.Exists("data/polling/a.csv"));
			Assert.DoesNotContain("CSV-Files", output);
		}
	}
}
