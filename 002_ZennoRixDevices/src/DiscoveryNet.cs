using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LibUsbDotNet.Main;
using ZennoRix.Communication;
using ZennoRix.Tools;

namespace ZennoRix.Devices
{
	/// <summary>
	/// Finds devices in bootloader mode on raw USB: each one with the VID and PID gets the frame probe of
	/// DiscoveryUART.Search and answers serial and type in bytes 0..3, the version in bytes 8..11.
	/// </summary>
	public class DiscoveryUSB
	{
		public static List<USBDevDescr> Search(ushort vid, ushort pid, DevFamily family)
		{
			var result = new List<USBDevDescr>();
			foreach (UsbRegistry reg in CommUSB.search(vid, pid))
			{
				var dev = reg.Device;
				string serial = dev.Info.SerialString;
				dev.Close();
				var comm = new CommUSB();
				if (!comm.open(vid, pid, serial))
					continue;
				try
				{
					comm.set_read_timeout(500);
					comm.set_write_timeout(500);
					byte[] answer = comm.send_and_read(DiscoveryUART.ProbeFrame(DiscoveryUART.InfoRequestCommands[0]));
					if (answer.Length < 12)
						continue;
					var descr = new USBDevDescr((DevTypes)answer[3], new FlashVer(Convertor.ToUInt32(answer, 8)), Convertor.ToUInt32(answer, 0), true, vid, pid);
					if (family == default(DevFamily) || descr.Family == family || descr.Type == DevTypes.UnsupportedDevice)
						result.Add(descr);
				}
				catch (CommException)
				{
				}
				finally
				{
					comm.close();
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Finds devices in bootloader mode on the network: the frame probe is broadcast to UDP port 5002 from
	/// every local IPv4 address, and each reply (same layout as on USB) becomes an IPDevDescr.
	/// </summary>
	public class DiscoveryUDP
	{
		public static List<IPDevDescr> Search()
		{
			var result = new List<IPDevDescr>();
			var locals = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				.SelectMany(n => n.GetIPProperties().UnicastAddresses)
				.Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork);
			foreach (IPAddress local in locals)
			{
				using (var socket = new UdpClient(new IPEndPoint(local, 0)))
				{
					socket.EnableBroadcast = true;
					byte[] probe = DiscoveryUART.ProbeFrame(DiscoveryUART.InfoRequestCommands[0]);
					socket.Send(probe, probe.Length, new IPEndPoint(IPAddress.Broadcast, 5002));
					socket.Client.ReceiveTimeout = 300;
					try
					{
						while (true)
						{
							IPEndPoint from = null;
							byte[] answer = socket.Receive(ref from);
							if (answer.Length < 12)
								continue;
							var descr = new IPDevDescr((DevTypes)answer[3], new FlashVer(Convertor.ToUInt32(answer, 8)), Convertor.ToUInt32(answer, 0), true, from.Address, local);
							if (!result.Any(d => d.Equals(descr)))
								result.Add(descr);
						}
					}
					catch (SocketException)
					{
					}
				}
			}
			return result;
		}
	}
}
