// Stand-in for the Windows Remote Registry service, which Mono lacks, compiled in off Windows only.
// It shadows Microsoft.Win32.RegistryKey for the CMRC code: OpenRemoteBaseKey opens this machine's own
// registry (Mono keeps it in files, see MONO_REGISTRY_PATH) and refuses other machines; the rest hands on to Mono's key.
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace CMRC
{
	class RegistryKey : IDisposable
	{
		Microsoft.Win32.RegistryKey _key;

		RegistryKey(Microsoft.Win32.RegistryKey key)
		{
			_key = key;
		}

		public static RegistryKey OpenRemoteBaseKey(RegistryHive hKey, string machineName)
		{
			// A null machineName gives IOException here, unlike .NET, which throws
			// ArgumentNullException.
			if (!StandIn.IsThisMachine(machineName))
				throw new IOException("The network path was not found: " + machineName);
			return new RegistryKey(Microsoft.Win32.RegistryKey.OpenBaseKey(hKey, RegistryView.Default));
		}

		public RegistryKey OpenSubKey(string name)
		{
			Microsoft.Win32.RegistryKey key = _key.OpenSubKey(name);
			return key == null ? null : new RegistryKey(key);
		}

		public object GetValue(string name)
		{
			return _key.GetValue(name);
		}

		public string[] GetSubKeyNames()
		{
			return _key.GetSubKeyNames();
		}

		public void Dispose()
		{
			_key.Dispose();
		}
	} // RegistryKey

	static class StandIn
	{
		// the stand-ins serve this machine only, as Windows names it or as localhost
		public static bool IsThisMachine(string machineName)
		{
			return string.Compare(machineName, Environment.MachineName, true) == 0
				|| string.Compare(machineName, Dns.GetHostName(), true) == 0
				|| string.Compare(machineName, "localhost", true) == 0;
		}
	} // StandIn
}
