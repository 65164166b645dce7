// Stand-in for the Windchill PLM server, which can't be had here. It answers only the requests
// that DataImporter makes, computing each answer from a data folder:
//   mono Windchill.exe <port> <data folder> <user> <password>
// The data folder holds objects.json ({"objects":[{"ID","ModifyStamp","Thumbnail"?,...}],
// "savedSearches":[{"Name","ID","Type"?}]}) and the thumbnail images that objects name.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windchill
{
	internal static class Program
	{
		private const int PageSize = 25;
		private static string dataDir;
		private static JObject data;

		private static void Main(string[] args)
		{
			dataDir = args[1];
			data = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "objects.json")));
			string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("Windchill stand-in listening on http://127.0.0.1:" + args[0]);

			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl);
					if (context.Request.Headers["Authorization"] != credentials)
					{
						context.Response.StatusCode = 401;
						context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Windchill\"");
						Send(context, "text/plain", Encoding.UTF8.GetBytes("Unauthorized"));
					}
					else
					{
						Answer(context);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
					context.Response.StatusCode = 500;
					Send(context, "text/plain", Encoding.UTF8.GetBytes(e.Message));
				}
			}
		}

		private static void Answer(HttpListenerContext context)
		{
			string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
			string server = context.Request.Url.GetLeftPart(UriPartial.Authority);
			JArray objects = (JArray)data["objects"];
			Match match;

			if (path == "/wtcore/jsp/solrino/GET.jsp" && context.Request.QueryString["action"] == "GetAllObjectsZipped")
			{
				using MemoryStream zip = new MemoryStream();
				using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
				using (StreamWriter writer = new StreamWriter(archive.CreateEntry("objects.json").Open()))
				{
					writer.Write(new JObject(new JProperty("objects", objects)).ToString());
				}
				Send(context, "application/zip", zip.ToArray());
			}
			else if (path == "/servlet/odata/v1/SavedSearch/SavedQueries")
			{
				string name = Regex.Match(context.Request.QueryString["$filter"] ?? "", "^Name eq '(.*)'$").Groups[1].Value;
				SendJson(context, new JObject(new JProperty("value", new JArray(data["savedSearches"]
					.Where(s => (string)s["Name"] == name)
					.Select(s => new JObject(new JProperty("Name", s["Name"]), new JProperty("ID", s["ID"])))))));
			}
			else if ((match = Regex.Match(path, @"^/servlet/odata/[^/]+/SavedSearch/SavedQueries\('([^']*)'\)/PTC\.SavedSearch\.ExecuteSavedSearch\(Keyword='([^']*)'\)$")).Success)
			{
				// The objects of the search's Type (all without one), narrowed to those whose
				// Name or Number holds the keyword, one page of PageSize from $skiptoken.
				JToken search = data["savedSearches"].First(s => (string)s["ID"] == match.Groups[1].Value);
				string keyword = match.Groups[2].Value;
				JToken[] found = objects
					.Where(o => search["Type"] == null || (string)o["Type"] == (string)search["Type"])
					.Where(o => keyword == "" || new[] { "Name", "Number" }.Any(k => ((string)o[k] ?? "").IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0))
					.ToArray();
				int skip = int.Parse(context.Request.QueryString["$skiptoken"] ?? "0");
				JObject page = new JObject(new JProperty("value", new JArray(found.Skip(skip).Take(PageSize))));
				if (skip + PageSize < found.Length)
				{
					page.Add("@odata.nextLink", server + context.Request.Url.AbsolutePath + "?$skiptoken=" + (skip + PageSize));
				}
				SendJson(context, page);
			}
			else if (path.StartsWith("/servlet/rest/") && (match = Regex.Match(context.Request.RawUrl, @"(\d+)$")).Success)
			{
				// The N most recently modified objects, newest first; all of them for N = 0. Each
				// item's attributes are a list of key/value pairs.
				int count = int.Parse(match.Groups[1].Value);
				var newest = objects.OrderByDescending(o => (DateTime)o["ModifyStamp"]).Take(count == 0 ? objects.Count : count);
				SendJson(context, new JObject(new JProperty("items", new JArray(newest.Select(o =>
					new JObject(new JProperty("ID", o["ID"]), new JProperty("attributes", new JArray(((JObject)o).Properties()
						.Where(p => p.Name != "ID")
						.Select(p => new JObject(new JProperty("key", p.Name == "ModifyStamp" ? "thePersistInfo.modifyStamp" : p.Name), new JProperty("value", p.Value)))))))))));
			}
			else if ((match = Regex.Match(path, @"^/servlet/odata/v1/CADDocumentMgmt/CADDocuments\('([^']*)'\)/Representations$")).Success)
			{
				JToken thumbnail = objects.FirstOrDefault(o => (string)o["ID"] == match.Groups[1].Value)?["Thumbnail"];
				SendJson(context, new JObject(new JProperty("value", thumbnail == null ? new JArray() : new JArray(
					new JObject(new JProperty("TwoDThumbnailURL", new JObject(new JProperty("URL", server + "/thumbnails/" + Uri.EscapeDataString((string)thumbnail)))))))));
			}
			else if (path.StartsWith("/thumbnails/") && File.Exists(Path.Combine(dataDir, Path.GetFileName(path))))
			{
				Send(context, "image/png", File.ReadAllBytes(Path.Combine(dataDir, Path.GetFileName(path))));
			}
			else
			{
				context.Response.StatusCode = 404;
				Send(context, "text/plain", Encoding.UTF8.GetBytes("Not found"));
			}
		}

		private static void SendJson(HttpListenerContext context, JObject json)
		{
			Send(context, "application/json", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
		}

		private static void Send(HttpListenerContext context, string contentType, byte[] body)
		{
			context.Response.ContentType = contentType;
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
	}
}
