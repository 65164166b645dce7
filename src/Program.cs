using System;
using System.IO;
using System.Linq;

namespace DataImporter
{
	internal static class Program
	{
		/// <summary>
		/// Set by CfgParser.GetConfigoptions when a server is configured. ImportCaller checks it
		/// before any server import.
		/// </summary>
		public static bool Creds { get; set; }
		//if active there are wc-credentials
		public static bool Wait { get; set; }
		//if active log is already created
		private const string verCheck = "1.9";

		private static void Main(string[] args)
		{
			try
			{
				// Logger reports whether the log exists. CfgParser reads Wait so the log is not
				// created a second time.
				Wait = sharedMethods.Logger("-"); //Method call to create log before actual reason of call aka. Value "-"
												  //Creation comes after configuration due to need of log fie path which should be defiend in cfgFile
			}
			catch (Exception e)
			{
				Console.WriteLine("Failed to create logfile\r\n" + e);
				// On failure the console waits for Enter, then the run goes on.
				Console.ReadLine();
			}

			try
			{
				// The file is read before the arguments, so -p files and -c values override
				// main.cfg in the order given.
				CfgParser.GetInstance().ReadConfigfile(); //read all options from cfg_file to dictionary
				CheckArgs(args); //read options from args
			}
			catch (Exception e)
			{
				sharedMethods.Logger(e.ToString());
				// A configuration error ends the run before any folder is created or any data is
				// touched.
				return;
			}

			// Runs after all configuration, so the folders created are the configured ones.
			sharedMethods.FileCreator(); //creates polling, error, success if none exist in configured destination

			sharedMethods.Logger("\r\n####Final Configuration####\r\n");

			// Besides logging, this decrypts the credentials and sets Creds, which ImportCaller
			// needs.
			CfgParser.GetInstance().GetConfigoptions();

			// Test DB
			//------
			if (string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_path").Trim(new char[] { ' ', '\t', '\r', '\n' })))
			{
				sharedMethods.Logger("ERROR: A path to a database is mandatory!");
				return;
			}

			// Test DB-Version
			//----------------
			string lib_version = "";
			try
			{
				lib_version = sharedMethods.DbVerChecker();
			}
			catch (Exception e)
			{
				sharedMethods.Logger("ERROR: Wrong database version" + e);
			}

			sharedMethods.Logger("\r\n####Library Version####\r\n" + "Library Version = " + lib_version);
			if (String.IsNullOrEmpty(lib_version))
			{
				sharedMethods.Logger("ERROR: Could not connect to Database. Please check gtl_dataimporter_db_path in cfg-File");
				return;
			}
			else if (lib_version != verCheck)
			{
				// Any non-empty version other than verCheck stops the run. The text must match
				// exactly.
				sharedMethods.Logger("ERROR: Cannot write to GENIUS TOOLS Library database version other than " + verCheck + ". The whole data import process has been stopped.");
				return;
			}

			//Test DB_Thumbnail 
			//-----------------
			if (string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_thumbnail_path").Trim(new char[] { ' ', '\t', '\r', '\n' })))
			{
				sharedMethods.Logger("PLEASE NOTE: \"gtl_dataimporter_db_thumbnail_path\" was not set. Thumbnails will not be saved\r\n");
			}

			// Choose import Method
			//----------------------
			ImportCaller();
		}

		/// <summary>
		/// Handles Entries of generic args input
		/// </summary>
		/// <param name="args">
		/// -c Key Value for ConfigOptions
		/// -p Path to given config.cfg file
		/// </param>
		private static void CheckArgs(string[] args)
		{
			// msg makes the section header appear only once, before the first accepted -c option.
			bool msg = true;

			// Stopping one short of the end ignores a flag given as the last argument, since it
			// has no value.
			for (int i = 0; i < args.Length - 1; i++)//-1 means no value to flag
			{
				switch (args[i].Trim(new char[] { ' ', '\t', '\r', '\n' }))
				{
					case "-p":
						// Only paths ending in ".cfg" in exactly that case are read. Otherwise the
						// path is not skipped and is checked as a flag on the next pass.
						if (Path.HasExtension(args[i + 1]) && Path.GetExtension(args[i + 1]) == ".cfg")
						{
							try
							{
								CfgParser.GetInstance().ReadConfigfile(args[i + 1].Trim(new char[] { ' ', '\t', '\r', '\n' }));
							}
							catch (Exception e)
							{
								// A failing extra file is only logged, and options it applied
								// before the error stay in effect.
								sharedMethods.Logger("\r\nERROR: .cfg-path \"" + args[i + 1] + "\" is invalid\r\n\r\n" + e + "\n");
							}
							i++;
						}
						break;
					case "-c":
						// -c takes a key and a value, so i moves past both below. A key given as the
						// last argument has no value and is ignored.
						if (i + 2 >= args.Length)
						{
							break;
						}
						if (CfgParser.GetInstance().SetConfigoption(args[i + 1].Trim(new char[] { ' ', '\t', '\r', '\n' }), args[i + 2].Trim(new char[] { ' ', '\t', '\r', '\n' }))) //Write to ConfigOptions Dictionary
						{
							// Any key containing "password" is masked. Other values are shown as
							// stored, after path resolution.
							string shownValue = args[i + 1].Contains("password") ? "[encrypted]" : CfgParser.GetInstance().GetConfigoptionAsString(args[i + 1]);
							if (msg)
							{
								sharedMethods.Logger("\r\n#####Configuration settings as committed to start args#####\n\rKey: " + args[i + 1] + " = " + shownValue);
								msg = false;
							}
							else
							{
								sharedMethods.Logger("Key: " + args[i + 1] + " = " + shownValue);
							}
						}
						else
						{
							sharedMethods.Logger("\r\nERROR: Configoption \"" + args[i + 1] + "\" is invalid\n\n");
						}
						i += 2;
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Tests Import Parameters and calls them. For each validity an individual call is made
		/// </summary>
		private static void ImportCaller()
		{
			// Records that any source was tried: CSV, XML or server.
			bool anySource = false;
			bool xmlCaller = false;
			bool wcCaller = false;
			bool wcSCaller = false;
			bool query = false;

			// proccCsv starts true. It is cleared when there are no CSV files or a CSV step
			// reports failure or throws.
			bool proccCsv = true;

			// check for all polling-files in polling directory
			//-------------------------------------------------
			//CSV
			if (Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir") ?? "", "*.csv").Any())
			{
				anySource = true;
				sharedMethods.Logger("\r\n##### CSV-Files #####\r\n" + "Found " + Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir") ?? "", "*.csv").Count() + " CSV-File(s) in polling directory.");
				csvParser csv = new csvParser();

				try
				{
					if (!csv.TestPreReq())
					{
						sharedMethods.Logger("ERROR: Not all necessary ConfigOptions are filled properly");
						proccCsv = false;
					}
					else if (!csv.HandleCsv())
					{
						sharedMethods.Logger("ERROR: Could not process all CSV-Data");
						proccCsv = false;
					}
				}
				catch (Exception e)
				{
					sharedMethods.Logger(e.ToString());
					proccCsv = false;
				}
			}
			else
			{
				proccCsv = false;
			}

			//XML
			if (Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir") ?? "", "*.xml").Any())
			{
				sharedMethods.Logger("\r\n##### User defined XML-Files #####\r\n");
				anySource = true;
				if (CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_xml_rule_file").Trim(new char[] { ' ', '\t', '\r', '\n' }) != "" && CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_xml_rule_file").Trim(new char[] { ' ', '\t', '\r', '\n' }) != null)
				{
					xmlParser xml = new xmlParser();
					try
					{
						xmlCaller = xml.HandleXml(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_xml_rule_file").Trim(new char[] { ' ', '\t', '\r', '\n' }));
						if (!xmlCaller)
						{
							sharedMethods.Logger("Could not process user defined XMLs");
						}
					}
					catch (Exception e)
					{
						sharedMethods.Logger(e.ToString());
					}
				}
				else
				{
					sharedMethods.Logger("No XML-Rule-File");
				}
			}
			//JSON
			if (Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir") ?? "", "*.json").Any())
			{
				// JSON files are not imported; each one is moved to the error folder.
				foreach (string jsonName in Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir") ?? "", "*.json"))
				{
					sharedMethods.Logger("ERROR: Unknown JSON-File " + Path.GetFileName(jsonName) + " in\r\n" +
						CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir") + "\r\nwas moved to\r\n" + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
					sharedMethods.FileMove(jsonName, CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
				}
			}

			//Windchill
			if (!string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_server").Trim(new char[] { ' ', '\t', '\r', '\n' })))
			{
				sharedMethods.Logger("\r\n#### Windchill-Files ####\r\n");
				anySource = true;
				// Without valid credentials, no server call is made.
				if (Creds)
				{
					//WebAPI
					if (!string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_webapi_xslt").Trim(new char[] { ' ', '\t', '\r', '\n' })) ||
					!string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_rest_xslt").Trim(new char[] { ' ', '\t', '\r', '\n' })))
					{
						// The WebAPI import and the REST imports are independent, and each runs
						// when its own XSLT is set.
						if (!string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_webapi_xslt").Trim(new char[] { ' ', '\t', '\r', '\n' })))
						{
							wcParser webApi = new wcParser();
							try
							{
								wcCaller = webApi.ZipGetter();
								if (!wcCaller)
								{
									sharedMethods.Logger("No Files from WindchillWebAPI");
								}
							}
							catch (Exception e)
							{
								sharedMethods.Logger(e.ToString());
							}
						}

						//RestAPI
						if (!string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_rest_xslt").Trim(new char[] { ' ', '\t', '\r', '\n' })))
						{
							//SavedSearch
							if (!string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wcSearch_name").Trim(new char[] { ' ', '\t', '\r', '\n' })))
							{
								// A saved search and a query can both run in one pass, and both
								// need the REST XSLT.
								wcSearchParser wcSearchSaver = new wcSearchParser();
								try
								{
									wcSCaller = wcSearchSaver.SaveSearch();
									if (!wcSCaller)
									{
										sharedMethods.Logger("No Files from Windchill SavedSearch RestAPI");
									}
								}
								catch (Exception e)
								{
									sharedMethods.Logger(e.ToString());
								}
							}

							//Query
							if (!string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_rest_query").Trim(new char[] { ' ', '\t', '\r', '\n' })))
							{
								restParser restQuery = new restParser();
								try
								{
									query = restQuery.RestGetter();
									if (!query)
									{
										sharedMethods.Logger("No Files from Windchill RestAPI Query");
									}
								}
								catch (Exception e)
								{
									sharedMethods.Logger(e.ToString());
								}
							}
						}
					}
					else
					{
						sharedMethods.Logger("No Windchill related XSLT-File defined");
					}
				}
				else
				{
					sharedMethods.Logger("ERROR: Invalid Windchill username and/or password");
				}
			}

			//SAVE
			if (!anySource) //not any single caller is true
			{
				sharedMethods.Logger("\r\nNOTE: There was no Windchill server defined nor were there any files in a polling directory from other sources. Are you missing some configuration?");
			}
			else if (xmlCaller || wcCaller || wcSCaller || query || proccCsv) //process from multiple-sources 
			{
				try
				{
					if (!sharedMethods.SaveFile())
					{
						sharedMethods.Logger("ERROR: Files could not be saved to database!");
					}
				}
				catch (Exception e)
				{
					sharedMethods.Logger(e.ToString());
				}

			}
			else // anySource is true, but all other are not
			{
				sharedMethods.Logger("\r\nERROR: The chosen data could not be processed properly. Are you missing some configuration?");
			}

			// Runs in every case that reaches this point, even when nothing was saved.
			sharedMethods.PollingClear();
		}
	}
}
