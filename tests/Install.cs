using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DataImporter.Tests
{
	/// <summary>
	/// A temporary installation of the built program: src/bin (the exe and its libraries),
	/// src/conf/main.cfg, and data/ with the default folders and a library database made from
	/// stubs/library.sql. Runs the exe as a process from the installation's root.
	/// </summary>
	internal sealed class Install : IDisposable
	{
		internal const string DefaultCfg = "gtl_dataimporter_db_path = data/library.db\ngtl_dataimporter_sleeptime_int = 0\n";
		internal static readonly string Repo = FindRepo();
		internal readonly string Root = Path.Combine(Path.GetTempPath(), "DataImporter_" + Guid.NewGuid().ToString("N"));

		internal Install(string mainCfg = DefaultCfg)
		{
			Directory.CreateDirectory(Full("src/bin"));
			foreach (string file in Directory.GetFiles(Path.Combine(Repo, "src", "bin")))
			{
				File.Copy(file, Full("src/bin/" + Path.GetFileName(file)));
			}
			Write("src/conf/main.cfg", mainCfg);
			Directory.CreateDirectory(Full("data/polling"));
			Sql(File.ReadAllText(Path.Combine(Repo, "stubs", "library.sql")));
		}

		internal string Full(string relative) => Path.Combine(Root, relative);

		internal void Write(string relative, string content)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Full(relative)));
			File.WriteAllText(Full(relative), content);
		}

		internal bool Exists(string relative) => File.Exists(Full(relative));

		/// <summary>The text of every log file in the folder, "" when there is none.</summary>
		internal string Log(string dir = "data/log") =>
			Directory.Exists(Full(dir)) ? string.Concat(Directory.GetFiles(Full(dir), "*.log").Select(File.ReadAllText)) : "";

		/// <summary>Runs the program with the arguments; returns what it printed.</summary>
		internal string Run(params string[] args)
		{
			return Start("mono", new[] { "src/bin/DataImporter.exe" }.Concat(args), Root, null);
		}

		/// <summary>Runs SQL on the library database with the sqlite3 shell; returns its output.</summary>
		internal string Sql(string sql)
		{
			return Start("sqlite3", new[] { "-batch", Full("data/library.db") }, Root, sql).Trim();
		}

		internal static string Start(string program, System.Collections.Generic.IEnumerable<string> args, string dir, string input)
		{
			using Process process = Process.Start(Info(program, args, dir));
			process.StandardInput.Write(input ?? "");
			process.StandardInput.Close();
			System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output + error.Result;
		}

		internal static ProcessStartInfo Info(string program, System.Collections.Generic.IEnumerable<string> args, string dir)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
			{
				WorkingDirectory = dir,
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			return info;
		}

		private static string FindRepo()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "DataImporter.sln")))
			{
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			}
			return dir;
		}

		public void Dispose()
		{
			Directory.Delete(Root, true);
		}
	}

	/// <summary>
	/// The Windchill stand-in (stubs/Windchill) on a free loopback port, serving a data folder,
	/// with the user wcadmin and the password secret.
	/// </summary>
	internal sealed class WindchillServer : IDisposable
	{
		internal static readonly string SampleData = Path.Combine(Install.Repo, "stubs", "Windchill", "data");
		internal readonly string Url;
		private readonly Process process;

		internal WindchillServer(string dataDir)
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();

			using ManualResetEvent listening = new ManualResetEvent(false);
			process = Process.Start(Install.Info("mono", new[] { Path.Combine(Install.Repo, "stubs", "Windchill", "bin", "Windchill.exe"), port.ToString(), dataDir, "wcadmin", "secret" }, dataDir));
			process.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.Contains("listening")) listening.Set(); };
			process.BeginOutputReadLine();
			listening.WaitOne(30000);
			Url = "http://127.0.0.1:" + port;
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
			process.Dispose();
		}
	}
}
