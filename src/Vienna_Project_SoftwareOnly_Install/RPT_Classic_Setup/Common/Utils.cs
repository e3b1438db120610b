/*
 * Prepares a Windows server for installation through a set of helpers. It appends timestamped
 * lines to a log, copies and deletes files, sets up IIS web applications through ADSI, checks the
 * .NET Framework in a remote registry, and uses WMI to create shares and start processes on
 * another machine. Most helpers catch a failure, write it through Log and rethrow it, so failures
 * are recorded only once logPath is set. CreateWebSite and LocateWebsite find their site through
 * FindVDirPath by its ServerComment. CreateShare and DeleteShare keep the shared shareCreated
 * flag, which tells a caller whether a share still needs removing.
 */
using System;
using System.IO;
using System.Threading;
using System.Management;
using System.DirectoryServices;
using Microsoft.Win32;

namespace CMRC
{
	class Utils
	{
		public static string logPath; // LOG_FILE, nothing is logged without it
		public static bool shareCreated; // a temporary share made by CreateShare is still there

		static readonly string _netFrameworkKey = @"SOFTWARE\Microsoft\.NETFramework";

		#region Log

		public static void Log(string message)
		{
			if (logPath == null || logPath == string.Empty)
				return;
			// The file is opened, appended to and closed for every message, and File.AppendText
			// creates it on the first call.
			using (StreamWriter sw = File.AppendText(logPath))
			{
				sw.WriteLine("{0} {1}", DateTime.Now, message);
			}
		} // Log

		public static void Log(Exception ex)
		{
			Log(ex.ToString());
		} // Log

		#endregion

		#region Files

		/// <summary>
		/// Copies the files that match pattern and recurses into every subdirectory, overwriting
		/// existing targets. The pattern filters files only, so "*.dll" still recreates folders
		/// that hold no DLL as empty folders.
		/// </summary>
		public static void DeepCopy(string sourceDir, string targetDir, string pattern)
		{
			try
			{
				Directory.CreateDirectory(targetDir);
				foreach (string file in Directory.GetFiles(sourceDir, pattern))
					File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
				foreach (string dir in Directory.GetDirectories(sourceDir))
					DeepCopy(dir, Path.Combine(targetDir, Path.GetFileName(dir)), pattern);
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // DeepCopy

		public static void DeleteFiles(string dir, string pattern)
		{
			try
			{
				// A missing directory counts as nothing to delete, and only files directly in dir
				// are removed, never subdirectories.
				if (Directory.Exists(dir))
					foreach (string file in Directory.GetFiles(dir, pattern))
						File.Delete(file);
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // DeleteFiles

		public static string FixPath(string path)
		{
			// Turns every backslash into a forward slash, for example C:\Web\App into C:/Web/App.
			return path.Replace(@"\", "/");
		} // FixPath

		#endregion

		#region IIS

		public static void VerifyIIS(string server)
		{
			try
			{
				using (DirectoryEntry iis = new DirectoryEntry(string.Format(@"IIS://{0}/W3SVC", server)))
				{
					// Both this exception and any bind failure reach the catch below, so callers
					// always get "Unable to reach IIS" with the cause as InnerException.
					if (iis.SchemaClassName != "IIsWebService")
						throw new ApplicationException("IIS is not installed on " + server);
				}
			}
			catch (Exception ex)
			{
				Log(ex);
				throw new ApplicationException("Unable to reach IIS on " + server, ex);
			}
		} // VerifyIIS

		public static string FindVDirPath(string iisRoot, string website)
		{
			try
			{
				using (DirectoryEntry root = new DirectoryEntry(iisRoot))
				{
					foreach (DirectoryEntry site in root.Children)
						if (site.SchemaClassName == "IIsWebServer" && website.Equals(site.Properties["ServerComment"].Value))
							return site.Path;
				}
				return string.Empty;
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // FindVDirPath

		public static void CreateWebSite(string iisRoot, string website, string vdir, string schemaClass, string defaultPage, string path, int authFlags)
		{
			try
			{
				using (DirectoryEntry root = new DirectoryEntry(FindVDirPath(iisRoot, website) + "/ROOT"))
				{
					// Removes an existing entry with the same name, so the directory is rebuilt
					// from these settings; the break leaves the loop at once because the
					// collection has just changed.
					foreach (DirectoryEntry old in root.Children)
						if (old.Name == vdir)
						{
							root.Children.Remove(old);
							break;
						}

					DirectoryEntry dir = root.Children.Add(vdir, schemaClass);
					dir.Properties["Path"].Value = path;
					dir.Properties["DefaultDoc"].Value = defaultPage;
					dir.Properties["AccessRead"].Value = true;
					dir.Properties["AccessScript"].Value = true;
					dir.Properties["AuthFlags"].Value = authFlags;
					dir.Properties["AppFriendlyName"].Value = vdir;
					// All properties are written in one commit, and only then is the directory
					// made an IIS application; AppCreate's true asks for it to run in process.
					dir.CommitChanges();
					dir.Invoke("AppCreate", true);
				}
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // CreateWebSite

		/// <summary>
		/// Returns an entry for vdir under the site's ROOT without binding it, so a wrong vdir only
		/// shows when the entry is first used. The caller must dispose the entry.
		/// </summary>
		public static DirectoryEntry LocateWebsite(string machine, string website, string vdir)
		{
			try
			{
				string site = FindVDirPath(string.Format(@"IIS://{0}/W3SVC", machine), website);
				return new DirectoryEntry(site + "/ROOT/" + vdir);
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // LocateWebsite

		#endregion

		#region .NET Framework

		/// <summary>
		/// Only checks that the .NETFramework key exists; any failure, such as an unreachable
		/// remote registry, is logged and reported as false rather than thrown.
		/// </summary>
		public static bool IsNETFrameworkInstalled(string server)
		{
			try
			{
				using (RegistryKey hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server))
				using (RegistryKey key = hklm.OpenSubKey(_netFrameworkKey))
				{
					return key != null;
				}
			}
			catch (Exception ex)
			{
				Log(ex);
				return false;
			}
		} // IsNETFrameworkInstalled

		public static void VerifyNETFramework(string server, Version version)
		{
			// For version 2.0.50727 this opens ...\policy\v2.0 and then reads a value named 50727,
			// so Revision plays no part.
			string policy = string.Format(@"{0}\policy\v{1}.{2}", _netFrameworkKey, version.Major, version.Minor);
			try
			{
				using (RegistryKey hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, server))
				using (RegistryKey key = hklm.OpenSubKey(policy))
				{
					if (key == null || key.GetValue(version.Build.ToString()) == null)
						throw new ApplicationException(string.Format(".NET Framework {0} is not installed on {1}", version, server));
				}
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // VerifyNETFramework

		#endregion

		#region Remote machine

		public static string CreateShare(string server, string localPath, string shareName)
		{
			try
			{
				ManagementClass share = new ManagementClass(string.Format(@"\\{0}\root\cimv2:Win32_Share", server));
				ManagementBaseObject inParams = share.GetMethodParameters("Create");
				inParams["Path"] = localPath;
				inParams["Name"] = shareName;
				inParams["Type"] = 0; // disk drive
				ManagementBaseObject outParams = share.InvokeMethod("Create", inParams, null);
				// Create reports failure through ReturnValue, not an exception, so a nonzero code
				// becomes an ApplicationException here.
				if (Convert.ToInt32(outParams["ReturnValue"]) != 0)
					throw new ApplicationException(string.Format("Unable to share {0} on {1}: error {2}", localPath, server, outParams["ReturnValue"]));
				// Set only after success; for server SRV and share Setup the result is
				// \\SRV\Setup.
				shareCreated = true;
				return string.Format(@"\\{0}\{1}", server, shareName);
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // CreateShare

		public static void DeleteShare(string server, string shareName)
		{
			try
			{
				ManagementObject share = new ManagementObject(string.Format(@"\\{0}\root\cimv2:Win32_Share.Name='{1}'", server, shareName));
				// shareCreated is cleared whenever this call does not throw; Delete's ReturnValue
				// is not read.
				share.InvokeMethod("Delete", null);
				shareCreated = false;
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // DeleteShare

		/// <summary>
		/// Starts command through WMI. When wait is true, it polls every 500 ms for the new process
		/// id until the process is gone or timeout milliseconds pass. Running out of time returns
		/// without error and leaves the process running.
		/// </summary>
		public static void Execute(string command, string machine, int timeout, bool wait)
		{
			try
			{
				ManagementClass process = new ManagementClass(string.Format(@"\\{0}\root\cimv2:Win32_Process", machine));
				ManagementBaseObject inParams = process.GetMethodParameters("Create");
				inParams["CommandLine"] = command;
				ManagementBaseObject outParams = process.InvokeMethod("Create", inParams, null);
				if (Convert.ToInt32(outParams["ReturnValue"]) != 0)
					throw new ApplicationException(string.Format("Unable to run {0} on {1}: error {2}", command, machine, outParams["ReturnValue"]));

				// wait until the process is gone or the timeout (milliseconds) is over
				string query = "SELECT * FROM Win32_Process WHERE ProcessId=" + outParams["ProcessId"];
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format(@"\\{0}\root\cimv2", machine), query);
				DateTime end = DateTime.Now.AddMilliseconds(timeout);
				while (wait && DateTime.Now < end && searcher.Get().Count > 0)
					Thread.Sleep(500);
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // Execute

		/// <summary>
		/// Adds login as a local user through the WinNT provider, sets its password and commits; a
		/// failure, such as an existing name, is logged and rethrown.
		/// </summary>
		public static void CreateLocalUserAccount(string server, string login, string pwd)
		{
			try
			{
				using (DirectoryEntry computer = new DirectoryEntry(string.Format("WinNT://{0},computer", server)))
				{
					DirectoryEntry user = computer.Children.Add(login, "user");
					user.Invoke("SetPassword", pwd);
					user.CommitChanges();
				}
			}
			catch (Exception ex)
			{
				Log(ex);
				throw ex;
			}
		} // CreateLocalUserAccount

		#endregion
	} // Utils

} // CMRC
