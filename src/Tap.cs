/*
 * Opens the registry-listed TAP adapter and prepares it for a VPN session. OpenTun finds the
 * adapter's instance GUID and opens its device path for overlapped read and write. It sends two
 * control requests through DeviceIoControl, wraps the handle in an asynchronous FileStream and
 * assigns the private address with netsh. It then passes the public address, the private address
 * and the adapter's interface index to AdjustRoute in RouteDll.dll. The returned stream is what
 * HidemeClient reads packets from and writes packets to.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.IO;
using System.Diagnostics;

namespace HideMe {
	public class Tap {

		/// <summary>
		/// Sequential layout makes the fields marshal in declared order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct IpForwardRow {
			public uint dwForwardDest;
			public uint dwForwardMask;
			public uint dwForwardPolicy;
			public uint dwForwardNextHop;
			public uint dwForwardIfIndex;
			public uint dwForwardType;
			public uint dwForwardProto;
			public uint dwForwardAge;
			public uint dwForwardNextHopAS;
			public uint dwForwardMetric1;
			public uint dwForwardMetric2;
			public uint dwForwardMetric3;
			public uint dwForwardMetric4;
			public uint dwForwardMetric5;
		}

		
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern IntPtr CreateFile(
		  string filename,
		  [MarshalAs(UnmanagedType.U4)] FileAccess fileaccess,
		  [MarshalAs(UnmanagedType.U4)] FileShare fileshare,
		  int securityattributes,
		  [MarshalAs(UnmanagedType.U4)] FileMode creationdisposition,
		  int flags,
		  IntPtr template);

		[DllImport("Kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool DeviceIoControl(IntPtr hDevice,
			 uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
			 IntPtr lpOutBuffer, uint nOutBufferSize,
			 out Int32 lpBytesReturned, IntPtr lpOverlapped);

		[DllImport("iphlpapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern uint GetBestRoute(uint dwDestAddr, uint dwSourceAddr, ref IpForwardRow row);

		[DllImport("iphlpapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern uint CreateIpForwardEntry(ref IpForwardRow row);

		/// <summary>
		/// Both RouteDll.dll functions are bound by ordinal, so the DLL must export them at
		/// ordinals 1 and 2.
		/// </summary>
		[DllImport("RouteDll.dll", EntryPoint = "#1", CallingConvention = CallingConvention.StdCall)]
		private static extern uint AdjustRoute(
			uint public_ip,
			uint private_ip,
			uint tap_if_index);

		[DllImport("RouteDll.dll", EntryPoint = "#2", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		private static extern uint GetTapIfIndex(string name);


		private const uint METHOD_BUFFERED = 0;
		private const uint FILE_ANY_ACCESS = 0;
		private const uint FILE_DEVICE_UNKNOWN = 0x00000022;


		private const int FILE_ATTRIBUTE_SYSTEM = 0x00000004;
		private const int FILE_FLAG_OVERLAPPED = 0x40000000;

		/// <summary>
		/// Packs the device type from bit 16, the access in bits 14-15, the function in bits 2-13
		/// and the method in bits 0-1; TAP_CONTROL_CODE(6, 0) gives (0x22 &lt;&lt; 16) | (6
		/// &lt;&lt; 2) = 0x220018.
		/// </summary>
		private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access) {
			return ((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
		}
		private static uint TAP_CONTROL_CODE(uint request, uint method) {
			return CTL_CODE(FILE_DEVICE_UNKNOWN, request, method, FILE_ANY_ACCESS);
		}
		public static string GetDeviceGuid() {

			RegistryKey rkAdapterKeys = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}", true);
			var strSubKeyNames = rkAdapterKeys.GetSubKeyNames();
			// Stays empty when no subkey matches, and HumanName then returns an empty name.
			string devGuid = "";
			foreach (string strSubKeyName in strSubKeyNames) {
				RegistryKey rkdevKeys = rkAdapterKeys.OpenSubKey(strSubKeyName);
				object componentId = rkdevKeys.GetValue("ComponentId");
				if (componentId != null && componentId.ToString() == "tap0901") {
					object NetCfgInstanceId = rkdevKeys.GetValue("NetCfgInstanceId");
					devGuid = NetCfgInstanceId.ToString();
					break;
				}
			}
			return devGuid;
		}
		public static string HumanName(string guid) {
			if (guid != "") {
				RegistryKey rkNameKeys = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + guid + @"\Connection", true);
				object humanName = rkNameKeys.GetValue("Name");
				return humanName == null ? "" : humanName.ToString();
			}
			return "";
		}
		
		public static FileStream OpenTun(String privateIP, String publicIP) {
			string dev_guid = GetDeviceGuid();
			var USER_DEVICE_PATH = @"\\.\Global\" + dev_guid + @".tap";
			var adapterHandle = CreateFile(USER_DEVICE_PATH, FileAccess.ReadWrite, FileShare.ReadWrite, 0, FileMode.Open, FILE_ATTRIBUTE_SYSTEM | FILE_FLAG_OVERLAPPED, IntPtr.Zero);

			Int32 bytes_returned;
			// A four-byte value of 1 serves as both the input and output buffer of control request
			// 6.
			IntPtr lpVal = Marshal.AllocHGlobal(4);
			Marshal.WriteInt32(lpVal, 1);
			DeviceIoControl(adapterHandle, TAP_CONTROL_CODE(6, METHOD_BUFFERED), lpVal, 4, lpVal, 4, out bytes_returned, IntPtr.Zero);


			IntPtr ipAddr = Marshal.AllocHGlobal(12);
			int tmp = 0;
			foreach (byte s in IPAddress.Parse(privateIP).GetAddressBytes()) {
				tmp = tmp << 8 | s;
			}
			int ip = IPAddress.HostToNetworkOrder(tmp);
			Marshal.WriteInt32(ipAddr, 0, ip);
			// The remaining eight bytes of the 12-byte buffer for request 10 are written as zero.
			Marshal.WriteInt32(ipAddr, 4, 0);
			Marshal.WriteInt32(ipAddr, 8, 0);
			DeviceIoControl(adapterHandle, TAP_CONTROL_CODE(10, METHOD_BUFFERED), ipAddr, 12, ipAddr, 12, out bytes_returned, IntPtr.Zero);

			// isAsync matches the FILE_FLAG_OVERLAPPED used at open, and the stream owns the
			// handle from here on.
			FileStream fs = new FileStream(adapterHandle, FileAccess.ReadWrite, true, 10000, true);

			string human_name = HumanName(dev_guid);

			string netsh_cmd = " interface ip set address \"" + human_name.Replace("\"", "") + "\" static " + IPAddress.Parse(privateIP) + " 255.255.255.0";

			var netsh = new ProcessStartInfo("netsh.exe");
			netsh.WindowStyle = ProcessWindowStyle.Hidden;
			netsh.CreateNoWindow = true;
			netsh.UseShellExecute = false;
			netsh.Arguments = netsh_cmd;

			Process p = Process.Start(netsh);
			// The address assignment finishes before the interface index is looked up and the
			// route is adjusted.
			p.WaitForExit();

			uint tap_if_index = GetTapIfIndex(dev_guid);

			tmp = 0;
			foreach (byte s in IPAddress.Parse(publicIP).GetAddressBytes()) {
				tmp = tmp << 8 | s;
			}
			// Uses the same byte folding as the private address, so both addresses reach
			// AdjustRoute in the same order.
			uint public_ip = (uint)IPAddress.HostToNetworkOrder(tmp);

			AdjustRoute(public_ip, (uint)ip, tap_if_index);
			return fs;
		}
	}
}
