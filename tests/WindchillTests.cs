/*
 * Runs the importer against a local WindchillServer that serves sample data, and checks the
 * imported rows through SQL on the install's database. The imports covered are the zipped WebApi
 * export, paged saved searches, date-limited REST queries, encrypted or wrong credentials, and
 * thumbnails fetched by object id or URL. Each test starts a fresh server and install and passes
 * the connection settings as -c arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DataImporter.Tests
{
	public class WindchillTests
	{
		private static readonly string RestXslt = Path.Combine(WindchillServer.SampleData, "rest.xslt");
		private static readonly string WebApiXslt = Path.Combine(WindchillServer.SampleData, "webapi.xslt");

		/// <summary>
		/// Builds the -c triples for server URL, plain login name and password, then appends the
		/// caller's extra arguments.
		/// </summary>
		private static string[] Settings(WindchillServer server, params string[] more)
		{
			return new[] { "-c", "gtl_dataimporter_wc_server", server.Url, "-c", "gtl_dataimporter_wc_login_name", "wcadmin", "-c", "gtl_dataimporter_wc_login_password", "secret" }.Concat(more).ToArray();
		}

		[Fact]
		public void WebApiImportsTheZippedObjects()
		{
			using WindchillServer server = new WindchillServer(WindchillServer.SampleData);
			using Install install = new Install();

			install.Run(Settings(server, "-c", "gtl_dataimporter_wc_webapi_xslt", WebApiXslt));

			// Counting only objID above 1 leaves out the rows the install already holds, so the 30
			// sample objects are counted alone.
			Assert.Equal("30", install.Sql("SELECT COUNT(*) FROM tblobjects WHERE objID > 1"));
			Assert.Equal("CAD-1021|Gearbox|;Type=EPMDocument;State=INWORK;ModifyDate=2026-10-01T10:30:00Z;", install.Sql("SELECT name, titleEN, srcParamValues FROM tblobjects WHERE name = 'CAD-1021'"));
			// After a WebApi import the polling folder must be empty and exactly one JSON file is
			// kept in success.
			Assert.Empty(Directory.GetFileSystemEntries(install.Full("data/polling")));
			Assert.Single(Directory.GetFiles(install.Full("data/success"), "*.json"));
		}

		[Fact]
		public void SavedSearchImportsEveryPage()
		{
			using WindchillServer server = new WindchillServer(WindchillServer.SampleData);
			using Install install = new Install();

			install.Run(Settings(server, "-c", "gtl_dataimporter_wc_rest_xslt", RestXslt, "-c", "gtl_dataimporter_wcSearch_name", "All objects"));

			Assert.Equal("30", install.Sql("SELECT COUNT(*) FROM tblobjects WHERE objID > 1"));
			// A saved search that spans two pages leaves one numbered JSON file per page in
			// success.
			Assert.True(install.Exists("data/success/_wcRest0.json"));
			Assert.True(install.Exists("data/success/_wcRest1.json"));
		}

		[Theory]
		[InlineData("", "", "A,B,C,D,E")]
		[InlineData("7", "1", "A,B")]
		[InlineData("200", "2", "A,B,C,D,E")]
		public void RestQueryImportsTheObjectsModifiedWithinTheDays(string days, string interval, string names)
		{
			using Install install = new Install();
			// Five objects aged 1, 3, 10, 40 and 100 days get the names A to E. With days 7 and
			// interval 1 only A and B fall inside the window. Empty settings and days 200 with
			// interval 2 both import all five.
			install.Write("wc/objects.json", "{\"savedSearches\": [], \"objects\": [" + string.Join(",", new[] { 1, 3, 10, 40, 100 }.Select((age, i) =>
				"{\"ID\": \"OR:wt.part.WTPart:" + i + "\", \"Number\": \"" + (char)('A' + i) + "\", \"ModifyStamp\": \"" + DateTime.UtcNow.AddDays(-age).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}")) + "]}");
			using WindchillServer server = new WindchillServer(install.Full("wc"));

			install.Run(Settings(server, "-c", "gtl_dataimporter_wc_rest_xslt", RestXslt, "-c", "gtl_dataimporter_wc_rest_query", server.Url + "/servlet/rest/query?count=",
				"-c", "gtl_dataimporter_rest_query_days", days, "-c", "gtl_dataimporter_rest_query_int", interval));

			// The inner ORDER BY makes group_concat give a stable list such as "A,B".
			Assert.Equal(names, install.Sql("SELECT group_concat(name) FROM (SELECT name FROM tblobjects WHERE objID > 1 ORDER BY name)"));
		}

		/// <summary>
		/// The settings form of an encrypted login value, the reverse of CfgParser's SplitKey, Decrypt and
		/// DePepper: filler after each character, encrypted with a key, the key mixed into the odd places of
		/// the Base64 text, and as many marker characters as the text is longer than the key.
		/// </summary>
		private static string Encrypted(string value, char marker)
		{
			const string key = "Key42";
			// The IV is 32 bytes because the block size is 256 bits.
			byte[] salt = new byte[32];
			byte[] iv = new byte[32];
			using (RandomNumberGenerator random = RandomNumberGenerator.Create())
			{
				random.GetBytes(salt);
				random.GetBytes(iv);
			}
			// Each character is followed by a filler, so "ab" becomes the bytes of "a~b~".
			byte[] peppered = Encoding.UTF8.GetBytes(string.Concat(value.Select(c => c + "~")));
			using Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(key, salt, 1000);
			using RijndaelManaged rijndael = new RijndaelManaged { BlockSize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
			using ICryptoTransform encryptor = rijndael.CreateEncryptor(password.GetBytes(32), iv);
			// The salt and the IV are written in front of the ciphertext. For "secret", 12 bytes
			// pad to one 32-byte block, giving 96 bytes and 128 Base64 characters.
			string message = Convert.ToBase64String(salt.Concat(iv).Concat(encryptor.TransformFinalBlock(peppered, 0, peppered.Length)).ToArray());
			// The first five message characters alternate with the key characters. With a
			// 128-character message this adds 123 marker characters.
			return string.Concat(key.Select((c, i) => message[i].ToString() + c)) + message.Substring(key.Length) + new string(marker, message.Length - key.Length);
		}

		[Theory]
		[InlineData("encrypted", "30", "Request WT Server")]
		[InlineData("wrong", "0", "(401) Unauthorized")]
		[InlineData("missing", "0", "ERROR: Invalid Windchill username and/or password")]
		public void CredentialsAreCheckedByTheServer(string login, string count, string logged)
		{
			using WindchillServer server = new WindchillServer(WindchillServer.SampleData);
			using Install install = new Install();
			// The three cases are encrypted name and password, a plain wrong password, and no
			// credentials at all.
			string[] credentials =
				login == "encrypted" ? new[] { "-c", "gtl_dataimporter_wc_login_name_encrypted", Encrypted("wcadmin", '-'), "-c", "gtl_dataimporter_wc_login_password_encrypted", Encrypted("secret", '!') } :
				login == "wrong" ? new[] { "-c", "gtl_dataimporter_wc_login_name", "wcadmin", "-c", "gtl_dataimporter_wc_login_password", "guess" } :
				new string[0];

			// Settings() is not used here, because it would always add the plain login and hide
			// the missing and encrypted cases.
			string output = install.Run(new[] { "-c", "gtl_dataimporter_wc_server", server.Url, "-c", "gtl_dataimporter_wc_rest_xslt", RestXslt, "-c", "gtl_dataimporter_wcSearch_name", "All objects" }.Concat(credentials).ToArray());

			Assert.Contains(logged, output);
			Assert.Equal(count, install.Sql("SELECT COUNT(*) FROM tblobjects WHERE objID > 1"));
		}

		[Fact]
		public void ThumbnailsComeFromTheServerByIdOrUrl()
		{
			using WindchillServer server = new WindchillServer(WindchillServer.SampleData);
			using Install install = new Install();
			// The rule file maps CSV column 0 to the name and column 1 to the thumbnail.
			install.Write("rule.txt", "name=0\nthumbnail=1\n");
			// P-8 points to a thumbnail the server does not have, so it must end up with no image.
			install.Write("data/polling/parts.csv", "P-9;" + server.Url + "/thumbnails/gearbox.png\nP-8;" + server.Url + "/thumbnails/missing.png\n");

			install.Run(Settings(server, "-c", "gtl_dataimporter_wc_rest_xslt", RestXslt, "-c", "gtl_dataimporter_wcSearch_name", "CAD documents", "-c", "gtl_dataimporter_db_thumbnail_path", "thumbs",
				"-c", "gtl_dataimporter_csv_rule_file", "rule.txt", "-c", "gtl_dataimporter_csv_header_bool", "0", "-c", "gtl_dataimporter_csv_separator_char", ";"));

			// The CAD documents from the search and P-9 from the CSV get images, but P-8 does not.
			Assert.Equal("CAD-1021|CAD-1021.png\nCAD-1023|CAD-1023.png\nP-9|P-9.png", install.Sql("SELECT name, image FROM tblobjects WHERE image IS NOT NULL ORDER BY name"));
			// Thumbnails found by object id go to img_w40 at width 40, while the one from the CSV
			// URL goes to img at width 48.
			Assert.Equal(40, CsvTests.PngWidth(install.Full("thumbs/img_w40/CAD-1021.png")));
			Assert.Equal(48, CsvTests.PngWidth(install.Full("thumbs/img/P-9.png")));
		}
	}
}
