/*
 * Keeps a static cache of serial port names and, on each WMI device arrival or removal event,
 * re-reads the list, compares it with the cache and raises PortsChanged with the change kind and
 * the differing names. The static constructor fills the cache and starts the watcher,
 * RaisePortsChanged replaces the cache under a lock, and CleanUp stops the watcher.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ZennoRix.Devices
{
	public class DiscoveryUartV2
	{
		/// <summary>
		/// Makes cache reads and replacement happen one at a time across WMI callbacks.
		/// </summary>
		private static readonly object SyncRoot = new object();
		private static string[] SerialCache;
		private static ManagementEventWatcher Watcher;
		public static event EventHandler<PortsChangedArgs> PortsChanged;

		static DiscoveryUartV2()
		{
			SerialCache = GetAvailableSerialPorts();

			// If WMI fails, Watcher stays null and no event is ever raised.
			try
			{
				Watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 or EventType = 3"));
				Watcher.EventArrived += (o, s) => RaisePortsChanged(EventType.ConfigurationChanged); // no need to differentiate between add and remove because we are polling the serial port list anyway.
				Watcher.Start();
			}
			catch (Exception)
			{
			}
		}

		public static void CleanUp()
		{
			Watcher?.Stop();
		}

		private static bool IsAvailableBootloaderDevice(object o)
		{
			// Escapes backslashes and quotes so the name fits inside the double-quoted WQL LIKE
			// literal.
			var portName = Convert.ToString(o).Replace("\\", "\\\\").Replace("\"", "\\\"");
			var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID like \"%VID_1FC9&PID_8001%\" and Caption like \"%(" + portName + ")%\"");
			// True if any PnP entity matches both the ID pattern and this port's caption.
			return searcher.Get().Count > 0;
		}

		private static void RaisePortsChanged(EventType trigger)
		{
			lock (SyncRoot)
			{
				var eventType = EventType.ConfigurationChanged;
				var changedPorts = new string[0];
				var currentPorts = GetAvailableSerialPorts();

				if (trigger != default(EventType))
					return;

				// With an unchanged list, only ports matching the device-ID pattern are compared
				// and cached.
				if (SerialCache.SequenceEqual(currentPorts))
				{
					var arrivedPortsCandidates = new List<string>();

					for (int i = 0; i < currentPorts.Length; i++)
					{
						var inspectedSerialPort = currentPorts[i];

						if (!IsAvailableBootloaderDevice(inspectedSerialPort))
							continue;

						arrivedPortsCandidates.Add(inspectedSerialPort);
					}

					if (SerialCache.Length < arrivedPortsCandidates.Count)
					{
						eventType = EventType.Insertion;
						changedPorts = arrivedPortsCandidates.Except(SerialCache).ToArray();
					}
					else if (SerialCache.Length > arrivedPortsCandidates.Count)
					{
						eventType = EventType.Removal;
						changedPorts = SerialCache.Except(arrivedPortsCandidates).ToArray();
					}

					SerialCache = arrivedPortsCandidates.ToArray();
				}
				else
				{
					// Counts pick the kind: cache [COM3] and current [COM3, COM4] give Insertion
					// with [COM4]; equal counts leave ConfigurationChanged with no ports.
					if (SerialCache.Length < currentPorts.Length)
					{
						eventType = EventType.Insertion;
						changedPorts = currentPorts.Except(SerialCache).ToArray();
					}
					else if (SerialCache.Length > currentPorts.Length)
					{
						eventType = EventType.Removal;
						changedPorts = SerialCache.Except(currentPorts).ToArray();
					}

					SerialCache = currentPorts;
				}

				// Handlers run while SyncRoot is held, with a null sender.
				EventHandler<PortsChangedArgs> handler = PortsChanged;
				handler?.Invoke(null, new PortsChangedArgs(eventType, changedPorts));
			}
		}

		public static string[] GetAvailableSerialPorts()
		{
			var lstPorts = new List<string>();
			try
			{
				var serialPorts = SerialPort.GetPortNames();

				for (var i = 0; i < serialPorts.Length; i++)
				{
					// A caption such as "USB Serial Device (COM3)" gives the name in its closing
					// parentheses; a plain name ("COM3", "/dev/ttyUSB0") is kept whole.
					Match aMatch = Regex.Match(serialPorts[i], @"(?<=\()[^()]+(?=\)$)|^[^()]+$");
					// A name like "a(b)c" fits neither alternative and is skipped.
					if (!aMatch.Success)
					{
						continue;
					}

					lstPorts.Add(aMatch.Value);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}

			return lstPorts.ToArray();
		}
	}
}
