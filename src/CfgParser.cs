using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DataImporter
{
	/// <summary>
	/// CfgParser is a Singleton for acessing all configoptions as given in main.cfg.
	///  Configoptions which wer not part of main.cfg will be set to their default values
	/// </summary>
	public class CfgParser
	{
		//Private Constructor
		//Singleton, because only one Instance is vital
		private CfgParser()
		{
			// Logger("-") creates the log. Its result goes into Program.Wait, so a CfgParser used
			// without Main still gets a log, and a log Main already made is not created again.
			if (!Program.Wait) //checking wait is a workaround to get comparibility for standalone
				Program.Wait = sharedMethods.Logger("-");

			// Path starts as the entry assembly file. From here on it holds the folder that
			// contains that file, and every default path below is built from it.
			Path = Directory.GetParent(Path).FullName;
																			
			// ConfigOptions is static and Add throws on a duplicate key, so this constructor can
			// run only once. GetInstance caches the instance, so later calls never reach it.
			ConfigOptions.Add("gtl_dataimporter_db_path", ""); //preset with Empty since there is no default
			ConfigOptions.Add("gtl_dataimporter_log_dir", System.IO.Path.GetFullPath(Path + @"..\..\..\data\log"));
			ConfigOptions.Add("gtl_dataimporter_polling_dir", System.IO.Path.GetFullPath(Path + @"..\..\..\data\polling"));
			ConfigOptions.Add("gtl_dataimporter_success_dir", System.IO.Path.GetFullPath(Path + @"..\..\..\data\success"));
			ConfigOptions.Add("gtl_dataimporter_error_dir", System.IO.Path.GetFullPath(Path + @"..\..\..\data\error"));
			ConfigOptions.Add("gtl_dataimporter_sleeptime_int", "2000");				// Miliseconds
			ConfigOptions.Add("gtl_dataimporter_change_parameter", "");
			ConfigOptions.Add("gtl_dataimporter_db_thumbnail_path", ""); //preset with Empty since there is no default
			ConfigOptions.Add("gtl_dataimporter_wc_server", "");
			ConfigOptions.Add("gtl_dataimporter_wc_login_name", "");
			ConfigOptions.Add("gtl_dataimporter_wc_login_password", "");
			ConfigOptions.Add("gtl_dataimporter_wc_login_name_encrypted", "");
			ConfigOptions.Add("gtl_dataimporter_wc_login_password_encrypted", "");
			ConfigOptions.Add("gtl_dataimporter_wc_rest_xslt", "");
			ConfigOptions.Add("gtl_dataimporter_wc_rest_search_version", "v3");
			ConfigOptions.Add("gtl_dataimporter_wcSearch_name", "");
			ConfigOptions.Add("gtl_dataimporter_wc_rest_query", "");
			ConfigOptions.Add("gtl_dataimporter_wc_keyword", ""); //Business logic is helper's responsibilety
			ConfigOptions.Add("gtl_dataimporter_rest_query_int", "");
			ConfigOptions.Add("gtl_dataimporter_rest_query_days", "");
			ConfigOptions.Add("gtl_dataimporter_wc_webapi_xslt", "");
			ConfigOptions.Add("gtl_dataimporter_wc_maxResults", "100000");
			ConfigOptions.Add("gtl_dataimporter_xml_rule_file", "");
			ConfigOptions.Add("gtl_dataimporter_csv_rule_file", "");
			ConfigOptions.Add("gtl_dataimporter_csv_header_bool", "");
			ConfigOptions.Add("gtl_dataimporter_csv_separator_char", "");
			ConfigOptions.Add("gtl_dataimporter_reverse_lookup_parameter", "");
			ConfigOptions.Add("gtl_dataimporter_write_log", "1");
			ConfigOptions.Add("gtl_dataimporter_unsecure_db_connection", "0");
			ConfigOptions.Add("gtl_dataimporter_multiple_value_separator", "");
		}

		/// <summary>
		/// The first call creates the instance, which also fills ConfigOptions with defaults. Every
		/// later call returns the same object.
		/// </summary>
		public static CfgParser GetInstance()
		{
			return (instance ??= new CfgParser());
		}

		/// <summary>
		/// Keys which are not included in "main.cfg" will be kept at default.
		/// Create the Logger. Read all KeyValuePairs from "main.cfg". Values and Config-Options are case sensitive
		/// </summary>
		public void ReadConfigfile()
		{
			// main.cfg is looked up from the executable folder, not from the working directory.
			string _path = System.IO.Path.GetFullPath(Path + @"..\..\conf\main.cfg");
			try
			{
				ReadConfigfile(_path);
			}
			catch (Exception e)
			{
				// Any read or format error, including an unknown key, is rethrown with the inner
				// exception text. Main logs it and ends the run.
				throw new Exception($"ERROR: No Main.cfg\r\n{e}");
			}
		}

		/// <summary>
		/// Reads key=value lines into ConfigOptions. Only keys that already exist are accepted, so
		/// the defaults define the allowed set. It can be called again for further files, and later
		/// files override earlier values.
		/// </summary>
		public void ReadConfigfile(string _path)
		{
			string cfgName = System.IO.Path.GetFileName(_path);
			List<string> cfgChanges = new List<string>();

			using (StreamReader sr = new StreamReader(_path))
			{
				//using Console instead of sharedMethods.Logger since main.cfg has to be read before logger is present

				Console.Write("Reading CFG-File: " + cfgName);
				string line;

				while ((line = sr.ReadLine()) != null)
				{
					// A line is an option when it contains '=' and does not start with ';'. A ';'
					// after leading spaces does not mark a comment.
					if (line.Contains("=") && line.First() != ';')
					{
						// Splitting at the first '=' lets values contain '='. For example, "a =
						// b=c" gives key "a" and value "b=c".
						string key = line.Substring(0, line.IndexOf("=")).Trim(); //get Key of Configoption
						string value = line.Substring(line.IndexOf("=") + 1).Trim(); //get Value of Configoption

						try
						{
							// A blank value skips path handling but is still stored below, so it
							// replaces the default with an empty string.
							if (!string.IsNullOrWhiteSpace(value)) 
							{
								if (key == "gtl_dataimporter_log_dir" || key == "gtl_dataimporter_polling_dir" || key == "gtl_dataimporter_success_dir"
								  || key == "gtl_dataimporter_error_dir" || key == "gtl_dataimporter_db_path" || key == "gtl_dataimporter_db_thumbnail_path"
								  || key == "gtl_dataimporter_wc_rest_xslt" || key == "gtl_dataimporter_wc_webapi_xslt" || key == "gtl_dataimporter_xml_rule_file"
								  || key == "gtl_dataimporter_csv_rule_file")
								{
									// Relative paths are resolved against the current working
									// directory, not the executable folder.
									value = System.IO.Path.GetFullPath(value);

									if (key == "gtl_dataimporter_db_path")
									{
										// Only pairs of backslashes are doubled again.
										// "\\srv\share\lib.db" becomes "\\\\srv\share\lib.db", and
										// single separators stay as they are.
										value = value.Replace(@"\\", @"\\\\");
									}
								}
							}
						}
						catch (Exception e)
						{
							// The value is still stored below, in its unresolved form.
							sharedMethods.Logger("ERROR: It seems " + key + " contains an invalid path\r\n" + e);
						}

						if (ConfigOptions.ContainsKey(key))
						{
							// Only values that differ from the current one are recorded, so a
							// second file logs just what it changes relative to the first.
							if (ConfigOptions[key] != value)
							{
								ConfigOptions[key] = value; //Write to ConfigOptions 
								cfgChanges.Add(key);
							}
						}
						else
						{
							// Reading stops here, and options from earlier lines of this file stay
							// applied.
							throw new Exception($"ERROR: Key \"{key}\" from file\"{cfgName}\" does not exist");
						}
					}
					else if (!string.IsNullOrWhiteSpace(line) && line.First() != ';') 
					{
						// Any other non-blank line that is not a comment stops reading the same
						// way.
						throw new Exception($"ERROR: Line \"{line}\" has an invalid format");
					}
				}

				Console.Write("...100%");
				Console.WriteLine();
			}

			// The log can only be opened once a log folder is known. Until then, output goes to
			// the console.
			if (!string.IsNullOrWhiteSpace(GetInstance().GetConfigoptionAsString("gtl_dataimporter_log_dir")))
			{
				sharedMethods.Logger(""); //opens log //print everything which was used before log was created
			}

			if (cfgChanges.Any())
			{
				sharedMethods.Logger("\r\n#####Configuration settings as found in: " + cfgName + @"#######" + "\r\n");
				GetConfigoptions(cfgChanges);
			}
			else
			{
				sharedMethods.Logger("\r\nNo changed settings from cfg: " + cfgName + "\r\n"); //prints log
			}

			cfgChanges.Clear();
		}

		/// <summary>
		/// When encrypted values are configured, the decrypted ones replace the plain login name
		/// and password. A decryption failure is only logged and leaves the plain value in place.
		/// Returns false when either the name or the password ends up blank.
		/// </summary>
		private bool WcCredentials()
		{
			if (!string.IsNullOrWhiteSpace(GetConfigoptionAsString("gtl_dataimporter_wc_login_name_encrypted")))
			{//If there is a username
				// The encrypted name must contain '-' and the encrypted password '!'. Without its
				// marker, the encrypted value is ignored.
				if (GetConfigoptionAsString("gtl_dataimporter_wc_login_name_encrypted").Contains("-"))
				//Contains an ascii signal, where msg is username
				{
					try
					{
						// SplitKey returns the message first and the key second, and Decrypt takes
						// them in that order. DePepper then drops the filler characters from the
						// result.
						String[] m = SplitKey(GetConfigoptionAsString("gtl_dataimporter_wc_login_name_encrypted")); //extracts key and msg
						ConfigOptions["gtl_dataimporter_wc_login_name"] = DePepper(Decrypt(m[0], m[1])); //decrypt username with key
					}
					catch (Exception e)
					{
						sharedMethods.Logger("ERROR: Could not decrypt username\r\n" + e + "\r\nTrying to use unencrypted username\r\n");
					}

				}
				else
				{
					sharedMethods.Logger("ERROR: Encrypted Value is not a username\r\nTrying to use unencrypted username\r\n");
				}
			}

			if (!string.IsNullOrWhiteSpace(GetConfigoptionAsString("gtl_dataimporter_wc_login_password_encrypted")))
			{//If there is a password
				if (GetConfigoptionAsString("gtl_dataimporter_wc_login_password_encrypted").Contains("!")) 
				//Contains an ascii signal, where msg is password
				{
					try
					{
						String[] m = SplitKey(GetConfigoptionAsString("gtl_dataimporter_wc_login_password_encrypted")); //extracts key and msg
						ConfigOptions["gtl_dataimporter_wc_login_password"] = DePepper(Decrypt(m[0], m[1])); //decrypt password with key
					}
					catch (Exception e)
					{
						sharedMethods.Logger("ERROR: Could not decrypt password\r\n" + e + "\r\nTrying to use unencrypted password\r\n");
					}

				}
				else
				{
					sharedMethods.Logger("ERROR: Encrypted Value is not a password\r\nTrying to use unencrypted password\r\n");
				}
			}

			if (string.IsNullOrWhiteSpace(ConfigOptions["gtl_dataimporter_wc_login_name"]) || string.IsNullOrWhiteSpace(ConfigOptions["gtl_dataimporter_wc_login_password"]))
			{ //if Pw or Un empty or not exitzing (Null or "" ) method fails
				return false;
			}

			return true;
		}

		/// <summary>
		/// Method to return message from string with an ascii encripted deleter
		/// </summary>
		/// <param name="encrypted"> Message with encription ending.</param>
		/// <returns>First Element is original msg without key, Second Element is Key</returns>
		private static string[] SplitKey(string encrypted)
		{
			// Every character outside letters, digits, '+', '/' and '=' is removed, and each
			// removal is counted in j.
			int j = 0;
			string original = encrypted;
			for (int i = 0; i < original.Length; i++)
			{
				char k = original[i];
				if (k != '+' && (k < '/' || k > '9') && k != '=' && (k < 'A' || k > 'Z') && (k < 'a' || k > 'z'))
				{
					// Replace removes all occurrences at once, but j still rises once for each
					// occurrence in the original. So j ends as the total number of removed
					// characters.
					encrypted = encrypted.Replace(k.ToString(), "");
					j += 1;
				}
			}
			// Key characters sit at the odd positions below keyEnd. Example: "aXbYc-" loses '-', so
			// j = 1 and encrypted = "aXbYc". Then keyEnd = 4, key = "XY" and the message is "abc".
			int keyEnd = encrypted.Count() - j;
			string message = "";
			string key = "";

			for (int i = 0; i < encrypted.Count(); i++)
			{
				if ((i % 2 != 0) && (i < keyEnd))
					key += encrypted[i].ToString();
				else
					message += encrypted[i];
			}

			return new string[] { message, key };
		}

		/// <summary>
		/// Method to remove down-sampling from encrypted message
		/// </summary>
		/// <param name="enc">Splitter including encrypted message</param>
		/// <returns>Original encrypted message</returns>
		private static string DePepper(string enc)
		{
			// Only characters at even positions are kept, so "pxaysz" becomes "pas".
			String message = "";
			for (int i = 0; i < enc.Count(); i++) // Remove all salts
			{
				if (i % 2 == 0)
					message += enc[i];
			}

			return message;
		}

		/// <summary>
		/// Sets a value in ConfigOptions for the given key.
		/// </summary>
		/// <param name="key">given key</param>
		/// <param name="value">value to be set for the key</param>
		/// <returns>True if set command was successful, false if not.</returns>
		public bool SetConfigoption(string key, string value)
		{
			// An unknown key returns false and changes nothing.
			if (ConfigOptions.ContainsKey(key))
			{
				try
				{
					if (key == "gtl_dataimporter_log_dir" || key == "gtl_dataimporter_polling_dir" || key == "gtl_dataimporter_success_dir"
								  || key == "gtl_dataimporter_error_dir" || key == "gtl_dataimporter_db_path" || key == "gtl_dataimporter_db_thumbnail_path"
								  || key == "gtl_dataimporter_wc_rest_xslt" || key == "gtl_dataimporter_wc_webapi_xslt" || key == "gtl_dataimporter_xml_rule_file"
								  || key == "gtl_dataimporter_csv_rule_file")
					{
						// An empty value makes GetFullPath throw. The error is logged and the
						// empty value is still stored.
						value = System.IO.Path.GetFullPath(value);
					}

					if (key == "gtl_dataimporter_db_path")
					{
						// The same backslash doubling as when reading the file, applied after path
						// resolution.
						value = value.Replace(@"\\", @"\\\\");
					}
				}
				catch (Exception e)
				{
					sharedMethods.Logger("ERROR: It seems " + key + "contains an invalid path\r\n" + e);
				}

				ConfigOptions[key] = value; //Write to ConfigOptions KVP. Key as index ("find-key")

				// A non-empty log folder opens the log at once, so later messages land in that
				// folder.
				if (!string.IsNullOrEmpty(ConfigOptions[key]) && key == "gtl_dataimporter_log_dir")
				{
					sharedMethods.Logger(""); //open log if dir was set to value
				}

				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Method to extract string from KVP and throw exceptions on faulty casts/inputs, or return the value.
		/// </summary>
		/// <param name="_keyName">given key</param>
		/// <returns>value for the key as string.</returns>
		public string GetConfigoptionAsString(string _keyName)
		{
			// An unknown key throws instead of returning null, so callers always get a string.
			if (ConfigOptions.TryGetValue(_keyName, out typeValue))
				return typeValue; //get Value as value of KVP - With "Find - Key"-Algorithm
			else
				throw new Exception("\nERROR: Chosen key " + _keyName + " does not exist\r\n");
		}

		/// <summary>
		/// Method to extract char from KVP and throw exceptions on faulty casts/inputs, or return value.
		/// </summary>
		/// <param name="_keyName"> Key which exists in ConfigOptions Dictionary.</param>
		/// <returns>Char from file</returns>
		public char GetConfigoptionsAsChar(string _keyName)
		{
			// In the config, the two characters backslash and t stand for a tab character.
			if (GetConfigoptionAsString(_keyName) == @"\t")
			{
				typeValue = "\t";
			}
			else
			{
				typeValue = GetConfigoptionAsString(_keyName);
			}

			try
			{
				// Convert.ToChar throws unless the string has exactly one character, so an empty
				// value also fails here.
				return Convert.ToChar(typeValue);
			}
			catch (Exception e)
			{
				throw new Exception("\nERROR: gtl_dataimporter_csv_separator_char must not contain more than one character\r\n" + e);
			}
		}

		/// <summary>
		/// Method to extract int from KVP and throw exceptions on faulty casts/inputs, or return value.
		/// </summary>
		/// <param name="_keyName"> Key which exists in ConfigOptions Dictionary.</param>
		/// <returns>Integer from file.</returns>
		public int GetConfigoptionAsInt(string _keyName)
		{
			typeValue = GetConfigoptionAsString(_keyName);
			try
			{
				// An empty sleep time is reset to 2000 through SetConfigoption, which changes the
				// stored value too. Other empty int options throw below.
				if (_keyName == "gtl_dataimporter_sleeptime_int" && string.IsNullOrWhiteSpace(typeValue))
				{
					SetConfigoption("gtl_dataimporter_sleeptime_int", "2000");
					typeValue = GetConfigoptionAsString(_keyName);
				}

				return Convert.ToInt32(typeValue);
			}
			catch (Exception e)
			{
				if (_keyName == "gtl_dataimporter_sleeptime_int")
					throw new Exception("\nERROR in cfg-File: \"" + "gtl_dataimporter_sleeptime_int" + "\"\"" + typeValue + "\" cannot be converted to int\r\n" + e);
				else
					throw new Exception("\nERROR: Value \"" + typeValue + "\" cannot be converted to int\r\n");

			}
		}

		/// <summary>
		/// Method to extract bool from KVP and throw exceptions on faulty casts/inputs, or return value.
		/// </summary>
		/// <param name="_keyName"> Key which exists in ConfigOptions Dictionary.</param>
		/// <returns>Bool from file.</returns>
		public bool GetConfigoptionAsBool(string _keyName)
		{
			typeValue = GetConfigoptionAsString(_keyName);

			// "0" and "1" are rewritten to "False" and "True" first. Convert.ToBoolean accepts
			// those words in any letter case, and an empty value throws.
			if (typeValue.Contains("0"))
			{
				typeValue = typeValue.Replace("0", "False");
			}
			else if (typeValue.Contains("1"))
			{
				typeValue = typeValue.Replace("1", "True");
			}

			try
			{
				return Convert.ToBoolean(typeValue);
			}
			catch (Exception e)
			{
				if (_keyName == "gtl_dataimporter_csv_header_bool")
				{
					throw new Exception("ERROR in cfg-File: \"gtl_dataimporter_csv_header_bool\": Value has to be:True/False/1/0)\r\n" + e);

				}

				throw new Exception("\nERROR: Value \"" + typeValue + "\" cannot be converted to bool\r\n" + e);
			}
		}

		/// <summary>
		/// Method to extract double from KVP and throw exceptions on faulty casts/inputs, or return value.
		/// </summary>
		/// <param name="_keyName"> Key which exists in ConfigOptions Dictionary.</param>
		/// <returns>Double from file.</returns>
		public double GetConfigoptionAsDouble(string _keyName)
		{
			typeValue = GetConfigoptionAsString(_keyName);

			if (typeValue.Contains("."))
			{
				typeValue = typeValue.Replace(".", ",");
			}
			try
			{
				return Convert.ToDouble(typeValue);

			}
			catch (Exception e)
			{
				throw new Exception("\nERROR: Value \"" + typeValue + "\" cannot be converted to double\r\n" + e);
			}
		}

		/// <summary>
		/// Method to write all configoptions to log.
		/// </summary>
		public void GetConfigoptions()
		{
			// Must run after every source (file, -p, -c) is applied, because Program.Creds is
			// derived from the final values here.
			foreach (KeyValuePair<string, string> configoptions in ConfigOptions)
			{
				if (!string.IsNullOrWhiteSpace(configoptions.Value))
				{
					// Passwords are always masked. Login names are masked only when an encrypted
					// name is configured.
					if ((configoptions.Key == "gtl_dataimporter_wc_login_password") || (configoptions.Key == "gtl_dataimporter_wc_login_password_encrypted")
						|| (((configoptions.Key == "gtl_dataimporter_wc_login_name_encrypted") || (configoptions.Key == "gtl_dataimporter_wc_login_name")) && (!string.IsNullOrWhiteSpace(GetConfigoptionAsString("gtl_dataimporter_wc_login_name_encrypted")))))
					{
						sharedMethods.Logger("Key: " + configoptions.Key + " Value: [encrypted]");
					}
					else
					{
						sharedMethods.Logger("Key: " + configoptions.Key + " Value: " + configoptions.Value);
					}
				}
			}
			// Program.Creds is set only when a server is configured; otherwise it keeps its
			// previous value.
			if (!string.IsNullOrWhiteSpace(GetConfigoptionAsString("gtl_dataimporter_wc_server")))
			{
				Program.Creds = WcCredentials();
			}
		}

		/// <summary>
		/// Method to write a set of configoptions to log.
		/// </summary>
		/// <param name="changes"> List of keys, which should be written.</param>
		public void GetConfigoptions(List<string> changes)
		{

			// Output follows dictionary order, not the order of the changes list.
			foreach (KeyValuePair<string, string> configoption in ConfigOptions)
			{
				if (changes.Contains(configoption.Key))
				{
					if (!string.IsNullOrWhiteSpace(configoption.Value))
					{
						if ((configoption.Key == "gtl_dataimporter_wc_login_password") || (configoption.Key == "gtl_dataimporter_wc_login_password_encrypted")
							|| (((configoption.Key == "gtl_dataimporter_wc_login_name_encrypted") || (configoption.Key == "gtl_dataimporter_wc_login_name")) && (!string.IsNullOrWhiteSpace(GetConfigoptionAsString("gtl_dataimporter_wc_login_name_encrypted")))))
						{
							sharedMethods.Logger("Key: " + configoption.Key + " Value: [encrypted]");
						}
						else
						{
							sharedMethods.Logger("Key: " + configoption.Key + " Value: " + configoption.Value);
						}
					}
				}
			}
		}

		/// <summary>
		/// Method to decrypt a string with known Identifier e.g. password
		/// </summary>
		/// <param name="cipherText">Ciphertext with encrypted message</param>
		/// <param name="User">Additional identifier, in case password has same encryption salts as messages</param>
		/// <returns>Decrypted message</returns>
		public static string Decrypt(string cipherText, string User)
		{
			// After Base64 decoding, the layout is 32 bytes of salt, 32 bytes of IV, then the
			// ciphertext, since Keysize / 8 = 32. Shorter input leaves the salt or IV short, and
			// the calls below throw.
			byte[] cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);

			byte[] saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
			byte[] ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
			byte[] cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

			using Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(User, saltStringBytes, DerivationIterations);

			// The key is derived from User and the stored salt over DerivationIterations rounds.
			// Salt, count and size must match those used when the value was produced.
			byte[] keyBytes = password.GetBytes(Keysize / 8);
			using RijndaelManaged symmetricKey = new RijndaelManaged();

			// A 256-bit block size makes the IV 32 bytes, which matches the layout above.
			symmetricKey.BlockSize = Keysize;
			symmetricKey.Mode = CipherMode.CBC;
			symmetricKey.Padding = PaddingMode.PKCS7;

			using ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes);
			using MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
			using CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

			// Decrypted text is never longer than the ciphertext, so this buffer is big enough.
			// Only decryptedByteCount bytes are turned into text.
			byte[] plainTextBytes = new byte[cipherTextBytes.Length];
			int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

			memoryStream.Close();
			cryptoStream.Close();

			return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
		}

		private static CfgParser instance = null;
		string typeValue = null;
		/// <summary>
		/// The constructor replaces this with the folder that contains the executable.
		/// </summary>
		private string Path { get; } = Assembly.GetEntryAssembly().Location;

		//Creation of Dictionary "ConfigOptions"
		private static Dictionary<string, string> ConfigOptions { get; } = new Dictionary<string, string>();
		/// <summary>
		/// Used as Keysize / 8 = 32 bytes for salt, IV and key. Changing it changes the input
		/// layout Decrypt expects.
		/// </summary>
		private const int Keysize = 256;
		/// <summary>
		/// Must equal the count used when the values were produced, or a different key comes out.
		/// </summary>
		private const int DerivationIterations = 1000;
	}
}
