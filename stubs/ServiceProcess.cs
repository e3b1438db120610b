// Stand-in for the Windows Service Control Manager (System.ServiceProcess), compiled in off Windows only.
// A service of this machine is Running while <temp dir>/<ServiceName>.pid names a live process, else Stopped;
// the SQL Server stand-in (stubs/SqlServer) writes MSSQLSERVER.pid.
using System;
using System.IO;
using System.Diagnostics;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		Running = 4
	}

	public class ServiceController
	{
		public string MachineName = ".";
		public string ServiceName;

		public ServiceControllerStatus Status
		{
			get
			{
				if (MachineName != "." && !CMRC.StandIn.IsThisMachine(MachineName))
					throw new InvalidOperationException("Cannot open Service Control Manager on computer " + MachineName);
				string pidFile = Path.Combine(Path.GetTempPath(), ServiceName + ".pid");
				try
				{
					return Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
				}
				catch (Exception ex) when (ex is IOException || ex is FormatException || ex is ArgumentException)
				{
					return ServiceControllerStatus.Stopped;
				}
			}
		}
	} // ServiceController
}
