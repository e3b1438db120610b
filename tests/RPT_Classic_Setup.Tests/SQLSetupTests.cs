/*
 * Checks SQLSetup's probes against what this program sets up: instance names in Mono's registry,
 * service state from pid files in the temporary directory that the ServiceController reads, and a
 * connection to SqlServer.exe.
 */
using System;
using System.IO;
using System.Diagnostics;
using Xunit;

namespace CMRC.Tests
{
	public class SQLSetupTests
	{
		[Fact]
		public void GetInstancesReadsSqlServerThenMsdeFromTheRegistry()
		{
			using (Microsoft.Win32.RegistryKey sql = Installer.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
			{
				// Mono keeps key names in lower case
				sql.SetValue("InstalledInstances", new string[] { "MSSQLSERVER", "reports" });
				sql.CreateSubKey("reports").Close();
			}
			// The default instance MSSQLSERVER is listed as localhost, and a named instance as the
			// upper-case machine name, a backslash, and the instance name.
			Assert.Equal(new string[] { "localhost", Environment.MachineName.ToUpper() + @"\reports" }, SQLSetup.GetInstances());

			Installer.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Microsoft SQL Server");
			Installer.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\MSQLServer").Close();
			Assert.Equal(new string[] { "localhost" }, SQLSetup.GetInstances());
		}

		[Fact]
		public void TestSQLServicesChecksTheServerThenTheAgent()
		{
			string server = Path.Combine(Path.GetTempPath(), "MSSQLSERVER.pid");
			string agent = Path.Combine(Path.GetTempPath(), "SQLSERVERAGENT.pid");
			// This test process is alive, so a pid file naming it makes that service read as
			// Running.
			string running = Process.GetCurrentProcess().Id.ToString();
			try
			{
				File.Delete(server);
				File.Delete(agent);
				// The server is checked first, so SQLServerStopped is reported while its pid file
				// is missing.
				Assert.Equal(SQLSetup.DBState.SQLServerStopped, SQLSetup.TestSQLServices());
				File.WriteAllText(server, running);
				Assert.Equal(SQLSetup.DBState.SQLAgentStopped, SQLSetup.TestSQLServices());
				File.WriteAllText(agent, running);
				Assert.Equal(SQLSetup.DBState.Success, SQLSetup.TestSQLServices());
			}
			finally
			{
				File.Delete(server);
				File.Delete(agent);
			}
		}

		[Fact]
		public void TestServerConnectionFindsNoDatabaseWithoutWindowsAuthentication()
		{
			int state = 0;
			// The cast lets the DBState pass through WithSqlServer's Func<string,int>; the server
			// accepts only the SQL login sa.
			Installer.WithSqlServer(server => (int)SQLSetup.TestServerConnection(server), out state);
			Assert.Equal(SQLSetup.DBState.DatabaseNotFound, (SQLSetup.DBState)state);
		}
	}
}
