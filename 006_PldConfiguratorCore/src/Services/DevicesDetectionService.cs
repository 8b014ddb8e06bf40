/*
 * Runs a background loop that repeatedly lists serial ports and probes each one in parallel for a
 * device of the requested family, raising DeviceDetected for each hit and DiscoveryCycleCompleted
 * after every round. RunStart creates the cancellation source and the task, and RunStop cancels
 * and waits for that task, so the two calls are meant to be paired in that order. RescanDevice
 * reuses the same per-port probing for a single known UART device, outside the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ZennoRix.Devices;

using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;
using PldConfigurator.Shared.Helpers;

using PldConfigurator.Core.Constants;
using PldConfigurator.Core.Interfaces;

namespace PldConfigurator.Core.Services {
	internal partial class DevicesDetectionService : IPldService {
		// Public Events
		public event EventHandler<TEventArgs<DevDescr>> DeviceDetected;
		public event EventHandler DiscoveryCycleCompleted;	// Raised after each discovery cycle

		// Private Members
		private Task discoveryTask;
		private CancellationTokenSource cancellationSource;
		private bool isRunning;		// Service Running

		// Properties
		public bool IsRunning {
			get => isRunning;
			private set => isRunning = value;
		}

		// Public Methods
		public void RunStart(ZennoRix.Devices.DevFamily family = ZennoRix.Devices.DevFamily.Any) {
			// The flag is set before the task is queued, so IsRunning reads true even while the
			// first round has not yet begun.
			IsRunning = true;

			// Begin to search and report connected Uart devices
			cancellationSource = new CancellationTokenSource();
			// Passing the token to StartNew as well means a source cancelled before the task
			// starts stops it from running at all.
			discoveryTask = Task.Factory.StartNew(() => DiscoverDevices(family, cancellationSource.Token), cancellationSource.Token);

			PldExceptionHandler.LogMessage(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(5874),
				PldExceptionHandler.Level.Info, "DevicesDetectionService");
		}

		/// <summary>
		/// With fast set, the wait is capped at 50 ms instead of 5 seconds; in both cases a wait
		/// that times out simply returns, and the method carries on.
		/// </summary>
		public void RunStop(bool fast = false) {
			PldExceptionHandler.LogMessage("Stopping service", PldExceptionHandler.Level.Info, "DevicesDetectionService");

			// Cancelling only sets the token; the loop notices it at its next check, so a round
			// already probing ports runs to its end.
			if (cancellationSource != null) {
				cancellationSource.Cancel();
			}

			try {
				PldExceptionHandler.LogMessage("Waiting for discovery task complete...", PldExceptionHandler.Level.Debug, "DevicesDetectionService");

				if (discoveryTask != null) {
					if (fast) {
						discoveryTask.Wait(50);

					} else {
						discoveryTask.Wait(TimeSpan.FromSeconds(5.0));
					}

				}

				PldExceptionHandler.LogMessage("Discovery task completed", PldExceptionHandler.Level.Debug, "DevicesDetectionService");

			} catch (AggregateException ex) {
				// A cancellation surfacing through Wait is an expected part of stopping and is not
				// logged as an error.
				if (!(ex.InnerException is OperationCanceledException))
					PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Error, "DevicesDetectionService");
			} catch (OperationCanceledException ex) {
					Console.WriteLine(ex);
			
			} finally {
				// The task reference is cleared even when the wait timed out, so a later stop does
				// not wait on this task again.
				discoveryTask = null;

				PldExceptionHandler.LogMessage("Service stopped", PldExceptionHandler.Level.Debug, "DevicesDetectionService");
			}

			IsRunning = false;

			PldExceptionHandler.LogMessage("Service stop requested", PldExceptionHandler.Level.Info, "DevicesDetectionService");
		}

		// Private Methods
		#region TaskWorkers
		private void DiscoverDevices(ZennoRix.Devices.DevFamily family, CancellationToken token) {
			// The token is checked before a round and again before the pause, but the pause itself
			// is a plain sleep that cancellation does not cut short.
			while (!token.IsCancellationRequested) {
				ReportDevices(family, ZennoRix.Devices.DiscoveryUartV2.GetAvailableSerialPorts());
				DiscoveryCycleCompleted.Raise(this);
				if (token.IsCancellationRequested) {
					break;
				}
				// generate a report again, only after DiscoveringCycleInterval time has passed
				Thread.Sleep(PldConstants.UartDiscoveringCycleInterval);
			}
		}

		/// <summary>
		/// portNames is read once into an array, so a lazy sequence is enumerated a single time for
		/// both the log line and the parallel probe.
		/// </summary>
		private void ReportDevices(ZennoRix.Devices.DevFamily family, IEnumerable<string> portNames) {
			if (portNames == null) {
				return;
			}

			var ports = portNames as string[] ?? portNames.ToArray();
			PldExceptionHandler.LogMessage(string.Format(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(6304), string.Join(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(6358), ports)),
				PldExceptionHandler.Level.Debug, "DevicesDetectionService");

			try {
				// Each port is probed on its own worker, so DeviceDetected handlers can run on
				// several threads at once; an exception in any probe ends the whole ForEach and
				// reaches the catch below.
				Parallel.ForEach(ports, port => {
					
					PldExceptionHandler.LogMessage(string.Format(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(6802), port, Thread.CurrentThread.ManagedThreadId),
						PldExceptionHandler.Level.Info, "DevicesDetectionService");

					// The binary search is tried first; Search is used only when it returns null,
					// so a port reports at most one device per round.
					DevDescr dev = ZennoRix.Devices.DiscoveryUART.SearchBinary(family, port);
					if (dev != null) {
						PldExceptionHandler.LogMessage(string.Format(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(6846), dev, port),
							PldExceptionHandler.Level.Debug, "DevicesDetectionService");

					} else {
						dev = ZennoRix.Devices.DiscoveryUART.Search(family, port);
						if (dev != null) {
							PldExceptionHandler.LogMessage(string.Format(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(6940), dev, port),
								PldExceptionHandler.Level.Debug, "DevicesDetectionService");

						} else {
							PldExceptionHandler.LogMessage(string.Format(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(7032), port),
								PldExceptionHandler.Level.Trace, "DevicesDetectionService");
						}
					}

					// Ports where neither search found a device raise no event.
					if (dev == null) {
						return;
					}

					// Handlers run synchronously on the probing thread, so every report of a round
					// arrives before its DiscoveryCycleCompleted.
					this.DeviceDetected.Raise(this, new TEventArgs<DevDescr>(dev));

				});

			} catch (Exception ex) {
				// Failures are logged and swallowed, so the loop continues with its next round.
				PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Error, "DevicesDetectionService");
			}

			PldExceptionHandler.LogMessage(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(6366),
				PldExceptionHandler.Level.Debug, "DevicesDetectionService");
		}
		#endregion

		#region EventHandlers
		/// <summary>
		/// Only UART descriptors are rescanned, probing just their port with their own family; any
		/// other descriptor is ignored. The probe runs on the caller's thread and can overlap a
		/// round of the discovery loop.
		/// </summary>
		public void RescanDevice(DevDescr device) {
			if (device is UARTDevDescr) {
				var UartDev = (UARTDevDescr)device;
				ReportDevices(device.Family, new string[] { UartDev.PortName });
			}
		}
		#endregion

		// Constructor
		public DevicesDetectionService() : base() {
			RegisterInstance(this);
		}
	}
}
