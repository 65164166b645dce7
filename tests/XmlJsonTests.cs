/*
 * Checks the XML and JSON paths: XML files in polling are transformed by the XSLT rule file into
 * object rows, and files that fail to parse, or JSON files the importer does not know, are moved
 * to the error folder.
 */
using Xunit;

namespace DataImporter.Tests
{
	public class XmlJsonTests
	{
		[Fact]
		public void XmlFilesAreImportedThroughTheRuleXslt()
		{
			using Install install = new Install();
			// The stylesheet maps the part attributes to name, status and a dim_Mass field, with
			// the element text as titleEN. The dim_ prefix makes mass land in srcDimValues as
			// ";Mass=5;".
			install.Write("rule.xslt",
				"<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><objects>" +
				"<xsl:for-each select=\"parts/part\"><object><name><xsl:value-of select=\"@no\"/></name><titleEN><xsl:value-of select=\".\"/></titleEN>" +
				"<status><xsl:value-of select=\"@status\"/></status><dim_Mass><xsl:value-of select=\"@mass\"/></dim_Mass></object></xsl:for-each>" +
				"</objects></xsl:template></xsl:stylesheet>");
			install.Write("data/polling/parts.xml", "<parts><part no=\"X-1\" status=\"2\" mass=\"5\">Axle</part><part no=\"X-2\" status=\"3\" mass=\"1\">Nut</part></parts>");
			// The unclosed element makes this file fail to parse, and it must go to error while
			// parts.xml still succeeds.
			install.Write("data/polling/broken.xml", "<parts><part no=\"X-3\">");

			install.Run("-c", "gtl_dataimporter_xml_rule_file", "rule.xslt");

			Assert.Equal("X-1|Axle|2|;Mass=5;\nX-2|Nut|3|;Mass=1;", install.Sql("SELECT name, titleEN, status, srcDimValues FROM tblobjects WHERE objID > 1 ORDER BY name"));
			Assert.True(install.Exists("data/success/parts.xml"));
			Assert.True(install.Exists("data/error/broken.xml"));
		}

		[Fact]
		public void AJsonFileInThePollingFolderGoesToTheErrorFolder()
		{
			using Install install = new Install();
			// A JSON file placed in polling directly is rejected by name and moved to error.
			install.Write("data/polling/objects.json", "{}");

			string output = install.Run();

			Assert.Contains("ERROR: Unknown JSON-File objects.json", output);
			Assert.True(install.Exists("data/error/objects.json"));
		}
	}
}
