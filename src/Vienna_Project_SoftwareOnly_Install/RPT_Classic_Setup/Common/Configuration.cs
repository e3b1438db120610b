/*
 * Runs a command-line setup that, depending on INSTALL_OPTION, copies web files, writes Web.config
 * and creates an IIS virtual directory, and/or runs database scripts. Main calls Init, which
 * builds one variable collection from a setup.ini beside the executable and then from name=value
 * arguments, validates it for the chosen option, and derives the copy target, web path and
 * connection string. Main then calls Config, which dispatches on the same option and reads those
 * derived fields, so Init must run first. For a remote IIS server, files are written through a
 * temporary share that the finally blocks remove. Errors are logged, rethrown up to Main, and
 * turned into exit code -1.
 */
using System;
using System.IO;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Management;
using System.ServiceProcess;
using System.Security;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.DirectoryServices;
using System.Resources;

namespace CMRC
{
	class Configuration
	{
		/// <summary>
		/// Placeholders are filled in Init in this order: server, login, password, catalog.
		/// </summary>
		static readonly string _sqlAuthConnectionString = "Data Source={0};User Id={1};Password={2};Initial Catalog={3};";
		/// <summary>
		/// Formatted with the server and then the database name.
		/// </summary>
		static readonly string _sspiConnectionString = "server={0};Trusted_Connection=true;database={1};";
		/// <summary>
		/// Subfolder under the executable's directory that holds the webcopy.config template read
		/// by UpdateWebConfig.
		/// </summary>
		static readonly string _miscFolderName = "Misc";

		// switch options		
		static readonly string INSTALL_OPTION = "INSTALL_OPTION";	
		/// <summary>
		/// Key names for the variable collection; lookups ignore case because NameValueCollection
		/// compares keys case-insensitively by default.
		/// </summary>
		static readonly string IIS_SERVER =  "IIS_SERVER";
		static readonly string TARGETDIR = "TARGET_DIR";
		static readonly string DB_CONNECTION = "DB_CONNECTION";
		static readonly string DB_NAME = "DB_NAME";
		static readonly string DB_SERVER = "DB_SERVER";
		static readonly string WEBSITE = "WEB_SITE";
		static readonly string VDIR = "VDIR";
		static readonly string WEBFILESDIR = "WEB_FILES_DIR";
		static readonly string DBFILESDIR = "DB_FILES_DIR";
		static readonly string DB_OWNER_LOGIN = "DB_OWNER_LOGIN";
		static readonly string DB_OWNER_PWD = "DB_OWNER_PWD";
		static readonly string SQL_ADMIN_USER = "SQL_ADMIN_USER";
		static readonly string SQL_ADMIN_PWD = "SQL_ADMIN_PWD";
		static readonly string LOG_FILE = "LOG_FILE";
		static readonly string ASP_IMPERSONATE_ID = "ASP_IMPERSONATE_ID";
		static readonly string ASP_IMPERSONATE_PWD = "ASP_IMPERSONATE_PWD";
        /// <summary>
        /// Mixed case here still matches the upper-cased keys written by CreateVariables, thanks to
        /// that case-insensitive lookup.
        /// </summary>
        static readonly string APP_CODE = "Application_Code";
      


		// temp
		string _tempShareName = "SKRPT_TempShare";

		// internal variables
		string _registrykeyLocation = @"SOFTWARE\Microsoft\ASP.NET\StarterKits\CommerceVBVS";
		/// <summary>
		/// Default folder name that is appended to TARGET_DIR and to the copy target;
		/// CreateVariables replaces it when Application_Name is supplied.
		/// </summary>
		string _appName = "ReportsVBVS";
		/// <summary>
		/// Cleared only in CreateVariables, when IIS_SERVER is localhost or this machine's name.
		/// </summary>
		bool _isRemoteInstall = true;
		string _machineName; // local machine name
		/// <summary>
		/// Also carries keys beyond the named constants, such as DBScripts_n and Application_Name,
		/// which later steps read directly.
		/// </summary>
		NameValueCollection _variables; // all input variables
		/// <summary>
		/// The running module; its directory is where setup.ini and the Misc folder are looked up.
		/// </summary>
		FileInfo _programFile;
		/// <summary>
		/// TARGET_DIR\appName as seen by the IIS server; it is used as the virtual directory path
		/// and as the location of helper executables.
		/// </summary>
		string _webdir;
		/// <summary>
		/// Where this process actually writes files: a local path for a local install, or a path
		/// under the temporary share for a remote one.
		/// </summary>
		string _copyTargetDir;
		string _webConnectionString;
		bool _enableSQLJob;

		[STAThread]
		static int Main(string[] args)
		{
			// Stays 0 unless any exception reaches this method.
			int result = 0;
			Configuration con = null;

			try
			{
				con = new Configuration();	
				// Init must run before Config, because Config only reads the fields Init sets.
				con.Init(args);
				Utils.Log("Setup Initialized ...");
				con.Config(con._variables);
				
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				Console.WriteLine(ex.Message);
				result = -1;
			}
			return result;
		}


		#region Init

		void Init(string[] argv)
		{
			try
			{
				_programFile = new FileInfo(this.GetType().Module.FullyQualifiedName);
				// Must be read before CreateVariables, which compares IIS_SERVER against this
				// name.
				_machineName = System.Environment.GetEnvironmentVariable("COMPUTERNAME");
				
				_variables = CreateVariables(argv);
				// From here on, Utils.Log writes to the configured log file.
				Utils.logPath = _variables[LOG_FILE];

				// CreateVariables has already decided _isRemoteInstall, so validation runs before
				// any paths are derived.
				ValidateInputs(_variables);
				if (!_isRemoteInstall)
				{
					// Example: with TARGET_DIR C:\Inetpub and the default name, files go to
					// C:\Inetpub\ReportsVBVS.
					_copyTargetDir = Path.Combine(_variables[TARGETDIR], _appName);
				}
				else
				{
					// The GUID suffix makes the share name unique for each run; both cleanup
					// blocks delete the share by this same name.
					_tempShareName += System.Guid.NewGuid().ToString();
					_copyTargetDir = Utils.CreateShare(_variables[IIS_SERVER], _variables[TARGETDIR], _tempShareName);
					_copyTargetDir = Path.Combine(_copyTargetDir, _appName);
				}

				// form the connection string
				_webdir = Path.Combine(_variables[TARGETDIR], _appName);
				// Only "sql" leaves a usable connection string; any other value leaves it null.
				// WEB and FULL validation has already required "sql".
				switch(_variables[DB_CONNECTION].ToLower())
				{
					case "sql":
						_webConnectionString = string.Format(_sqlAuthConnectionString,
							 _variables[DB_SERVER],
							 _variables[DB_OWNER_LOGIN],
							 _variables[DB_OWNER_PWD],
							 _variables[DB_NAME]);
						break;
					case "integrated":
						_webConnectionString = string.Format(_sspiConnectionString, _variables[DB_SERVER], _variables[DB_NAME]);
						throw new ApplicationException("Trusted Connection is not yet supported for this installation");
				}
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		} // Init

		/// <summary>
		/// Builds the variables in three layers, where later layers win: defaults, then setup.ini,
		/// then command-line arguments. It also sets _isRemoteInstall, _appName and
		/// _registrykeyLocation.
		/// </summary>
		NameValueCollection CreateVariables(string[] argv)
		{
			NameValueCollection result = new NameValueCollection();
			try
			{	
				// initialize default values
				result[INSTALL_OPTION] = "";	
				// Because of this default, omitting IIS_SERVER means a local install.
				result[IIS_SERVER] = "localhost";
				result[TARGETDIR] = "";
				result[DB_CONNECTION] = "";
				result[DB_NAME] = "";
				result[DB_SERVER] = "";
				result[WEBSITE] = "";
				result[VDIR] = "";
				result[DB_OWNER_LOGIN] = "";
				result[DB_OWNER_PWD] = "";
				result[SQL_ADMIN_USER] = "";
				result[SQL_ADMIN_PWD] = "";
				result[WEBFILESDIR] = "";
				result[DBFILESDIR] = "";
				result[ASP_IMPERSONATE_ID] = "";
				result[ASP_IMPERSONATE_PWD] = "";
				result[APP_CODE] = "";

				// PARSE setup.ini configuration file

				Regex re = new Regex(@"^([.a-zA-Z_0-9]+)=(.*)$");


				// setup.ini must exist next to the executable; if it is missing, the read throws
				// and setup stops.
				using(StreamReader sr = new StreamReader(Path.Combine(_programFile.DirectoryName, "setup.ini")))
				{
					while(sr.Peek() != -1)
					{
						String str = sr.ReadLine();
						Match m = re.Match(str);
						if (m != Match.Empty)
						{
							// Splitting on a pattern with groups returns the captures. For
							// example, "DB_NAME=Reports" splits into "", "DB_NAME", "Reports", "",
							// so parts[1] is the name and parts[2] is the value.
							String[] parts = re.Split(str);
							result[parts[1].Trim().ToUpper()] = parts[2].Trim();
						}

					}
				}

				// PARSE cmd argurements 
				re = new Regex(@"^([.a-zA-Z_]+)=(.*)$");
				for (int i = 0; i < argv.Length; i++)
				{
					Match m = re.Match(argv[i]);
					// A single argument that is not name=value aborts the whole setup.
					if (m == Match.Empty) 
						throw new ApplicationException(string.Format("Expected name value pair, not {0}", argv[i]));
					String[] parts = re.Split(argv[i]);
					result[parts[1].ToUpper()] = parts[2];
				}


				// The name is normalised to the real machine name, so later IIS and share calls
				// receive a concrete host.
				if (result[IIS_SERVER].ToLower() == "localhost" || result[IIS_SERVER].ToLower() == _machineName.ToLower())
					{	
					result[IIS_SERVER] = _machineName;
					_isRemoteInstall = false;
				}

				// Optional keys that can come from setup.ini or the arguments.
				_appName = (result["Application_Name"] != null) ? result["Application_Name"] : _appName;
				_registrykeyLocation = (result["RegKey_ConnString"] != null) ? result["RegKey_ConnString"] : _registrykeyLocation;
				// Appends a trailing \{0} placeholder, which InstallWebComponents later fills with
				// a GUID.
				_registrykeyLocation = Path.Combine(_registrykeyLocation, @"{0}");

			}
			catch(Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
			return result;
		} // CreateVariables

		/// <summary>
		/// Checks the inputs every web-copying option needs: source folder, target and server. The
		/// source is recognised by the presence of Hierarchical.aspx. TARGET_DIR must be a
		/// drive-letter path; it is only checked here and never stored.
		/// </summary>
		void ValidateCopyOnly(NameValueCollection inputs)
		{
			try
			{
				// Comparing against the empty string works because the defaults guarantee each of
				// these keys exists.
				if (inputs[WEBFILESDIR] == string.Empty || inputs[TARGETDIR] == string.Empty || inputs[IIS_SERVER] == string.Empty)
					throw new ApplicationException(@"Must specify IIS_SERVER, WEB_FILES_DIR and TARGET_DIR for INSTALL_OPTION=COPY_ONLY/WEB/FULL");
				if (!File.Exists(Path.Combine(inputs[WEBFILESDIR], "Hierarchical.aspx")))
					throw new ApplicationException("Please make sure " + inputs[WEBFILESDIR] + " is the right source for Reports web files");

				string targetDir = inputs[TARGETDIR];
				// Accepts paths such as C:\Sites; relative paths and UNC paths are rejected by the
				// else branch.
				Regex re = new Regex(@"^([a-zA-Z]):\\(.*)");
				Match m = re.Match(targetDir);
				if (m != Match.Empty)
				{
					try
					{
						// Used only to confirm the path is well formed; if it throws, the error is
						// replaced with a clearer message.
						targetDir = Path.GetFullPath(targetDir);
					}
					catch (Exception)
					{
						throw new ApplicationException("TARGETDIR is not a valid fully qualified path: " + targetDir);
					}
				}
				else
					throw new ApplicationException("TARGETDIR input must be a fully qualified path - " + targetDir);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Checks what WEB and FULL need beyond copying: the required keys, SQL authentication, an
		/// existing IIS site on the server, and .NET on that server.
		/// </summary>
		void ValidateWebInputs(
			NameValueCollection inputs)
		{
			try
			{
				// basic input validation
				if (inputs[WEBFILESDIR] == string.Empty || 
					inputs[TARGETDIR] == string.Empty || 
					inputs[IIS_SERVER] == string.Empty || 
					inputs[WEBSITE] == string.Empty || 
					inputs[VDIR] == string.Empty || 
					inputs[DB_CONNECTION] == string.Empty || 
					inputs[DB_SERVER] == string.Empty || 
                    inputs[DB_NAME] == string.Empty || 
					inputs[DB_OWNER_LOGIN] == string.Empty)
					throw new ApplicationException(@"Must specify WEB_FILES_DIR, TARGET_DIR, IIS_SERVER, WEB_SITE, VDIR, DB_CONNECTION, DB_SERVER, DB_NAME, DB_OWNER_LOGIN for INSTALL_OPTION=WEB/FULL");
				ValidateCopyOnly(inputs);

				if (inputs[DB_CONNECTION].ToLower() != "sql")
					throw new ApplicationException("DB_CONNECTION must be SQL");

				string iisRoot = string.Format(@"IIS://{0}/W3SVC", inputs[IIS_SERVER]);

				// An empty result means the site was not found under that server.
				string website = Utils.FindVDirPath(iisRoot, inputs[WEBSITE]);
				if (website == string.Empty)
					throw new ApplicationException(string.Format("Make sure IIS_SERVER: {0} and WEBSITE: {1} are correct", 
						inputs[IIS_SERVER], 
						inputs[WEBSITE]));

                if (!Utils.IsNETFrameworkInstalled(inputs[IIS_SERVER]))
                    throw new ApplicationException(string.Format("Make sure .NET Framework is installed on {0}",
                      inputs[IIS_SERVER]));

			}
			catch(Exception ex)
			{
				throw ex;
			}

		} // ValidateWebInputs

		/// <summary>
		/// Checks the inputs for DB and FULL. SQL_ADMIN_PWD may be empty; only the admin user name
		/// is required.
		/// </summary>
		void ValidateDBInputs(
			NameValueCollection inputs)
		{
			try
			{
				if (inputs[DBFILESDIR] == string.Empty || 
					inputs[DB_SERVER] == string.Empty || 
					inputs[DB_NAME] == string.Empty || 
					inputs[DB_OWNER_LOGIN] == string.Empty || 
					inputs[DB_OWNER_PWD] == string.Empty ||
					inputs[SQL_ADMIN_USER] == String.Empty)
					throw new ApplicationException("Must specify DB_FILES_DIR, DB_SERVER, DB_NAME, DB_OWNER_LOGIN, DB_OWNER_PWD, SQL_ADMIN_USER, ENABLE_SQL_JOB for INSTALL_OPTION=DB/FULL");
				// The presence of CreateDB.sql is what marks the folder as the right script
				// source.
				if (!File.Exists(Path.Combine(inputs[DBFILESDIR], "CreateDB.sql")))
					throw new ApplicationException("Please make sure " + inputs[DBFILESDIR] + " is the right source for Reports DB scripts");

				// test credentials on 
				SQLSetup.RunSql("Select * from sysservers", inputs[DB_SERVER], inputs[SQL_ADMIN_USER], inputs[SQL_ADMIN_PWD]);

			}
			catch (Exception ex)
			{
				throw ex;
			}
		} // ValidateDBInputs

		/// <summary>
		/// The option is matched case-insensitively. FULL runs both the web and the DB checks, and
		/// any unknown value stops setup.
		/// </summary>
		void ValidateInputs(
			NameValueCollection inputs)
		{
			try
			{	
				// basic input validation
				switch(inputs[INSTALL_OPTION].ToLower())
				{
					case "web":
						ValidateWebInputs(inputs);
						break;
					case "db":
						ValidateDBInputs(inputs);
						break;
					case "full":
						ValidateWebInputs(inputs);
						ValidateDBInputs(inputs);
						break;
					case "copy_only":
						ValidateCopyOnly(inputs);
						break;
					default:
						throw new ApplicationException("Expected WEB/DB/FULL/COPY_ONLY for INSTALL_OPTION");
				}
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		} // ValidateInputs

		#endregion

		/// <summary>
		/// Dispatches on the same option values as ValidateInputs. The finally block removes the
		/// temporary share whether or not the install succeeded.
		/// </summary>
		public void Config(NameValueCollection cmdArgs)
		{
			try
			{
				switch (cmdArgs[INSTALL_OPTION].ToLower())
				{
					case "web":
						// "default.aspx" becomes the virtual directory's default document.
						InstallWebComponents(cmdArgs[WEBFILESDIR], _copyTargetDir, _webdir, cmdArgs[IIS_SERVER], cmdArgs[WEBSITE], cmdArgs[VDIR], "default.aspx", _webConnectionString);	
						break;
					case "db":
						InstallDBComponents(cmdArgs[DBFILESDIR], cmdArgs[DB_SERVER], cmdArgs[DB_NAME], cmdArgs[SQL_ADMIN_USER], cmdArgs[SQL_ADMIN_PWD], cmdArgs[DB_OWNER_LOGIN], cmdArgs[DB_OWNER_PWD], _enableSQLJob);
						break;
					case "full":
						InstallWebComponents(cmdArgs[WEBFILESDIR], _copyTargetDir, _webdir, cmdArgs[IIS_SERVER], cmdArgs[WEBSITE], cmdArgs[VDIR], "default.aspx", _webConnectionString);
						// In FULL, the web part runs first, so a web failure means no database
						// scripts are run.
						InstallDBComponents(cmdArgs[DBFILESDIR], cmdArgs[DB_SERVER], cmdArgs[DB_NAME], cmdArgs[SQL_ADMIN_USER], cmdArgs[SQL_ADMIN_PWD], cmdArgs[DB_OWNER_LOGIN], cmdArgs[DB_OWNER_PWD], _enableSQLJob);
						break;
					case "copy_only":
						CopyOnly(cmdArgs[WEBFILESDIR], _copyTargetDir);
						break;
					default:
						throw new ApplicationException("Expected WEB/DB/FULL/COPY_ONLY for INSTALL_OPTION");
				}
				Utils.Log("Setup Completed!");
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
			finally
			{
				// the temporary share of a remote install is not left open, whatever the option
				if (Utils.shareCreated)
					Utils.DeleteShare(cmdArgs[IIS_SERVER], _tempShareName);
			}
		} // Config


		/// <summary>
		/// Gathers the script names DBScripts_1 through DBScripts_9 in numeric order, skipping
		/// empty or missing ones. Each script is copied to a GUID-prefixed file in the same folder,
		/// its tokens are replaced, and it is run with the admin login. The copies are deleted in
		/// the finally block.
		/// </summary>
		void InstallDBComponents(string dbFilesSourcePath, 
			string dbServer, string dbName, 
			string saUser, string saPwd, 
			string dbOwnerLogin, string dbOwnerPwd, bool enableJob)
		{
			string[] inFiles = null;
			ArrayList dbScripts = new ArrayList();
			for (int i = 1; i < 10; i++)
			{
				String dbScript = _variables[string.Format("DBScripts_{0}",i)];
				if (dbScript != null && dbScript.Trim() != "")
					dbScripts.Add(dbScript);
			}

			inFiles = (string[])dbScripts.ToArray(typeof(string));


			// Declared outside the try block so that the finally block can delete whatever copies
			// were made.
			string[] files = new string[inFiles.Length];

			// give post processing file new names, copy into SQL Source folder
			try
			{
				Utils.Log(string.Format(@"Start Installing Database: {0}.{1} ...", dbServer, dbName));
				for (int i = 0; i < inFiles.Length; i++)
				{
					// Example: CreateDB.sql becomes "<guid>CreateDB.sql", so the original script
					// is never modified.
					files[i] = Guid.NewGuid().ToString() + inFiles[i];

					string from = Path.Combine(dbFilesSourcePath, inFiles[i]);
					string to = Path.Combine(dbFilesSourcePath, files[i]);
					File.Copy(from, to, true);

					// Each replacement rewrites the copy only when its token is present.
					UpdateFile(to, "~~##RPTStarterKitDB##~~", dbName);
					UpdateFile(to, "~~##RPTStarterKitUser##~~", dbOwnerLogin);
					UpdateFile(to, "~~##RPTUserPWD##~~", dbOwnerPwd);
				}

				// Run these files agains SQL Server
				foreach(string f in files)
				{
					Utils.Log("Executing SQL Script: " + f);
					string s = SQLSetup.GetSql(Path.Combine(dbFilesSourcePath, f));
					// RunSql splits the script on "\nGO" lines and runs each batch in turn against
					// master.
					SQLSetup.RunSql(s, dbServer, saUser, saPwd);
				}

			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
			finally
			{
				// Cleanup failures are swallowed so that they do not replace the exception that is
				// already propagating.
				try
				{
					// delete these files from db source folder
					foreach (string postfile in files)
						File.Delete(Path.Combine(dbFilesSourcePath, postfile));
				}
				catch {}
			}
		} // InstallDBComponents

		void CopyOnly(string webFilesSourcePath, string copyTarget)
		{
			// Same Misc folder path that the web install uses.
			string webMiscSourcePath = Path.Combine(_programFile.DirectoryName, _miscFolderName);

			try
			{
				CopyFilesAndCreateDirs(webFilesSourcePath, webMiscSourcePath, copyTarget);
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		}


		/// <summary>
		/// Steps run in this order: verify IIS, copy the files, build Web.config in the copy
		/// target, then create the virtual directory that points at the server-local path. The
		/// finally block removes webcopy.config from the target and the temporary share even on
		/// failure.
		/// </summary>
		void InstallWebComponents(
			string webFilesSourcePath, 
			string copyTarget,
			string webTargetPath, 
			string iisServer, string site, string vdir, 
			string defaultPage, string webDBString)

		{
			try
			{
				Utils.Log(@"Start Installing Web Components ...");

				string iisRoot = @"IIS://{0}/W3SVC";

				string webMiscSourcePath = Path.Combine(_programFile.DirectoryName, _miscFolderName);

				// Fills the trailing {0} with a fresh GUID; once formatted, the location has no
				// placeholder left.
				_registrykeyLocation = string.Format(_registrykeyLocation, System.Guid.NewGuid().ToString());

				// verify IIS on target machine
				Utils.VerifyIIS(iisServer);

				// COPY web files, create directories
				CopyFilesAndCreateDirs(webFilesSourcePath, webMiscSourcePath, copyTarget);

				// Passes the _webConnectionString field, which holds the same value Config passes
				// in as webDBString.
				UpdateWebConfig(copyTarget, webMiscSourcePath, _webConnectionString, 
					_variables[ASP_IMPERSONATE_ID], 
					_variables[ASP_IMPERSONATE_PWD]);

				// create virtual directory
				Utils.Log(string.Format("Creating Virtual Directory: {0}, on {1}", vdir, iisServer));
				iisRoot = string.Format(iisRoot, iisServer);

				// The physical path is webTargetPath, not copyTarget, because IIS needs the path
				// as the server sees it.
				Utils.CreateWebSite(iisRoot, site, vdir, "IIsWebVirtualDir", defaultPage, webTargetPath, 5);
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
			finally
			{
				// Delete webcopy.config
				Utils.DeleteFiles(copyTarget, "webcopy.config");

				if (Utils.shareCreated)
					Utils.DeleteShare(iisServer, _tempShareName);

			}
		} // InstallWebComponents
		

		/// <summary>
		/// Overwrites Web.config in the copy target with Misc\webcopy.config, then replaces its
		/// four tokens. These are the connection string, the impersonation element, the request
		/// validation element, and the default language.
		/// </summary>
		void UpdateWebConfig(string copyTarget, string miscpath, string conString, string id, string pwd)
		{
			Utils.Log("Updating web.config...");
			string searchCon = "webcopy.config";
			string repCon = "~~##RPTConString##~~";
			string repImp = "~~##RPTImpersonation##~~";
			string repValidateReq = "~~##RPTValidateReq##~~";
			string repCodeLang = "~~##RPTCodeLang##~~";

			// The value is XML-escaped so that quotes or ampersands in the connection string do
			// not break the attribute; for example, & becomes &amp;.
			string outCon = "add key=\"ConnectionString\" value=\"" + SecurityElement.Escape(conString) + "\"";
			string outImp = "identity impersonate=\"true\" userName=\"{0}\" password=\"{1}\"";

			try
			{
				File.Copy(Path.Combine(miscpath, searchCon), Path.Combine(copyTarget, @"Web.config"),  true);
				UpdateFile(Path.Combine(copyTarget, @"Web.config"), repCon, outCon);
				// With no impersonation ID, the element turns impersonation off and no password is
				// written.
				if (id == null || id == string.Empty)
					outImp = @"identity impersonate=""false""";
				else
					outImp = string.Format(outImp, SecurityElement.Escape(id), SecurityElement.Escape(pwd));

				UpdateFile(Path.Combine(copyTarget, @"Web.config"), repImp, outImp);

				Version v = new Version(1, 1, 4322);

				// If Utils.VerifyNETFramework throws for this version on the server, the
				// validateRequest token is replaced with nothing instead.
				try
				{
					Utils.VerifyNETFramework(_variables[IIS_SERVER], v);
					UpdateFile(Path.Combine(copyTarget, @"Web.config"), repValidateReq, @"<pages validateRequest=""true"" />");
				}
				catch
				{
					UpdateFile(Path.Combine(copyTarget, @"Web.config"), repValidateReq, @"");
				}

				// This is an exact, case-sensitive comparison; any other value, including empty,
				// removes the language token.
				if (_variables[APP_CODE] == "JSharp")
					UpdateFile(Path.Combine(copyTarget, @"Web.config"), repCodeLang, @"defaultLanguage=""VJ#""");
				else
					UpdateFile(Path.Combine(copyTarget, @"Web.config"), repCodeLang, @"");
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		} // UpdateWebConfig


		/// <summary>
		/// Runs aspnet_setreg.exe from _webdir on the given machine through Utils.Execute, passing
		/// the registry path with -k and the connection string with -c, each quoted.
		/// </summary>
		void EncryptConnectionString(string sqlCon, string registryPath, string machineName)
		{
			Utils.Log("Encrypting Connection String ...");

			string setReg = Path.Combine(_webdir, @"aspnet_setreg.exe");

			String sArg = @" -k:""" + registryPath + @""" -c:""" + sqlCon + @"""";

			try
			{
				Utils.Execute(setReg + sArg, machineName, 0, false);
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		} // EncryptConnectionString

		/// <summary>
		/// Grants read access on the registry path to ASPNET and then to NETWORK SERVICE by running
		/// subinacl.exe from _webdir on the given machine.
		/// </summary>
		void GrantASPNETConnString(string machineName, string registryPath)
		{
			Utils.Log("Executing subinacl.exe ...");
			string subInACL = Path.Combine(_webdir, @"subinacl.exe");

			string sArg_perm = @" /noverbose /subkeyreg """ + registryPath + @""" /perm";
			string sArg_admin = @" /noverbose /subkeyreg """ + registryPath + @""" /grant=Administrators=F";
			string sArg_aspnet = @" /noverbose /subkeyreg """ + registryPath + @""" /grant=ASPNET=R";
			string sArg_network = @" /noverbose /subkeyreg """ + registryPath + @""" /grant=""NETWORK SERVICE""=R";


			try
			{
				// ASPNET
				Utils.Execute(subInACL + sArg_aspnet, machineName, 0, false);

				Utils.Execute(subInACL + sArg_network, machineName, 0, false);

			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		} // GrantASPNETConnString

		
		/// <summary>
		/// Copies every file from the web source into the target through Utils.DeepCopy; the
		/// miscPath argument is not read.
		/// </summary>
		void CopyFilesAndCreateDirs(string websourcePath, string miscPath, string targetPath)
		{
			try
			{
				Utils.Log(string.Format("Copying web files from {0} to {1}", websourcePath, targetPath));
				Utils.DeepCopy(websourcePath, targetPath, "*.*");
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		} // CopyFilesAndCreateDirs



		/// <summary>
		/// Looks up the virtual directory's physical path through Utils.LocateWebsite, then writes
		/// a ConnectionString appSetting into its web.config through the WMI provider on that
		/// machine.
		/// </summary>
		void ConfigureAspx(string machine, string website, string vdir, string webDBString)
		{

			DirectoryEntry secdirectory = Utils.LocateWebsite(machine, website, vdir);
			// Throws if the directory entry has no Path property.
			string app_path = (string)secdirectory.Properties["Path"][0];

			string webConfigPath = Path.Combine(app_path, "web.config");
            
            // Set the WMI options using the PutOptions object
			PutOptions options = new PutOptions();

			// Update the setting if present, otherwise create it
			options.Type = PutType.UpdateOrCreate;

			
			try
			{
				Utils.Log(string.Format(@"Modifying web.config for {0} on {1}", vdir, machine));
  
				// Create an appsettings object using the Management Path (WMI) and
				// connect to the machine to point to ..\NetFrameworkV1
				ManagementPath.DefaultPath = new ManagementPath( string.Format(@"\\{0}\root\NetFrameworkV1", machine));
				ManagementClass appSettings = new ManagementClass("appsettings");

				//Find the application you want to change
				string appPath = string.Format(@"file://" + Utils.FixPath(webConfigPath));

				//Create an ManagementObject for the path.
				ManagementObject appSetting = appSettings.CreateInstance();
			
				// Specify that this object has to be used as a directive
				appSetting["Directive"] = 0;
 
				//Provide the options to be updated
				appSetting["key"] = "ConnectionString";
				appSetting["Selector"] = appPath;
				appSetting["value"] = webDBString;
 
				//Save the changes to .config file.
				appSetting.Put(options);
             
				appSetting.Dispose();
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		} // ConfigureAspx


		/// <summary>
		/// Reads the whole file and replaces every occurrence of oldValue. It rewrites the file
		/// only if the token was found, so a missing token leaves the file untouched.
		/// FileMode.Create truncates before writing, and StreamWriter writes UTF-8.
		/// </summary>
		void UpdateFile(string filename, string oldValue, string newValue)
		{
			try
			{
				string fileText = null;
				using (StreamReader sr = new StreamReader(filename))
				{
					fileText = sr.ReadToEnd();
					sr.Close();
				}
					

				int i = fileText.IndexOf(oldValue);
				if (i != -1) 
				{
					fileText = fileText.Replace(oldValue, newValue);
					
					StreamWriter sw = new StreamWriter(File.Open(filename, FileMode.Create));
					sw.Write(fileText);
					sw.Flush();
					sw.Close();
				}
			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		} // UpdateFile

		/// <summary>
		/// Creates a local account on the target server, then runs ntrights.exe from _webdir four
		/// times. Each run grants one right with a command of the form -u &lt;login&gt; -m
		/// \&lt;server&gt; +r &lt;right&gt;.
		/// </summary>
		void CreateImpersonationUser(string targetServer, string userLogin, string userPwd)
		{
			Utils.Log("Creating Impersonation User Account ...");
			string ntrightsExe = Path.Combine(_webdir, @"ntrights.exe");

			string serverParams = @" -u " + userLogin + @" -m \" + targetServer + @" +r ";
			string networkRight = @"SeNetworkLogonRight";
			string batchRight = @"SeBatchLogonRight";
			string serviceRight = @"SeServiceLogonRight";
			string denyInteractiveLogonRight = @"SeDenyInteractiveLogonRight"; // right to log on locally
			try
			{
				Utils.CreateLocalUserAccount(targetServer, userLogin, userPwd);

				Utils.Execute(ntrightsExe + serverParams + networkRight, targetServer, 0, false);
				Utils.Execute(ntrightsExe + serverParams + batchRight, targetServer, 0, false);
				Utils.Execute(ntrightsExe + serverParams + serviceRight, targetServer, 0, false);
				Utils.Execute(ntrightsExe + serverParams + denyInteractiveLogonRight, targetServer, 0, false);

			}
			catch (Exception ex)
			{
				Utils.Log(ex);
				throw ex;
			}
		}
	} // Configuration

} // CMRC
