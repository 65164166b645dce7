using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace DataImporter
{
	/// <summary>
	/// Logging, file handling, database access and the object pipeline that all importers share.
	/// GenerateObject keeps the objects of every source file until SaveFile writes them and moves
	/// each file to the success or error folder.
	/// </summary>
	public class sharedMethods
	{
		private static readonly DateTime started = DateTime.Now;
		// The whole run's messages. A log file opened later starts with all of them.
		private static readonly StringBuilder kept = new StringBuilder();
		private static string logFile = null;
		private static bool logWritten = false;

		// Objects and their source file, in the order they were generated.
		private static readonly List<KeyValuePair<tblObject, string>> objects = new List<KeyValuePair<tblObject, string>>();
		// Each source file, and whether all its objects could be generated and saved so far.
		private static readonly Dictionary<string, bool> sourceFiles = new Dictionary<string, bool>();
		// JSON files already handed on by JsonXmler; they stay in the polling folder until SaveFile.
		private static readonly HashSet<string> handedOn = new HashSet<string>();
		private static List<string> noneSearchable = null;

		/// <summary>
		/// Writes msg to the console and the log. "-" starts the log without reading any setting.
		/// "" opens the log file in gtl_dataimporter_log_dir and writes everything kept so far; a
		/// later "" with another log folder moves the log there.
		/// </summary>
		/// <returns>True once the log is started, false when the log file could not be written.</returns>
		public static bool Logger(string msg)
		{
			if (msg == "-")
			{
				return true;
			}

			if (msg == "")
			{
				string file = Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_log_dir"), "DataImporter_" + started.ToString("yyyyMMdd_HHmmss_fff") + ".log");
				if (file != logFile)
				{
					DeleteLog();
					logFile = file;
				}
			}
			else
			{
				Console.WriteLine(msg);
				kept.AppendLine(msg);
			}

			return WriteLog(msg);
		}

		/// <summary>
		/// Appends msg to the log file, or writes the whole run when the file is new. With
		/// gtl_dataimporter_write_log 0 no file is kept.
		/// </summary>
		private static bool WriteLog(string msg)
		{
			if (logFile == null)
			{
				return true;
			}

			bool writeLog;
			try
			{
				writeLog = CfgParser.GetInstance().GetConfigoptionAsBool("gtl_dataimporter_write_log");
			}
			catch (Exception)
			{
				writeLog = true;
			}

			try
			{
				if (!writeLog)
				{
					DeleteLog();
				}
				else if (!logWritten)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(logFile));
					File.WriteAllText(logFile, kept.ToString());
					logWritten = true;
				}
				else if (msg != "")
				{
					File.AppendAllText(logFile, msg + Environment.NewLine);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("ERROR: Could not write log file " + logFile + "\r\n" + e);
				return false;
			}
			return true;
		}

		private static void DeleteLog()
		{
			if (logWritten)
			{
				File.Delete(logFile);
				logWritten = false;
			}
		}

		/// <summary>
		/// GET request with the configured Windchill login as credentials.
		/// </summary>
		/// <returns>The response, or null when the request failed.</returns>
		public static HttpWebResponse WebStream(string url)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				request.PreAuthenticate = true;
				request.Timeout = 900000;
				request.Credentials = new NetworkCredential(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_login_name"), CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_login_password"));
				return (HttpWebResponse)request.GetResponse();
			}
			catch (Exception e)
			{
				Logger("ERROR: Request to " + url + " failed\r\n" + e);
				return null;
			}
		}

		/// <summary>
		/// Deletes a file, or a folder with its content.
		/// </summary>
		public static void Deleter(string path)
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
			}
			else
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// Moves file into dir. A name already in dir gets a "_1", "_2"... suffix.
		/// </summary>
		public static void FileMove(string file, string dir)
		{
			string target = Path.Combine(dir, Path.GetFileName(file));
			for (int i = 1; File.Exists(target); i++)
			{
				target = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + "_" + i + Path.GetExtension(file));
			}
			File.Move(file, target);
		}

		/// <summary>
		/// Creates the polling, success, error and log folders if missing.
		/// </summary>
		public static void FileCreator()
		{
			foreach (string key in new[] { "gtl_dataimporter_polling_dir", "gtl_dataimporter_success_dir", "gtl_dataimporter_error_dir", "gtl_dataimporter_log_dir" })
			{
				Directory.CreateDirectory(CfgParser.GetInstance().GetConfigoptionAsString(key));
			}
		}

		private static SQLiteConnection OpenDb()
		{
			SQLiteConnection conn = new SQLiteConnection("URI=file:" + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_path") + ";FailIfMissing=True");
			conn.Open();
			return conn;
		}

		/// <summary>
		/// Reads the library version from the database. Throws when it can't be read.
		/// </summary>
		public static string DbVerChecker()
		{
			using SQLiteConnection conn = OpenDb();
			using SQLiteCommand command = new SQLiteCommand("SELECT version FROM tblversion", conn);
			return command.ExecuteScalar().ToString();
		}

		/// <summary>
		/// The upper-cased names of the parameters that the library does not search, read once.
		/// </summary>
		public static List<string> DbNoneSearchableParameter()
		{
			if (noneSearchable == null)
			{
				using SQLiteConnection conn = OpenDb();
				using SQLiteCommand command = new SQLiteCommand("SELECT name FROM tblnonesearchableparameters", conn);
				using SQLiteDataReader reader = command.ExecuteReader();
				noneSearchable = new List<string>();
				while (reader.Read())
				{
					noneSearchable.Add(reader["name"].ToString().ToUpper());
				}
			}
			return noneSearchable;
		}

		/// <summary>
		/// Turns each dictionary into a tblObject and keeps it with its source file for SaveFile.
		/// Throws when a value does not convert; then none of the file's objects is kept.
		/// </summary>
		public void GenerateObject(List<Dictionary<string, string>> objectList, string sourceFile)
		{
			List<tblObject> generated = new List<tblObject>();
			bool complete = true;
			string reverseKey = CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_reverse_lookup_parameter");

			foreach (Dictionary<string, string> dic in objectList)
			{
				tblObject obj = new tblObject
				{
					Titles = new List<KeyValuePair<string, string>>(),
					Dimensions = new List<KeyValuePair<string, string>>(),
					Parameters = new List<KeyValuePair<string, string>>()
				};
				string thumbnail = null;

				foreach (KeyValuePair<string, string> pair in dic)
				{
					string key = pair.Key.ToLower();
					switch (key)
					{
						case "name": obj.Name = pair.Value; break;
						case "tree": obj.Tree = pair.Value; break;
						case "path": obj.Path = pair.Value; break;
						case "objtype": obj.ObjType = Convert.ToInt32(pair.Value); break;
						case "status": obj.Status = Convert.ToInt32(pair.Value); break;
						case "image": obj.Image = pair.Value; break;
						case "info": obj.Info = pair.Value; break;
						case "thumbnail": thumbnail = pair.Value; break;
						default:
							if (key.StartsWith("title"))
							{
								obj.Titles.Add(new KeyValuePair<string, string>(pair.Key.Substring(5), pair.Value));
							}
							else if (key.StartsWith("dim_"))
							{
								obj.Dimensions.Add(new KeyValuePair<string, string>(pair.Key.Substring(4), pair.Value));
							}
							else
							{
								obj.Parameters.Add(pair);
							}
							break;
					}
				}

				if (string.IsNullOrEmpty(obj.Name) && reverseKey != "" && dic.ContainsKey(reverseKey))
				{
					List<string> names = ReverseLookup(reverseKey, dic[reverseKey]);
					if (names.Count != 1)
					{
						Logger("ERROR: " + names.Count + " objects have the parameter " + reverseKey + " = " + dic[reverseKey] + ". The object from " + sourceFile + " is skipped.");
						complete = false;
						continue;
					}
					obj.Name = names[0];
				}

				if (thumbnail != null)
				{
					obj.Thumbnail = new[] { obj.Name, thumbnail, sourceFile };
				}
				generated.Add(obj);
			}

			objects.AddRange(generated.Select(obj => new KeyValuePair<tblObject, string>(obj, sourceFile)));
			sourceFiles[sourceFile] = complete;
		}

		private static List<string> ReverseLookup(string parameter, string value)
		{
			using SQLiteConnection conn = OpenDb();
			using SQLiteCommand command = new SQLiteCommand("SELECT o.name FROM tblobjects o JOIN tblparamvalues p ON p.objID = o.objID WHERE p.name = @name AND p.value = @value", conn);
			command.Parameters.AddWithValue("@name", parameter);
			command.Parameters.AddWithValue("@value", value);
			using SQLiteDataReader reader = command.ExecuteReader();
			List<string> names = new List<string>();
			while (reader.Read())
			{
				names.Add(reader["name"].ToString());
			}
			return names;
		}

		/// <summary>
		/// Saves every kept object over one connection, then moves each source file to the success
		/// folder when all its objects were saved, to the error folder otherwise.
		/// </summary>
		/// <returns>False when any object failed.</returns>
		public static bool SaveFile()
		{
			bool saved = true;
			using (SQLiteConnection conn = OpenDb())
			{
				foreach (KeyValuePair<tblObject, string> obj in objects)
				{
					if (!obj.Key.Save(conn))
					{
						saved = false;
						sourceFiles[obj.Value] = false;
					}
				}
			}

			foreach (KeyValuePair<string, bool> file in sourceFiles)
			{
				string dir = CfgParser.GetInstance().GetConfigoptionAsString(file.Value ? "gtl_dataimporter_success_dir" : "gtl_dataimporter_error_dir");
				Logger("File " + Path.GetFileName(file.Key) + " was moved to " + dir);
				FileMove(file.Key, dir);
			}

			if (tblObject.MultiObjects.Any())
			{
				Logger("\r\nThese objects are multiple times inside the table and were not saved:\r\n" + string.Join("\r\n", tblObject.MultiObjects));
			}

			objects.Clear();
			sourceFiles.Clear();
			return saved;
		}

		/// <summary>
		/// Converts JSON files to XML under one root element, transforms them with the XSLT and hands
		/// the objects on to GenerateObject. rest=true reads the "_wcRest*.json" files in the polling
		/// folder, rest=false the JSON files in the folders that unZipper extracted.
		/// </summary>
		/// <returns>True when at least one object was handed on.</returns>
		public static bool JsonXmler(bool rest, string xslt)
		{
			string polling = CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir");
			IEnumerable<string> files = rest
				? Directory.GetFiles(polling, "_wcRest*.json")
				: Directory.GetDirectories(polling).SelectMany(dir => Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories));

			bool handed = false;
			foreach (string file in files.Where(handedOn.Add).ToList())
			{
				Logger("Converting " + Path.GetFileName(file));
				handed |= xmlParser.HandOn(file, path => JsonConvert.DeserializeXmlNode(File.ReadAllText(path), "root"), xslt);
			}
			return handed;
		}

		/// <summary>
		/// Deletes the folders left in the polling folder; files stay.
		/// </summary>
		public static void PollingClear()
		{
			foreach (string dir in Directory.GetDirectories(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir")))
			{
				Deleter(dir);
			}
		}
	}
}
