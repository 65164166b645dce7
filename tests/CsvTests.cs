/*
 * Runs the built DataImporter end to end on CSV files in a fresh temporary installation per test,
 * with settings given as "-c key value" arguments after those of main.cfg, and then checks the
 * library database through sqlite3 queries, the program's printed output and the folder a source
 * file ended in. In the sqlite3 results "|" separates columns and "\n" rows. The database already
 * holds one object (COUNT(*) is 1 before any import), which is why most queries filter with objID
 * > 1 or by name.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DataImporter.Tests
{
	public class CsvTests
	{
		/// <summary>
		/// Settings that every CSV test starts from. Tests append further "-c" pairs, and the last
		/// test appends one for a key already set here, expecting the later value to be the one
		/// that counts.
		/// </summary>
		private static readonly string[] CsvSettings =
		{
			"-c", "gtl_dataimporter_csv_rule_file", "rule.txt",
			"-c", "gtl_dataimporter_csv_header_bool", "1",
			"-c", "gtl_dataimporter_csv_separator_char", ";"
		};

		/// <summary>
		/// A PNG starts with an 8-byte signature, a 4-byte chunk length and the 4-byte type IHDR,
		/// so bytes 16 to 19 hold the width, big-endian; bytes 00 00 00 28 give 40.
		/// </summary>
		internal static int PngWidth(string file)
		{
			byte[] png = File.ReadAllBytes(file);
			return (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
		}

		[Fact]
		public void CsvWithHeaderIsWrittenWithTreeValuesAndThumbnails()
		{
			using Install install = new Install();
			// Secret is listed as not searchable, and the expected srcParamValues show no Secret
			// entry. The quoted "Bracket; steel" keeps its separator, "Steel|Zinc" is split by the
			// multiple value separator into two Material entries, and P-2's empty Image column
			// leaves its image empty.
			install.Sql("INSERT INTO tblnonesearchableparameters (name) VALUES ('Secret')");
			install.Write("rule.txt", "name=Number\ntitleEN=Title\ntree=Parent\nMaterial=Material\nSecret=Secret\ndim_Length=Length\nthumbnail=Image\n");
			string image = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(WindchillServer.SampleData, "gearbox.png")));
			install.Write("data/polling/parts.csv",
				"Number;Title;Parent;Material;Secret;Length;Image\n" +
				"P-1;\"Bracket; steel\";root;Steel|Zinc;s1;40;" + image + "\n" +
				"P-2;Plate;P-1;Alu;s2;7;\n");

			install.Run(new[] { "-c", "gtl_dataimporter_multiple_value_separator", "|", "-c", "gtl_dataimporter_db_thumbnail_path", "thumbs" }.Concat(CsvSettings).ToArray());

			Assert.Equal("P-1|Bracket; steel|;Material=Steel;Material=Zinc;|;Length=40;|P-1.png\nP-2|Plate|;Material=Alu;|;Length=7;|",
				install.Sql("SELECT name, titleEN, srcParamValues, srcDimValues, image FROM tblobjects WHERE objID > 1 ORDER BY name"));
			// The parent "root" resolves to the object the database already holds.
			Assert.Equal("P-1|root\nP-2|P-1", install.Sql("SELECT c.name, p.name FROM tbltree t JOIN tblobjects c ON c.objID = t.cID JOIN tblobjects p ON p.objID = t.pID ORDER BY c.name"));
			Assert.Equal(40, PngWidth(install.Full("thumbs/img_w40/P-1.png")));
			Assert.Equal(100, PngWidth(install.Full("thumbs/img_w100/P-1.png")));
			Assert.Equal(48, PngWidth(install.Full("thumbs/img/P-1.png")));
			Assert.True(install.Exists("data/success/parts.csv"));
		}

		[Fact]
		public void ASecondImportMergesSkipsUnchangedAndFindsObjectsByParameter()
		{
			using Install install = new Install();
			// Two objects named Dup, so the import's line for Dup matches more than one object and
			// must not be saved.
			install.Sql("INSERT INTO tblobjects (objID, name) VALUES (7, 'Dup'), (8, 'Dup')");
			// "\\t" passes the two characters backslash and t, while the files contain real tab
			// characters. Without a header the rule files map keys to column numbers.
			string[] settings = { "-c", "gtl_dataimporter_csv_header_bool", "0", "-c", "gtl_dataimporter_csv_separator_char", "\\t",
				"-c", "gtl_dataimporter_change_parameter", "ModifyDate", "-c", "gtl_dataimporter_reverse_lookup_parameter", "Code" };
			install.Write("first.txt", "ModifyDate=0\nname=1\ntitleDE=2\nMaterial=3\nCode=4\n");
			install.Write("data/polling/first.csv", "2026-01-01\tP-1\tHalter\tSteel\tC1\n2026-01-01\tP-2\tPlatte\tAlu\tC2\n2026-01-01\tP-3\tDrei\tIron\tC3\n");
			install.Run(new[] { "-c", "gtl_dataimporter_csv_rule_file", "first.txt" }.Concat(settings).ToArray());

			install.Write("second.txt", "ModifyDate=0\nname=1\ntitleEN=2\nFinish=3\nCode=4\n");
			// Against the first import: P-1 has a newer ModifyDate and is merged (titleDE kept,
			// titleEN and Finish added). P-2 has the same date and is left alone. The third line
			// has no name and is found through Code=C3, so it updates P-3. The Dup line hits two
			// objects.
			install.Write("data/polling/second.csv", "2026-02-01\tP-1\tHolder\tMatt\tC1\n2026-01-01\tP-2\tPlate\tGloss\tC2\n2026-03-01\t\tThree\tRough\tC3\n2026-03-01\tDup\tTwice\tRough\tC4\n");
			string output = install.Run(new[] { "-c", "gtl_dataimporter_csv_rule_file", "second.txt" }.Concat(settings).ToArray());

			Assert.Equal(
				"P-1|Halter|Holder|;Code=C1;Material=Steel;ModifyDate=2026-02-01;Finish=Matt;\n" +
				"P-2|Platte||;ModifyDate=2026-01-01;Material=Alu;Code=C2;\n" +
				"P-3|Drei|Three|;Code=C3;Material=Iron;ModifyDate=2026-03-01;Finish=Rough;",
				install.Sql("SELECT name, titleDE, titleEN, srcParamValues FROM tblobjects WHERE name LIKE 'P-%' ORDER BY name"));
			Assert.Contains("Object P-2 didn't change since last update", output);
			Assert.Contains("Object Dup is multiple times inside the table", output);
			// Neither the nameless line nor the Dup line created a row.
			Assert.Equal("", install.Sql("SELECT * FROM tblobjects WHERE name = '' OR titleEN = 'Twice'"));
			Assert.True(install.Exists("data/success/second.csv"));
		}

		[Fact]
		public void AnEmptyLibraryGetsItsFirstObjectAndTreeLink()
		{
			using Install install = new Install();
			// Emptying both tables shows the numbering of a library with no objects: the first
			// object gets objID 1 and the first tree row tID 1.
			install.Sql("DELETE FROM tblobjects; DELETE FROM tbltree;");
			install.Write("rule.txt", "name=Number\ntree=Parent\n");
			install.Write("data/polling/parts.csv", "Number;Parent\nP-1;\nP-2;P-1\n");

			install.Run(CsvSettings);

			Assert.Equal("1|P-1\n2|P-2", install.Sql("SELECT objID, name FROM tblobjects ORDER BY objID"));
			Assert.Equal("1|1|2", install.Sql("SELECT tID, pID, cID FROM tbltree"));
		}

		[Fact]
		public void AFileRejectedAtATemplateColumnIsNotSavedWithAnotherSource()
		{
			using Install install = new Install();
			// The column number -1 fits no column, so the CSV is rejected. The XSLT ignores its
			// input and always yields the one object X-1.
			install.Write("rule.txt", "name=Number\ntitleEN=-1\n");
			install.Write("data/polling/bad.csv", "Number;Title\nP-1;Bracket\n");
			install.Write("rule.xslt", "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><objects><object><name>X-1</name></object></objects></xsl:template></xsl:stylesheet>");
			install.Write("data/polling/parts.xml", "<parts/>");

			string output = install.Run(CsvSettings.Concat(new[] { "-c", "gtl_dataimporter_xml_rule_file", "rule.xslt" }).ToArray());

			Assert.Contains("doesn't fit the necessary format", output);
			// Only X-1 was saved, so the rejected CSV's P-1 did not go into the database with the
			// XML file's objects.
			Assert.Equal("X-1", install.Sql("SELECT group_concat(name) FROM tblobjects WHERE objID > 1"));
			Assert.True(install.Exists("data/error/bad.csv"));
			Assert.True(install.Exists("data/success/parts.xml"));
		}

		/// <summary>
		/// Every case uses the header Number;Title;Material and rule.txt. The five cases are: a
		/// comma instead of ";", an unclosed quote, a rule without name, a rule that also asks for
		/// Material, and a rule naming the missing column Nr.
		/// </summary>
		[Theory]
		[InlineData("name=Number\ntitleEN=Title\n", "P-1;Bracket\nP-2,Plate\n", "does not contain the right Separator")]
		[InlineData("name=Number\ntitleEN=Title\n", "P-1;Bracket\nP-2;\"Plate\n", "There is an odd number of textqualifieres")]
		[InlineData("id=Number\ntitleEN=Title\n", "P-1;Bracket\n", "does not contain the necessary attribute \"name\"")]
		[InlineData("name=Number\ntitleEN=Title\nMaterial=Material\n", "P-1;Bracket\n", "does not contain the right amount of separators")]
		[InlineData("name=Nr\ntitleEN=Title\n", "P-1;Bracket\n", "does not fit into the current template")]
		public void ABadCsvFileGoesToTheErrorFolderAndNoneOfItIsWritten(string rule, string lines, string error)
		{
			using Install install = new Install();
			install.Write("rule.txt", rule);
			install.Write("data/polling/bad.csv", "Number;Title;Material\n" + lines);

			string output = install.Run(CsvSettings);

			Assert.Contains(error, output);
			Assert.True(install.Exists("data/error/bad.csv"));
			// A count of 1 means only the object that was already there remains.
			Assert.Equal("1", install.Sql("SELECT COUNT(*) FROM tblobjects"));
		}

		/// <summary>
		/// The last column is the folder a.csv should end in. For a bad CSV setting the file is
		/// left in polling. For a bad sleeptime it is still imported and goes to success.
		/// </summary>
		[Theory]
		[InlineData("gtl_dataimporter_csv_header_bool", "maybe", "Value has to be:True/False/1/0", "polling")]
		[InlineData("gtl_dataimporter_csv_separator_char", ";;", "must not contain more than one character", "polling")]
		[InlineData("gtl_dataimporter_csv_rule_file", "missing.txt", "\"gtl_dataimporter_csv_rule_file\" does not exist or is defined wrong", "polling")]
		[InlineData("gtl_dataimporter_sleeptime_int", "soon", "Badly set sleeptime", "success")]
		public void CsvSettingsOfTheWrongTypeAreReported(string key, string value, string error, string folder)
		{
			using Install install = new Install();
			install.Write("rule.txt", "name=Number\ntitleEN=Title\n");
			install.Write("data/polling/a.csv", "Number;Title\nP-1;Bracket\n");

			string output = install.Run(CsvSettings.Concat(new[] { "-c", key, value }).ToArray());

			Assert.Contains(error, output);
			Assert.True(install.Exists("data/" + folder + "/a.csv"));
		}
	}
}
