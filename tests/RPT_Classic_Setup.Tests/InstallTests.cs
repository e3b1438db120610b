/*
 * Runs the installer inside the test process and checks what it leaves behind: files under the
 * working directory, Web.config, the virtual directory in MetaBase.xml, registry keys, and the SQL
 * batches a local SqlServer.exe process receives. Installer prepares a private temporary
 * directory, points Mono's registry into it and calls the installer's Main by reflection,
 * capturing console output. WithSqlServer wraps a run with SqlServer.exe on a free loopback port.
 * The InstallTests helpers build NAME=value word lists, so each test starts from a base list and
 * appends only the words it checks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

// the runs share the current directory, the registry and MetaBase.xml
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CMRC.Tests
{
	// starts the installer as a user does: its entry point with NAME=value words, COMPUTERNAME set as Windows sets it
	static class Installer
	{
		/// <summary>
		/// A new GUID per run gives each run its own directory, so files and registry contents from
		/// earlier runs are not seen.
		/// </summary>
		public static readonly string Dir = Path.Combine(Path.GetTempPath(), "RPT_Classic_Setup.Tests." + Guid.NewGuid());
		public static readonly string ProgramDir = Path.GetDirectoryName(typeof(SQLSetup).Assembly.Location);
		public static string Output;

		/// <summary>
		/// Runs before the first use of any Installer member, so the directory, working directory
		/// and environment variables are in place before the installer or the registry is touched.
		/// </summary>
		static Installer()
		{
			Directory.CreateDirectory(Dir);
			Environment.CurrentDirectory = Dir; // where C:\... target folders land here
			Environment.SetEnvironmentVariable("COMPUTERNAME", Environment.MachineName);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
		}

		// Mono's registry, reached through here so that MONO_REGISTRY_PATH is set first
		public static RegistryKey LocalMachine
		{
			get { return Registry.LocalMachine; }
		}

		public static int Run(params string[] args)
		{
			// Main is non-public, so it is reached by reflection; the tests assert its int result,
			// 0 on success and -1 on refused input, and an exception from Main arrives wrapped in
			// TargetInvocationException.
			MethodInfo main = typeof(SQLSetup).Assembly.GetType("CMRC.Configuration").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				return (int)main.Invoke(null, new object[] { args });
			}
			finally
			{
				// Restoring in finally sends later output back to the real console and fills
				// Output even when Main throws; each run replaces the previous Output.
				Console.SetOut(console);
				Output = output.ToString();
			}
		}

		// the SQL Server stand-in (login sa, password adminpw) runs while run is given its address; returns what it printed
		public static string WithSqlServer(Func<string, int> run, out int result)
		{
			// Binding port 0 makes the OS pick a free port, which is read back and released so
			// SqlServer.exe can bind it.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("SqlServer.exe {0} sa adminpw", port));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.WorkingDirectory = ProgramDir;
			Process server = Process.Start(start);
			try
			{
				// SqlServer.exe prints this line only after it starts listening, so once it is
				// read, connections made by run are accepted.
				server.StandardOutput.ReadLine(); // listening
				result = run("127.0.0.1," + port);
			}
			finally
			{
				server.Kill();
			}
			// After the kill, the rest of the redirected output holds each received batch followed
			// by GO, or a login-failure line.
			return server.StandardOutput.ReadToEnd();
		}
	}

	public class InstallTests
	{
		/// <summary>
		/// TARGET_DIR plus the ReportsVBVS folder the installer adds; on a non-Windows system the
		/// backslashed path is relative, so it resolves under Installer.Dir.
		/// </summary>
		static readonly string App = Path.Combine(@"C:\inetpub\wwwroot", "ReportsVBVS");

		static string WebFiles()
		{
			// Each call rewrites the same files, so several calls within one run are harmless.
			string dir = Path.Combine(Installer.Dir, "web");
			Directory.CreateDirectory(Path.Combine(dir, "images"));
			File.WriteAllText(Path.Combine(dir, "Hierarchical.aspx"), "<%@ Page %>");
			File.WriteAllText(Path.Combine(dir, "default.aspx"), "<%@ Page %>");
			File.WriteAllText(Path.Combine(dir, "images", "logo.gif"), "GIF89a");
			return dir;
		}

		static string[] Web(string option, string vdir, params string[] more)
		{
			// The DB_* words here only fill the Web.config connection string that the WEB test
			// checks.
			string[] args = { "INSTALL_OPTION=" + option, "WEB_FILES_DIR=" + WebFiles(), @"TARGET_DIR=C:\inetpub\wwwroot", "WEB_SITE=Default Web Site", "VDIR=" + vdir,
				"DB_CONNECTION=SQL", "DB_SERVER=127.0.0.1,1433", "DB_NAME=Reports", "DB_OWNER_LOGIN=rptowner", "DB_OWNER_PWD=ownerpw" };
			return Concat(args, more);
		}

		// later words override earlier ones
		static string[] Concat(string[] args, string[] more)
		{
			string[] all = new string[args.Length + more.Length];
			args.CopyTo(all, 0);
			more.CopyTo(all, args.Length);
			return all;
		}

		static void NETFramework(bool installed)
		{
			// false lets the delete pass when the key is absent, so each test gets a known state
			// whatever earlier tests left.
			Installer.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\.NETFramework", false);
			if (installed)
				Installer.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework\policy\v1.1").SetValue("4322", "3706-4322");
		}

		static XmlElement VirtualDirectory(string vdir)
		{
			XmlDocument metaBase = new XmlDocument();
			// Reloaded on each call so it reflects the latest run; it returns null when no Key has
			// that Location.
			metaBase.Load(Path.Combine(Installer.ProgramDir, "MetaBase.xml"));
			return (XmlElement)metaBase.SelectSingleNode("/MetaBase/Key[@Location='W3SVC/1/ROOT/" + vdir + "']");
		}

		static string[] Db(string dbServer, params string[] more)
		{
			string dir = Path.Combine(Installer.Dir, "db");
			Directory.CreateDirectory(dir);
			// The installer fills the ~~##...~~ placeholders from DB_NAME, DB_OWNER_LOGIN and
			// DB_OWNER_PWD.
			File.WriteAllText(Path.Combine(dir, "CreateDB.sql"), "CREATE DATABASE [~~##RPTStarterKitDB##~~]\nGO\nUSE [~~##RPTStarterKitDB##~~]\nGO\n" +
				"EXEC sp_addlogin N'~~##RPTStarterKitUser##~~', N'~~##RPTUserPWD##~~'\n"); // the last batch has no GO
			string[] args = { "INSTALL_OPTION=DB", "DB_FILES_DIR=" + dir, "DB_SERVER=" + dbServer, "DB_NAME=Reports", "DB_OWNER_LOGIN=rptowner", "DB_OWNER_PWD=ownerpw",
				"SQL_ADMIN_USER=sa", "SQL_ADMIN_PWD=adminpw" };
			return Concat(args, more);
		}

		[Fact]
		public void CopyOnlyCopiesTheWebFilesIntoTheApplicationFolder()
		{
			string log = Path.Combine(Installer.Dir, "copy.log");
			Assert.Equal(0, Installer.Run("INSTALL_OPTION=COPY_ONLY", "WEB_FILES_DIR=" + WebFiles(), @"TARGET_DIR=C:\copy", "LOG_FILE=" + log));
			string app = Path.Combine(@"C:\copy", "ReportsVBVS");
			Assert.Equal("<%@ Page %>", File.ReadAllText(Path.Combine(app, "Hierarchical.aspx")));
			Assert.True(File.Exists(Path.Combine(app, "default.aspx")));
			Assert.Equal("GIF89a", File.ReadAllText(Path.Combine(app, "images", "logo.gif")));
			Assert.Contains("Setup Completed!", File.ReadAllText(log));
		}

		[Theory]
		[InlineData("Expected WEB/DB/FULL/COPY_ONLY for INSTALL_OPTION", "INSTALL_OPTION=UPGRADE")]
		[InlineData("Must specify IIS_SERVER, WEB_FILES_DIR and TARGET_DIR", "INSTALL_OPTION=COPY_ONLY", "WEB_FILES_DIR=web")]
		[InlineData("is the right source for Reports web files", "INSTALL_OPTION=COPY_ONLY", "WEB_FILES_DIR=web/images", @"TARGET_DIR=C:\copy")]
		[InlineData("TARGETDIR input must be a fully qualified path", "INSTALL_OPTION=COPY_ONLY", "WEB_FILES_DIR=web", "TARGET_DIR=copy")]
		[InlineData("Expected name value pair, not COPY_ONLY", "COPY_ONLY")]
		[InlineData("Must specify DB_FILES_DIR", "INSTALL_OPTION=DB", "DB_FILES_DIR=db")]
		public void BadInputIsRejected(string message, params string[] args)
		{
			// WEB_FILES_DIR=web resolves against the working directory Installer.Dir, so this
			// folder must exist; web/images exists but does not hold the pages.
			WebFiles();
			Assert.Equal(-1, Installer.Run(args));
			Assert.Contains(message, Installer.Output);
		}

		[Fact]
		public void WebWritesWebConfigAndCreatesTheVirtualDirectory()
		{
			NETFramework(true);
			// The passwords contain a quote, ampersand and less-than: parsed back from Web.config
			// they equal the input, while the raw text holds &quot;&amp;&lt;.
			Assert.Equal(0, Installer.Run(Web("WEB", "Reports", "DB_OWNER_PWD=owner\"&<pw", "ASP_IMPERSONATE_ID=rptweb", "ASP_IMPERSONATE_PWD=web\"&<pw")));
			Assert.True(File.Exists(Path.Combine(App, "images", "logo.gif")));
			string config = File.ReadAllText(Path.Combine(App, "Web.config"));
			XmlDocument webConfig = new XmlDocument();
			webConfig.LoadXml(config);
			Assert.Equal("Data Source=127.0.0.1,1433;User Id=rptowner;Password=owner\"&<pw;Initial Catalog=Reports;",
				webConfig.SelectSingleNode("/configuration/appSettings/add[@key='ConnectionString']/@value").Value);
			Assert.Contains(@"<identity impersonate=""true"" userName=""rptweb"" password=""web&quot;&amp;&lt;pw"" />", config);
			Assert.Contains(@"<pages validateRequest=""true"" />", config);
			Assert.DoesNotContain("~~##", config);
			Assert.Equal(App, VirtualDirectory("Reports").GetAttribute("Path"));
			Assert.Equal("5", VirtualDirectory("Reports").GetAttribute("AuthFlags"));
		}

		[Theory]
		[InlineData("Make sure IIS_SERVER", true, "WEB_SITE=Reports Site")]
		[InlineData("Make sure .NET Framework is installed", false)]
		[InlineData("DB_CONNECTION must be SQL", true, "DB_CONNECTION=integrated")]
		public void WebChecksTheHostFirst(string message, bool netFramework, params string[] args)
		{
			NETFramework(netFramework);
			// No other test uses the name Rejected, so the null check below shows this run created
			// no virtual directory.
			Assert.Equal(-1, Installer.Run(Web("WEB", "Rejected", args)));
			Assert.Contains(message, Installer.Output);
			Assert.Null(VirtualDirectory("Rejected"));
		}

		[Fact]
		public void DbRunsEachScriptBatchWithThePlaceholdersFilled()
		{
			int result = 0;
			string batches = Installer.WithSqlServer(dbServer => Installer.Run(Db(dbServer)), out result);
			Assert.Equal(0, result);
			// The installer's own probe comes first; the script is split at GO lines, and each
			// batch keeps the newline that followed the previous GO. So USE and EXEC print after a
			// blank line, and the last batch, which has no GO, keeps its trailing newline.
			Assert.Equal("Select * from sysservers\nGO\nCREATE DATABASE [Reports]\nGO\n\nUSE [Reports]\nGO\n\nEXEC sp_addlogin N'rptowner', N'ownerpw'\n\nGO\n",
				batches.Replace("\r\n", "\n"));
			// The run leaves no other file in DB_FILES_DIR.
			Assert.Equal(new string[] { "CreateDB.sql" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(Installer.Dir, "db")), Path.GetFileName));
		}

		[Fact]
		public void DbRefusesAWrongAdminPassword()
		{
			int result = 0;
			string printed = Installer.WithSqlServer(dbServer => Installer.Run(Db(dbServer, "SQL_ADMIN_PWD=wrong")), out result);
			Assert.Equal(-1, result);
			// The login error SqlServer.exe sends reaches the installer's output through
			// SqlClient, and the server printed no script batch.
			Assert.Contains("Login failed for user 'sa'.", Installer.Output);
			Assert.DoesNotContain("CREATE DATABASE", printed);
		}

		[Fact]
		public void FullInstallsTheWebPartThenTheDatabase()
		{
			NETFramework(true);
			int result = 0;
			string batches = Installer.WithSqlServer(dbServer => Installer.Run(Web("FULL", "FullReports", Db(dbServer, "INSTALL_OPTION=FULL"))), out result);
			Assert.Equal(0, result);
			Assert.Equal(App, VirtualDirectory("FullReports").GetAttribute("Path"));
			Assert.Contains("CREATE DATABASE [Reports]", batches);
		}
	}
}
