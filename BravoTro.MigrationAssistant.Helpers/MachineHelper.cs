using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Helpers for the machine.
    /// </summary>
	public class MachineHelper
	{
		#region Properties

		/// <summary>
		/// Network MAC address list
		/// </summary>
		private static string _MACAddressList;

		/// <summary>
		/// Gets the concatenated MAC address list.
		/// </summary>
		/// <value>
		/// The concatenated MAC address list.
		/// </value>
		public static string ConcatenatedMACAddressList
		{
			get
			{
				// An empty or "N/A" cache is rebuilt on every read, so a machine with no usable
				// adapter rescans each time; any other value is kept for the process lifetime.
				if (String.IsNullOrEmpty(_MACAddressList) || _MACAddressList == "N/A")
				{
					_MACAddressList = "";

					List<string> upMACList = new List<string>();
					List<string> downMACList = new List<string>();

					foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
					{
						string macAddress = nic.GetPhysicalAddress().ToString().ToUpper();

						if (String.IsNullOrEmpty(macAddress)) { continue; }
						// Addresses containing either of these fixed sequences are left out of the
						// list.
						if (macAddress.Contains("02004C4F4F50") || macAddress.Contains("0000000000E0")) { continue; }

						if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
						{
							upMACList.Add(macAddress);
						}
						else
						{
							downMACList.Add(macAddress);
						}
					}

					// Adapters that are up come first; down adapters are used only when no up
					// adapter has an address. Two up adapters give e.g.
					// "001A2B3C4D5E|00AABBCCDDEE".
					_MACAddressList = String.Join("|", upMACList.ToArray());
					if (String.IsNullOrEmpty(_MACAddressList))
					{
						_MACAddressList = String.Join("|", downMACList.ToArray());
					}

					if (String.IsNullOrEmpty(_MACAddressList))
					{
						// "N/A" marks an empty result and makes the next read scan again.
						_MACAddressList = "N/A";
					}
				}

				return _MACAddressList;
			}
		}

		/// <summary>
		/// MAC
		/// </summary>
		private static string _FirstActiveMACAddress;

		/// <summary>
		/// Gets the first active MAC address.
		/// </summary>
		/// <value>
		/// The first active MAC address.
		/// </value>
		public static string FirstActiveMACAddress
		{
			get
			{
				if (String.IsNullOrEmpty(_FirstActiveMACAddress))
				{
					// Unlike the concatenated list, "N/A" is cached here, so a machine with no up
					// adapter on first read keeps "N/A" for the process lifetime.
					_FirstActiveMACAddress = "N/A";

					foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
					{
						if (nic.OperationalStatus == OperationalStatus.Up)
						{
							// Not upper-cased and not filtered, so this value may differ in form
							// from entries in ConcatenatedMACAddressList.
							string macAddress = nic.GetPhysicalAddress().ToString();
							if (!String.IsNullOrEmpty(macAddress))
							{
								_FirstActiveMACAddress = macAddress;
								break;
							}
						}
					}
				}

				return _FirstActiveMACAddress;
			}
		}

		/// <summary>
		/// The _ current os
		/// </summary>
		private static OSInfo _CurrentOS;

		/// <summary>
		/// Gets the current os.
		/// </summary>
		/// <value>
		/// The current os.
		/// </value>
		public static OSInfo CurrentOS
		{
			get
			{
				// Recomputed on every read; the static field only holds the latest result.
				try
				{
					RegistryKey reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
					string osName = reg.GetValue("ProductName") as string;
					if (String.IsNullOrEmpty(osName))
					{
						osName = Environment.OSVersion.Platform.ToString();
					}

					string osVersion = reg.GetValue("CurrentVersion") as string;
					string buildNumber = reg.GetValue("CurrentBuildNumber") as string;
					Version version = Environment.OSVersion.Version;
					// CurrentVersion plus build, e.g. "6.3" and "9600" give 6.3.9600. When either
					// value is missing the string does not parse and TryParse sets version to
					// null, so the fallback below applies.
					Version.TryParse(String.Format("{0}.{1}", osVersion, buildNumber), out version);
					if (version == null)
					{
						version = Environment.OSVersion.Version;
					}

                    _CurrentOS = new OSInfo { Name = osName, ServicePacks = String.Empty, Version = version };
				}
				catch (Exception)
				{
					// Reached when the registry key cannot be opened, since reg is then null and
					// GetValue throws.
					try
					{
						_CurrentOS = new OSInfo { Name = Environment.OSVersion.Platform + "_", ServicePacks = Environment.OSVersion.ServicePack, Version = Environment.OSVersion.Version };
					}
					catch (Exception)
					{
						_CurrentOS = new OSInfo { Name = "OS unknown", ServicePacks = "SP0", Version = new Version(6, 1, 4444) };
					}                    
				}

				return _CurrentOS;
			}
		}
		public static string osToString(OSInfo osInfo)
		{
            // Bitness comes from the OS, not the process, so a 32-bit process on a 64-bit OS still
            // reports "x64".
            return String.Format("{0} {1} {2} {3}", osInfo.Name, osInfo.ServicePacks, osInfo.Version, Environment.Is64BitOperatingSystem ? "x64" : "x86");
		}
		/// <summary>
		/// Gets the current OS string.
		/// </summary>
		/// <value>The current OS string.</value>
		public static string CurrentOSString
		{
			get
			{
				return MachineHelper.osToString(MachineHelper.CurrentOS);
			}
		}

		public static string CurrentOSBitness
		{
			get
			{
				if (!Is64BitOperatingSystem())
				{
					return PCConstants.OS.bit32;
				}

				return PCConstants.OS.bit64;
			}
		}

		/// <summary>
		/// Is the operating systesm XP or XP 64
		/// </summary>
        public static bool IsXP
		{
			get
			{
				// Major version 5 covers both XP variants; the check depends on CurrentOS, which
				// may fall back to Environment values.
				return CurrentOS.Version.Major == 5;
			}
		}

		/// <summary>
		///  Retrieves whether the current machine has a 64 bit OS
		/// </summary>
		/// <returns>True if this server has a 64-bit operating system. False otherwise.</returns>
		public static bool Is64BitOperatingSystem()
		{
			return Environment.Is64BitOperatingSystem;
		}

		public static bool IsCompiledAs64BitApplication
		{
			get
			{
                // Reports the process, not the OS; compare with Is64BitOperatingSystem.
                return (IntPtr.Size == 8);
			}
		}

		/// <summary>
		/// Gets the size of the memory.
		/// </summary>
		public static int MemorySize
		{
			get
			{
                ComputerInfo ComputerInfoObj = new ComputerInfo();
                // Bytes divided by 1024 gives kilobytes, e.g. 8 GiB = 8589934592 bytes gives
                // 8388608. The int cast overflows above 2 TiB of memory.
                return (int)(ComputerInfoObj.TotalPhysicalMemory / 1024);
			}
		}

		#endregion

		/// <summary>
		/// Gets the CPU info.
		/// </summary>
		public static CPUInfo CPUInfo
		{
			get
			{
				CPUInfo functionReturnValue = new CPUInfo() { Architecture = "Unknown",
                                                              Manufacturer = "Unknown" };
				try
				{
					// Only the logical processor count is filled in; Manufacturer stays "Unknown"
					// unless an exception occurs, when it becomes "Exception".
					functionReturnValue.Architecture = System.Environment.ProcessorCount.ToString() + " Cores";
				}
				catch (FileNotFoundException fnfex)
				{
					functionReturnValue.Manufacturer = "Exception";
					LoggingHelper.Log("System.IO.FileNotFoundException reading CPU management objects", fnfex, System.Diagnostics.TraceEventType.Error, 1000103);                            
				}
				catch (Exception ex)
				{
					functionReturnValue.Manufacturer = "Exception"; 
					LoggingHelper.Log("Exception reading CPU management objects", ex, System.Diagnostics.TraceEventType.Error, 1000104); 
				}

				return functionReturnValue;
			}
		}

		/// <summary>
		/// uniq machine id
		/// </summary>
		private static String _UniqueMachineID = null;

		/// <summary>
		/// Gets the unique computer identifier.
		/// </summary>
		/// <value>
		/// The unique computer identifier.
		/// </value>
		public static string UniqueMachineID
		{
			get
			{
				// Reads only; never creates the registry value, so it can return the bare machine
				// name until IntializeMachineID has stored one.
				if (String.IsNullOrEmpty(_UniqueMachineID))
				{
					// Get BravoTro Unique ID
					try
					{
						RegistryKey key = Registry.ClassesRoot.OpenSubKey("BravoTro.Assistant", false);
						if (key != null)
						{
							string retkey = key.GetValue("BravoTroMachineID") as string;
							if (!String.IsNullOrEmpty(retkey)) { _UniqueMachineID = retkey; }
						}
					}
					catch { }
				}

				if (String.IsNullOrEmpty(_UniqueMachineID))
				{
					// The machine name is cached in the field, so later calls to
					// IntializeMachineID see a non-empty value and skip creating the registry
					// entry.
					_UniqueMachineID = Environment.MachineName;
				}

				return _UniqueMachineID;
			}
		}

		/// <summary>
		/// Inits the computer identifier.
		/// </summary>
		/// <returns></returns>
		public static string IntializeMachineID()
		{
			// Get BravoTro Unique ID
			if (String.IsNullOrEmpty(_UniqueMachineID))
			{
				try
				{
					RegistryKey key = Registry.ClassesRoot.OpenSubKey("BravoTro.Assistant", false);
					if (key != null)
					{
						string retkey = key.GetValue("BravoTroMachineID") as string;
						if (!String.IsNullOrEmpty(retkey)) { _UniqueMachineID = retkey; }
					}
				}
				catch { }
			}

			// Runs only when no stored ID was found; writing under HKEY_CLASSES_ROOT can fail
			// without admin rights, and the error is swallowed.
			if (String.IsNullOrEmpty(_UniqueMachineID))
			{
				try
				{
					RegistryKey key = Registry.ClassesRoot.CreateSubKey("BravoTro.Assistant");
					if (key != null)
					{
						// Machine name plus a new GUID keeps the ID distinct across machines with
						// the same name.
						_UniqueMachineID = Environment.MachineName + "_" + Guid.NewGuid().ToString();
						key.SetValue("BravoTroMachineID", _UniqueMachineID, RegistryValueKind.String);
					}
				}
				catch { }
			}


			if (String.IsNullOrEmpty(_UniqueMachineID))
			{
				_UniqueMachineID = Environment.MachineName;
			}

			return _UniqueMachineID;
		}

        /// <summary>
        /// Gets the application drive space.
        /// </summary>
        /// <param name="driveLetter">The driveLetter</param>
        /// <returns></returns>
        public static long GetDriveSpace(string driveLetter)
        {
            try
            {
                foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
                {
                    // Matches on the first character of the drive root, so driveLetter must be a
                    // single letter such as "C" without a colon.
                    if (driveInfo.Name.Substring(0,1).Equals(driveLetter, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // in bytes...convert to KB
                        return driveInfo.AvailableFreeSpace / 1024;
                    }
                }
            }
            catch { }
            // Zero means either no matching drive or an error; callers cannot tell these apart
            // from a full drive.
            return 0;
        }

        /// <summary>
        /// Check disk space.
        /// </summary>
        /// <param name="driveLetter">The driveLetter where the application is being installed</param>
        /// <param name="requiredSpace">The required space</param>
        /// <returns></returns>
        public static int checkDiskSpace(string driveLetter, double requiredSpace)
        {
            // Returns 1 for True (Pass), -1 for False (Fail) and returns 2 for an error.
            try
            {
                DriveInfo[] bootDrive = DriveInfo.GetDrives();
                double driveSpace = -1;
                foreach (DriveInfo driveInfo in bootDrive)
                {
                    if (driveInfo.Name.Substring(0,1).Equals(driveLetter, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Unlike GetDriveSpace, this compares raw bytes, so requiredSpace must be
                        // given in bytes.
                        driveSpace = driveInfo.AvailableFreeSpace;
                    }
                }

                // Returns 0 when the drive is missing, which is outside the 1, -1 and 2 codes
                // described above.
                if (driveSpace < 0) { return 0; } // No Drive Space Found

                // found drive space..determine pass fail
                return driveSpace >= requiredSpace ? 1 : -1;
            }
            catch { }

            return 2;
        }
	}
}
