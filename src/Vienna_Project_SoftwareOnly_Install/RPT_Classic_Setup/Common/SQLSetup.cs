using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Collections;

namespace CMRC
{
	/// <summary>
	/// A set of related commonly used utilities for manipulating MSSQL databases from .NET apps
	/// </summary>
	public class SQLSetup
	{
		#region Class Constants
		/// <summary>
		/// Beginning of the connection string used to make SQL Authentication connections
		/// </summary>
		private const string SQL_CONNECTION_STRING_START = "data source=";
		/// <summary>
		/// Ending of the connection string used to make Windows Authentication or SSPI connections
		/// </summary>
		private const string SQL_CONNECTION_STRING_END = ";integrated security=SSPI;persist security info=False";
		private const string SQL_AUTH_CONNECTION = @"Data Source={0};User Id={1};Password={2};Initial Catalog={3};";
		#endregion

		#region Public Enums
		/// <summary>
		/// Tracks the state of the SQL Database
		/// </summary>
		public enum DBState
		{
			/// <summary>
			/// New value
			/// </summary>
			none,
			/// <summary>
			/// The SQL Service has stopped
			/// </summary>
			SQLServerStopped,
			/// <summary>
			/// The SQL Agent Service has stopped 
			/// </summary>
			SQLAgentStopped,
			/// <summary>
			/// The database could not be found on the server
			/// </summary>
			DatabaseNotFound,
			/// <summary>
			/// Connected successfully
			/// </summary>
			Success
		};
		#endregion

		#region Public Methods
	
				/// <summary>
				/// Returns an array of all of the instances of SQL Server and MSDE on this machine. 
				/// </summary>
				/// <returns>An array of strings representing the instances present on the current machine</returns>
				public static string[] GetInstances()
				{
					try
					{
						//Get the machine name
						string machine = System.Environment.MachineName.ToUpper();

						//Create an array to store the instances in
						string[] instances = new string[] {};

						//Open the registry of the local machine
						RegistryKey remoteKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, machine);
						
						try
						{
							//Try to access the SQL Server Registry entry
							RegistryKey sqlServerKey = remoteKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");

							//If it is null, we can't find SQL - check MSDE
							if(sqlServerKey == null)
							{
								//Change the return type to an array of size 1
								sqlServerKey = remoteKey.OpenSubKey(@"SOFTWARE\Microsoft\MSQLServer");
								// Without the SQL Server key, only the MSDE key decides between
								// one "localhost" entry and an empty array.
								if(sqlServerKey != null)
									instances = new string[] { "localhost" };
								return instances;
							}
								//Get the list of instances
							else
							{
							// Instances that have a subkey of the same name become "MACHINE\NAME";
							// the others map to "localhost".
							instances = sqlServerKey.GetValue("InstalledInstances") as string[];
								//If it is null, we don't have an instance installed
							if(instances == null)
								{
									return new string[] {};
								}
								else // we have at least one - 
								{
								ArrayList map = new ArrayList(sqlServerKey.GetSubKeyNames());
								for( int i=0;i<instances.Length;i++)
									if(map.Contains(instances[i]))
										instances[i] = String.Format(@"{0}\{1}", machine, instances[i]);
									else
										instances[i] = "localhost";

								return instances;
							}
						}
						}
						finally
						{
							//Close an open registry keys
							if(remoteKey != null) remoteKey.Dispose();
						}
					}
					catch
					{
						// Any failure, including denied registry access, surfaces only as this
						// message.
						throw new Exception("Unable to lookup local instances of SQL Server or MSDE");
					}
				}

		#region GetSql
		/// <summary>
		/// Get SQL from specified file
		/// </summary>
		/// <param name="file">SQL file</param>
		/// <returns>SQL</returns>
		public static string GetSql(string file)
		{
			// Reads the whole file. The reader detects a byte-order mark and otherwise decodes as
			// UTF-8.
			Stream s = new FileStream(file, FileMode.Open, FileAccess.Read);
			string sql = new StreamReader(s).ReadToEnd();
			s.Close();
			return sql;
		}

		#endregion
		
		


		/// <summary>
		/// Always connects to master with SQL authentication, so scripts must switch database
		/// themselves. A script is split into batches at each "\nGO", and all batches share one
		/// connection.
		/// </summary>
		public static void RunSql(string sql, string DbServer, string saLogin, string saPwd)
		{
			SqlConnection cn = new SqlConnection(string.Format(SQL_AUTH_CONNECTION, DbServer, saLogin, saPwd, "master"));
			
			SqlCommand cmd = new SqlCommand(sql, cn);
		
			if (sql.IndexOf("\nGO") > -1)
			{
				try
				{
					cn.Open();
					// The split is case-sensitive, so a lowercase "go" stays inside its batch.
					while (sql.IndexOf("\nGO") > -1)
					{
						cmd.CommandText = sql.Substring(0, sql.IndexOf("\nGO"));
						cmd.ExecuteNonQuery();
						// Removes exactly the three characters of "\nGO"; the rest of that line
						// stays at the front of the next batch. Example: "A\nGO\nB" runs "A", then
						// "\nB".
						sql = sql.Remove(0, sql.IndexOf("\nGO") + 3);
					}
					// Text after the last separator runs only if it is not blank.
					if (sql.Trim() != string.Empty)
					{
						cmd.CommandText = sql;
						cmd.ExecuteNonQuery();
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					cn.Close();
				}
			}
			else
			{
				try
				{	cn.Open();
					
					cmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					cn.Close();
				}
			}
		}



		#region TestServerConnection
		/// <summary>
		/// Tests the connection to the SQL Server
		/// </summary>
		/// <param name="SQLInstance">The connection string to test</param>
		/// <returns>The state of the database</returns>
		public static DBState TestServerConnection(string SQLInstance)
		{
			// master always exists, so this reports only whether the instance can be reached.
			return DatabaseExists(SQLInstance, "master");
		}
		#endregion

		#region TestSQLServices
		/// <summary>
		/// Checks to see if the SQL Server and Agent services are running on the local machine
		/// </summary>
		/// <returns>The state of the database</returns>
		public static DBState TestSQLServices()
		{
			// Checks the default-instance service names on this host. The agent is checked only
			// when the server is running.
			ServiceController controller = new ServiceController();
			controller.MachineName = System.Net.Dns.GetHostName();
			controller.ServiceName = "MSSQLSERVER";
			if(controller.Status == ServiceControllerStatus.Running)
			{
				controller.ServiceName = "SQLSERVERAGENT";
				if(controller.Status == ServiceControllerStatus.Running)
				{
					return DBState.Success;
				}
				else
					return DBState.SQLAgentStopped;
			}
			else
				return DBState.SQLServerStopped;
		}
		#endregion

		#region DatabaseExists
		/// <summary>
		/// Checks to see if the database exists by trying to query it
		/// </summary>
		/// <param name="SQLInstance">The SQL instance to check</param>
		/// <param name="DatabaseName">The name of the DB to look for</param>
		/// <returns></returns>
		public static DBState DatabaseExists(string SQLInstance, string DatabaseName)
		{
			// Uses Windows authentication. When no row matches, ExecuteScalar returns null and
			// ToString throws. A missing database, a failed login and a stopped server therefore
			// all give DatabaseNotFound.
			SqlConnection cn = new SqlConnection(@"Integrated Security=true;Database=master;Data Source=" + SQLInstance);
			SqlCommand cmd = new SqlCommand("SELECT * FROM sysdatabases WHERE [name] = @name"); 
			cmd.Parameters.AddWithValue("@name", (object)DatabaseName ?? DBNull.Value);
			
			try
			{
				cn.Open();
				cmd.Connection = cn;
				cmd.CommandType = CommandType.Text;
				string s = cmd.ExecuteScalar().ToString();
				cn.Close();
				return DBState.Success;
			}
			catch
			{
				//we don't have a new set of data, we don't have a database or the server is down
				return DBState.DatabaseNotFound;
			}
			finally
			{
				cmd.Dispose();
				cn.Dispose();
			}
		}
		#endregion

		#endregion
	}
}
