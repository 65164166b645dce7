using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;

namespace DataImporter
{
	/// <summary>
	/// Imports the *.xml files of the polling folder through a rule file, an XSLT that yields
	/// &lt;objects&gt;&lt;object&gt;&lt;key&gt;value&lt;/key&gt;...&lt;/object&gt;&lt;/objects&gt;.
	/// </summary>
	public class xmlParser
	{
		/// <returns>True when at least one object was handed on.</returns>
		public bool HandleXml(string ruleFile)
		{
			bool handed = false;
			foreach (string file in Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir"), "*.xml"))
			{
				sharedMethods.Logger("Reading XML-File: " + Path.GetFileName(file));
				handed |= HandOn(file, path =>
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(path);
					return doc;
				}, ruleFile);
			}
			return handed;
		}

		/// <summary>
		/// Loads one source file as XML, transforms it with the XSLT and hands each object element's
		/// children to GenerateObject as key and value. A file that fails moves to the error folder.
		/// </summary>
		/// <returns>True when at least one object was handed on.</returns>
		internal static bool HandOn(string file, Func<string, XmlDocument> load, string xslt)
		{
			try
			{
				XslCompiledTransform transform = new XslCompiledTransform();
				transform.Load(xslt);
				XmlDocument result = new XmlDocument();
				using (XmlWriter writer = result.CreateNavigator().AppendChild())
				{
					transform.Transform(load(file), writer);
				}

				List<Dictionary<string, string>> objects = result.SelectNodes("/objects/object").Cast<XmlNode>()
					.Select(node => node.ChildNodes.OfType<XmlElement>().ToDictionary(e => e.Name, e => e.InnerText))
					.ToList();
				new sharedMethods().GenerateObject(objects, file);
				return objects.Any();
			}
			catch (Exception e)
			{
				sharedMethods.Logger("ERROR: File " + file + " could not be transformed with " + xslt + "\r\n" + e);
				sharedMethods.FileMove(file, CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
				return false;
			}
		}
	}
}
