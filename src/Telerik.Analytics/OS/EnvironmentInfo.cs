#define TK_INTL_NOX

using System;
using System.Collections.Generic;
using System.Globalization;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Utility;
using CodeUtil = Telerik.Analytics.Utility.CodeUtil;
using Environment = System.Environment;

namespace Telerik.Analytics.OS
{
	internal class EnvironmentInfo : IEnvironmentInfo, IJsonSerializable
	{
		private readonly IInternalLog _internallog;

		public EnvironmentInfo(IInternalLog internallog)
		{
			_internallog = internallog;
		}

		public void JsonSerialize(JsonSerializer json)
		{
			json.BeginObject();

			json.BeginObject("hw");

			json.AddPropertyIfNotEmpty("manufacturer", Win32WmiUtil.GetComputerSystemProperty("Manufacturer"));
			json.AddPropertyIfNotEmpty("model", Win32WmiUtil.GetComputerSystemProperty("Model"));

			json.AddPropertyIfNotEmpty("arch", CodeUtil.SafeExpr(() => Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine), null));
			json.AddProperty("cpus", CodeUtil.SafeExpr(() => Environment.ProcessorCount, 1));
			json.AddPropertyIfNotZero("memory", CodeUtil.SafeExpr(() =>
			{
				NativeMethods.MemoryStatusEx msex = new NativeMethods.MemoryStatusEx();
				if (NativeMethods.GlobalMemoryStatusEx(msex))
				{					
					return msex.ullTotalPhys;
				}

				// .NET seems to have some issues with _some_ systems with large amounts of memory
				// returning the values as 0xFFFFFFFF or overflowing... and then our UInt32 params
				// "magically" change to Size=0. Let's check if that's the case and default to native
				// info for the call below.

				NativeMethods.MemoryStatus ms = new NativeMethods.MemoryStatus();
				NativeMethods.GlobalMemoryStatus(ms);

				if (ms.dwTotalPhys == 0xFFFFFFFF && ms.dwAvailPhys == 0xFFFFFFFF)
				{
					return 0UL;
				}
				return (ulong) ms.dwTotalPhys;
			}, 0UL));

			json.BeginObject("screen");
			List<NativeMethods.DisplayInfo> displays = CodeUtil.SafeExpr(() => NativeMethods.GetDisplays(), new List<NativeMethods.DisplayInfo>());
			NativeMethods.DisplayInfo displayinfo = displays.Find(x => x.IsPrimary) ?? new NativeMethods.DisplayInfo();
			json.AddPropertyIfNotZero("count", displays.Count);
			json.AddPropertyIfNotZero("width", displayinfo.HorzRes);
			json.AddPropertyIfNotZero("height", displayinfo.VertRes);
			json.AddPropertyIfNotZero("dpi", displayinfo.Dpi);
			json.EndObject();	// hw.screen

			json.AddPropertyIfNotFalse("virtual", DeviceUtil.IsEmulator);

			json.EndObject();	// hw

			json.BeginObject("os");

			NativeMethods.OsVersionInfoEx verinfo = new NativeMethods.OsVersionInfoEx();
			bool osinfoOK = CodeUtil.SafeExpr(() => NativeMethods.GetVersionEx(verinfo), false);

			bool versionOK = osinfoOK;
			if (!versionOK || verinfo.dwMajorVersion > 6 || 
			   (verinfo.dwMajorVersion == 6 && verinfo.dwMinorVersion >= 2))
			{
				// If we fail to get accurate information from GetVersionEx (either because the call itself failed,
				// or because we're on Windows 8, or possibly reporting to us Windows 8+ because the app has not
				// been recompiled) we can fall back to the NT only "kernel mode" method to get accurate
				// information for the Version number. CodePlex work item 11758.
				NativeMethods.OsVersionInfo verinfo2 = new NativeMethods.OsVersionInfo();
				try
				{
					int ret = NativeMethods.RtlGetVersion(verinfo2);
				    if (ret == 0)
				    {
				        verinfo.dwMajorVersion = verinfo2.dwMajorVersion;
				        verinfo.dwMinorVersion = verinfo2.dwMinorVersion;
				        verinfo.dwBuildNumber = verinfo2.dwBuildNumber;
				        verinfo.dwPlatformId = verinfo2.dwPlatformId;
				        verinfo.szCSDVersion = verinfo2.szCSDVersion;
				        versionOK = true;
				    }
				    else
				    {
				        _internallog.TrackError("Environment.RtlGetVersion.Fail", ret.ToString());
				    }
				}
				catch (Exception ex)
				{
					_internallog.TrackException("Environment.RtlGetVersion", ex);
				}
			}

			string ver;
			if (versionOK)
			{
				ver = string.Format("{0}.{1}.{2}", 
					verinfo.dwMajorVersion, verinfo.dwMinorVersion, verinfo.dwBuildNumber);
            }
            else
            {
                // Second chance for desperate times: get WMI info. Env tends to betray us.
                // And no, short format won't work either: we need the actual build number.
                string wmiVer = Win32WmiUtil.GetOperatingSystemProperty("Version");

                bool useWmiVer = !string.IsNullOrEmpty(wmiVer);
                ver = useWmiVer
                    ? wmiVer
                    : Environment.OSVersion.Version.ToString(3);
                _internallog.TrackEvent("Environment.OSVersion", useWmiVer ? "WMI" : "Env");
            }

		    if (!string.IsNullOrEmpty(ver))
				json.AddProperty("version", ver);

			json.AddPropertyIfNotEmpty(
				"platform", CodeUtil.SafeExpr(() => Environment.OSVersion.Platform.ToString(), null));

			json.AddPropertyIfNotZero("bits",
				CodeUtil.SafeExpr(() => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")) ? 64 : IntPtr.Size * 8, 0));

			if (osinfoOK) // did GetVersionEx succeed?
			{
				json.BeginObject("windows");

				json.AddProperty("servicePack", string.Format("{0}.{1}", 
					verinfo.wServicePackMajor, verinfo.wServicePackMinor));
				json.AddProperty("suiteMask", verinfo.wSuiteMask);
				json.AddProperty("prodType", verinfo.wProductType);

				if (verinfo.dwMajorVersion >= 6)
					CodeUtil.SafeAction(() => 
						{
							int productinfo;
							NativeMethods.GetProductInfo((int) verinfo.dwMajorVersion, 
								(int) verinfo.dwMinorVersion, verinfo.wServicePackMajor,
								verinfo.wServicePackMinor, out productinfo);

							json.AddProperty("prodInfo", productinfo);
						});

				json.EndObject();	// os.windows
			}
			
			json.EndObject();	// os

			json.BeginObject("sw");

			json.AddPropertyIfNotEmpty(
				"culture", CodeUtil.SafeExpr(() => CultureInfo.CurrentCulture.Name.ToLower(), null));

			
			json.BeginObject("dotNet");
			CodeUtil.SafeAction(() =>
				{
					// Nothing is reported if the NDP key is missing
					Version highestVersion = new Version(0, 0);
					string targetKey = null;

					Microsoft.Win32.RegistryKey ndpBase = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP");
					if (ndpBase != null)
					{
						// As per http://msdn.microsoft.com/en-us/library/hh925568.aspx: Environment.Version is not guaranteed
						// to be the latest installed .NET runtime version,
						// so we need to parse some silly registry keys to find the latest...
						highestVersion = new Version(Environment.Version.ToString(2));
						string[] subkeys = ndpBase.GetSubKeyNames();
						foreach (string subkey in subkeys)
						{
							try
							{
								// The subkey names are vA.B of the installed version; the Client subkey
								// may hold the actual full version.
								Version runtimeVer = ParseDotNetFrameworkVersion(subkey);
								try
								{
									// Attempt to display actual full version info including build+revision.
									using (Microsoft.Win32.RegistryKey runtimeKey = ndpBase.OpenSubKey(subkey + @"\Client", false))
									{
										if (runtimeKey != null)
										{
											string fullVer = runtimeKey.GetValue("Version") as string;
											if (!string.IsNullOrEmpty(fullVer))
												runtimeVer = ParseDotNetFrameworkVersion(fullVer);
										}
									}
								}
								catch
								{
								} // continue even if we couldn't get the sub-version, at least we have vA.B

								if (runtimeVer != null && highestVersion < runtimeVer)
								{
									highestVersion = runtimeVer;
									targetKey = subkey;
								}
							}
							catch
							{ } // whatever, keep checking
						}
					}

					if (!string.IsNullOrEmpty(targetKey))
					{
						// Add version and service pack
						json.AddPropertyIfNotEmpty("version", highestVersion.ToString());
						ndpBase = ndpBase.OpenSubKey(targetKey);
						if (ndpBase != null)
							json.AddPropertyIfNotEmpty("sp", ndpBase.GetValue("SP", 0).ToString()); // NULL value on 3.5, DWORD

						// Note there's also a 3.0 subkey, however since we don't use that, not relevant here
					}
				});

			json.EndObject();	// sw.dotNet

			json.EndObject();	// sw
			json.EndObject();
		}

		private static Version ParseDotNetFrameworkVersion(string str)
		{
			if (string.IsNullOrEmpty(str))
				return null;
			if (str[0] == 'v')
			{
				string str2 = str.Substring(1);
				if (str2.Length == 1) // v3
					return new Version(Int32.Parse(str2), 0);
				return new Version(str2);
			}
			if (Char.IsNumber(str[0]))
			{
				return new Version(str);
			}
			return null;
		}
	}
}
