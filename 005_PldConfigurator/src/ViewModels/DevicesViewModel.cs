/*
 * Keeps a list of detected devices, shown through the list's default collection view, and turns
 * the connect, disconnect and flash commands into DeviceState requests sent through
 * UiActionRequest. The detection and loss handlers, handed out through public properties, add and
 * remove devices under a static lock and refresh the view on the dispatcher thread. Moving the
 * view's current item sets SelectedDevice, and the commands act on that device. Connecting merges
 * a resource dictionary chosen by device name and UI culture, and disconnecting removes it.
 * Connection results come back through StateUpdatedHandler, which sets DeviceConnectionState; that
 * setter refreshes the button properties, the visual state and the driver's online flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;

using ZennoRix.Devices;

using PldConfigurator.Enums;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;
using LocalizationManager = PldConfigurator.Localization.LocalizationManager;

namespace PldConfigurator.ViewModels
{
	public class DevicesViewModel : ViewModelBase
	{
		/// <summary>
		/// Resolves to "DevicesViewModel" and tags every log message written here.
		/// </summary>
		private static readonly string LogSource = typeof(DevicesViewModel).Name;

		/// <summary>
		/// Pack URI root of the application; each dictionary path in ConnectToDevice is added after
		/// it.
		/// </summary>
		private const string DictionaryUriRoot = "pack://application:,,,";

		/// <summary>
		/// Static, so one lock is shared by every instance, and it guards the device list in the
		/// detect and lost handlers.
		/// </summary>
		private static readonly object SyncRoot = new object();

		/// <summary>
		/// Используется для обработки запроса на выполнение действий в UI
		/// </summary>
		public event EventHandler<TEventArgs<DeviceState>> UiActionRequest;
		
		/// <summary>
		/// Обработчик обнаружения нового устройства
		/// </summary>
		public EventHandler<TEventArgs<Device>> DeviceDetectedEventHandler { get; private set; }

		/// <summary>
		/// Обработчик потери связи с устройством
		/// </summary>
		public EventHandler<TEventArgs<Device>> DeviceLostEventHandler { get; private set; }

		/// <summary>
		/// These three delegates are created once in Initialize, and each DeviceState request gets
		/// one of them so its results come back into this view model.
		/// </summary>
		private EventHandler<TEventArgs<DeviceState>> StateUpdatedEventHandler { get; set; }

		private DeviceState.FlasherProgressHandler FlasherProgressEventHandler { get; set; }

		private DeviceState.FlasherCompletedHandler FlasherCompletedEventHandler { get; set; }

		/// <summary>
		/// A plain List sends no change notices, so every add or remove is followed by a Refresh of
		/// the view over it.
		/// </summary>
		private List<Device> _availableDevicesCollection;
		/// <summary>
		/// Set only after a merge succeeds and cleared on disconnect, so it holds the dictionary
		/// that disconnect must remove.
		/// </summary>
		private ResourceDictionary _deviceDictionary;


		private Device _device;

		private DriverParametersViewModel _driverParameters;

		private VisualStateViewModel _visualState;

		/// <summary>
		/// Отслеживает подключенные устройства
		/// </summary>
		public ICollectionView AvailableDevicesView
		{
			get { return _availableDevicesView; }
			set
			{
				if (_availableDevicesView == value) return;
				_availableDevicesView = value;
				RaisePropertyChanged(() => AvailableDevicesView);
			}
		}

		private ICollectionView _availableDevicesView;


		private DeviceConnectionState _deviceConnectionState;

		/// <summary>
		/// Состояние соединения UI с драйвером
		/// </summary>
		public DeviceConnectionState DeviceConnectionState
		{
			get { return _deviceConnectionState; }
			set
			{
				if (_deviceConnectionState == value) return;
				_deviceConnectionState = value;
				RaisePropertyChanged(() => DeviceConnectionState);
				RaisePropertyChanged(() => BtnConnectIsEnabled);
				RaisePropertyChanged(() => BtnConnectIsChecked);
				RaisePropertyChanged(() => BtnDisconnectIsEnabled);
				RaisePropertyChanged(() => BtnDisconnectIsChecked);
				RaisePropertyChanged(() => IsDeviceConnected);

				// Connecting and Disconnecting get their own visual state, while Unknown,
				// Connected and Disconnected all clear it to None; a value missing from this
				// switch leaves the visual state as it was.
				switch (value)
				{
					case DeviceConnectionState.Unknown:
						_visualState.UiDeviceState = UiDeviceState.None;
						break;
					case DeviceConnectionState.Connected:
						_visualState.UiDeviceState = UiDeviceState.None;
						break;
					case DeviceConnectionState.Disconnecting:
						_visualState.UiDeviceState = UiDeviceState.Disconnecting;
						break;
					case DeviceConnectionState.Disconnected:
						_visualState.UiDeviceState = UiDeviceState.None;
						break;
					case DeviceConnectionState.Connecting:
						_visualState.UiDeviceState = UiDeviceState.Connecting;
						break;
				}

				// The online flag is written only when DriverParametersViewModel is registered in
				// the container, even though Initialize already stored an instance.
				if (!SimpleIoc.Default.IsRegistered<DriverParametersViewModel>()) return;
				_driverParameters.IsDriverOnline = value == DeviceConnectionState.Connected;
			}
		}

		private int _progressCurrent;

		/// <summary>
		/// Прогресс обновления прошивки
		/// </summary>
		public int ProgressCurrent
		{
			get { return _progressCurrent; }
			set
			{
				if (_progressCurrent == value) return;
				_progressCurrent = value;
				RaisePropertyChanged(() => ProgressCurrent);
			}
		}

		private int _progressMaximum;

		/// <summary>
		/// Прогресс обновления прошивки
		/// </summary>
		public int ProgressMaximum
		{
			get { return _progressMaximum; }
			set
			{
				if (_progressMaximum == value) return;
				_progressMaximum = value;
				RaisePropertyChanged(() => ProgressMaximum);
			}
		}

		/// <summary>
		/// Возвращает информацию о том, осуществляется ли соединение устройством, выбранным в списке
		/// </summary>
		public bool IsDeviceConnected { get { return _availableDevicesCollection.Any() && SelectedDevice != null && DeviceConnectionState == DeviceConnectionState.Connected; } }


		public DevicesViewModel()
		{
			Initialize();
		}

		/// <summary>
		/// The view wraps the list before CurrentChanged is subscribed, and the handler delegates
		/// must exist before any detect or state event can come in.
		/// </summary>
		private void Initialize()
		{
			_availableDevicesCollection = new List<Device>();
			_availableDevicesView = CollectionViewSource.GetDefaultView(_availableDevicesCollection);
			_availableDevicesView.CurrentChanged += AvailableDevicesViewCurrentChanged;

			DeviceLostEventHandler = DeviceLostHandler;
			DeviceDetectedEventHandler = DeviceDetectedHandler;
			StateUpdatedEventHandler = StateUpdatedHandler;
			FlasherProgressEventHandler = FlasherProgressUpdated;
			FlasherCompletedEventHandler = FlashingCompleted;

			_driverParameters = SimpleIoc.Default.GetInstance<DriverParametersViewModel>();
			_visualState = SimpleIoc.Default.GetInstance<VisualStateViewModel>();
		}


		/// <summary>
		/// Does nothing when no device is selected. If a device is already connected,
		/// DisconnectFromDevice runs first, which also removes the old dictionary.
		/// </summary>
		private void ConnectToDevice()
		{
			if (_device == null) return;

			if (DeviceConnectionState == DeviceConnectionState.Connected)
			{
				DisconnectFromDevice();
			}

			_visualState.UiDeviceState = UiDeviceState.Connecting;
			PldExceptionHandler.LogMessage("Запущена процедура подключения к устройству " + _device, PldExceptionHandler.Level.Debug, LogSource);

			var culture = SimpleIoc.Default.GetInstance<LocalizationManager>().CurrentCulture;
			var deviceType = _device.DisplayName;
			try
			{
				var resource = new ResourceDictionary();
				if (deviceType == DevTypes.PLD1090S)
				{
					// For example, a PLD1090S under a Russian culture loads
					// ".../Dictionaries/DictionaryDevicePLD1090S.ru.xaml". Any name that matches
					// none of the three types falls back to the generic DictionaryDevice file.
					resource.Source = new Uri(string.Format("{0}/Dictionaries/DictionaryDevicePLD1090S.{1}.xaml", DictionaryUriRoot, culture.TwoLetterISOLanguageName));
				}
				else if (deviceType == DevTypes.PLDB2080)
				{
					resource.Source = new Uri(string.Format("{0}/Dictionaries/DictionaryDevicePLDB2080M.{1}.xaml", DictionaryUriRoot, culture.TwoLetterISOLanguageName));
				}
				else if (deviceType == DevTypes.PLDB2080S)
				{
					resource.Source = new Uri(string.Format("{0}/Dictionaries/DictionaryDevicePLDB2080S.{1}.xaml", DictionaryUriRoot, culture.TwoLetterISOLanguageName));
				}
				else
				{
					resource.Source = new Uri(string.Format("{0}/Dictionaries/DictionaryDevice.{1}.xaml", DictionaryUriRoot, culture.TwoLetterISOLanguageName));
				}
				// This is reached only if setting Source did not throw. A dictionary that fails to
				// load is logged as a warning and is neither merged nor recorded, and the connect
				// request is still sent.
				Application.Current.Resources.MergedDictionaries.Add(resource);
				_deviceDictionary = resource;
			}
			catch (Exception ex)
			{
				PldExceptionHandler.LogMessage(ex.Message, PldExceptionHandler.Level.Warn, "");
			}

			// Carries StateUpdatedEventHandler, so the connection outcome arrives later through
			// StateUpdatedHandler and not as a return value.
			var deviceState = new DeviceState(_device, UiActionRequestType.Connect, StateUpdatedEventHandler);
			ExtensionMethods.RaiseAsync(UiActionRequest, this, new TEventArgs<DeviceState>(deviceState), null, null);
		}

		/// <summary>
		/// Disconnects every listed device flagged IsConnected, not only the selected one. With
		/// none connected it returns before the visual state or the dictionary is touched.
		/// </summary>
		private void DisconnectFromDevice()
		{
			var connectedDevices = _availableDevicesCollection.Where(device => device.IsConnected).ToList();
			PldExceptionHandler.LogMessage(string.Format("Запущена процедура отключения от устройства, подключено: {0}", connectedDevices.Count), PldExceptionHandler.Level.Debug, LogSource);
			if (!connectedDevices.Any()) return;

			_visualState.UiDeviceState = UiDeviceState.Disconnecting;
			foreach (var device in connectedDevices)
			{
				PldExceptionHandler.LogMessage("Отключение от устройства " + device, PldExceptionHandler.Level.Debug, LogSource);
				var deviceState = new DeviceState(device, UiActionRequestType.Disconnect, StateUpdatedEventHandler);
				// Uses Raise here, while connect and flash use RaiseAsync.
				ExtensionMethods.Raise(UiActionRequest, this, new TEventArgs<DeviceState>(deviceState));
			}

			var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
			// Only the device dictionary merged on connect is removed; none is when it failed to
			// load.
			if (_deviceDictionary != null) mergedDictionaries.Remove(_deviceDictionary);
			// Cleared so a later disconnect does not try to remove the same dictionary again.
			_deviceDictionary = null;
		}

		private void ReprogramDevice()
		{
			// Reads the selection once so the null check and the request use the same device even
			// if the selection changes meanwhile.
			var device = _device;
			if (device == null) return;

			PldExceptionHandler.LogMessage("Формирование сообщения о запуске прошивальщика для " + device.Descriptor, PldExceptionHandler.Level.Info, LogSource);
			// Sets progress to 0 of 1, so a bound progress bar starts empty with a nonzero maximum
			// until the first callback arrives.
			ResetProgress();
			_visualState.UiDeviceState = UiDeviceState.Reflashing;

			// The flash request carries the progress and completion callbacks instead of the state
			// handler.
			var deviceState = new DeviceState(device, UiActionRequestType.FlashDevice, FlasherProgressEventHandler, FlasherCompletedEventHandler);
			ExtensionMethods.RaiseAsync(UiActionRequest, this, new TEventArgs<DeviceState>(deviceState), null, null);
		}

		#region [ EventHandlers ] 
		private void AvailableDevicesViewCurrentChanged(object sender, EventArgs e)
		{
			// The sender is the device view. A null current item, such as an empty list, clears
			// the selection.
			var device = ((ICollectionView)sender).CurrentItem as Device;
			PldExceptionHandler.LogMessage(string.Format("Смена выбранного устройства {0} -> {1}", _device, device), PldExceptionHandler.Level.Info, LogSource);
			SelectedDevice = device;
		}

		private void DeviceDetectedHandler(object sender, TEventArgs<Device> e)
		{
			var device = e.Data;
			if (device == null) return;

			// The lock covers the check and the add; DeviceLostHandler takes it for its check and
			// its removal, so detection and loss never touch the list at the same time.
			lock (SyncRoot)
			{
				// Contains uses Device equality, so a device reported twice is added only once.
				if (_availableDevicesCollection.Contains(device)) return;

				PldExceptionHandler.LogMessage("Добавление обнаруженного устройства в список", PldExceptionHandler.Level.Debug, LogSource);
				_availableDevicesCollection.Add(device);
				PldExceptionHandler.LogMessage("Устройство добавлено в список", PldExceptionHandler.Level.Debug, LogSource);
				// Refresh and selection run on the dispatcher because the view is bound to the UI.
				// MoveCurrentTo raises CurrentChanged, so each newly detected device becomes
				// SelectedDevice.
				UtilityMethods.RunInDispatcherThread(() =>
				{
					_availableDevicesView.Refresh();
					_availableDevicesView.MoveCurrentTo(device);
				}, null);
				PldExceptionHandler.LogMessage("Запрошено обновление списка устройств", PldExceptionHandler.Level.Debug, LogSource);
			}
		}

		private void DeviceLostHandler(object sender, TEventArgs<Device> e)
		{
			var device = e.Data;
			if (device == null) return;
			lock (SyncRoot)
			{
				// The lock covers only this check; the removal below takes it again on the
				// dispatcher thread.
				if (!_availableDevicesCollection.Contains(device)) return;
			}

			// If a connected device is lost, it is marked disconnected and a Disconnect request is
			// raised.
			if (device.IsConnected)
			{
				device.IsConnected = false;

				PldExceptionHandler.LogMessage("Отказ связи с устройством", PldExceptionHandler.Level.Debug, LogSource);
				var deviceState = new DeviceState(device, UiActionRequestType.Disconnect, StateUpdatedEventHandler);
				ExtensionMethods.Raise(UiActionRequest, this, new TEventArgs<DeviceState>(deviceState));
			}

			// Removal and refresh happen on the dispatcher, after any Disconnect request above has
			// been raised.
			UtilityMethods.RunInDispatcherThread(() =>
			{
				lock (SyncRoot)
					_availableDevicesCollection.Remove(device);
				_availableDevicesView.Refresh();
			}, null);
		}

		private void StateUpdatedHandler(object sender, TEventArgs<DeviceState> e)
		{
			var state = e.Data;
			// Logs the previous state held by this view model next to the new state reported for
			// the device.
			PldExceptionHandler.LogMessage(string.Format("Сменилось состояние устройства [ {0} ][ {1} ][ {2} ]", state.Device, _deviceConnectionState, state.ConnectionState), PldExceptionHandler.Level.Info, LogSource);

			UtilityMethods.RunInDispatcherThread(() =>
			{
				// Finds the list's own instance by equality, because the reported device object
				// may be a different but equal instance.
				var device = _availableDevicesCollection.FirstOrDefault(d => d.Equals(state.Device));
				if (device != null) device.IsConnected = state.ConnectionState == DeviceConnectionState.Connected;

				// Both Disconnected and Unknown count as going offline: driver parameters are
				// told, and the PI parameter states are cleared and pushed to the controls.
				if (state.ConnectionState == DeviceConnectionState.Disconnected || state.ConnectionState == DeviceConnectionState.Unknown)
				{
					_driverParameters.OnOnlineStateChanged();
					var parameters = SimpleIoc.Default.GetInstance<PiParametersViewModel>();
					parameters.ClearStates();
					parameters.PldControlsOnUpdatedEvent();
				}

				// Set last, so the property notices raised by the setter read IsConnected flags
				// that were already updated, such as in BtnDisconnectIsEnabled.
				DeviceConnectionState = state.ConnectionState;
			}, null);
		}

		private void FlashingCompleted(bool result, string message)
		{
			// bool.ToString puts "True" or "False" into the message text.
			MessageBox.Show("Обновление прошивки " + result.ToString() + ". " + message, "Заглушка");
			_visualState.UiDeviceState = UiDeviceState.None;
		}

		private void FlasherProgressUpdated(int progressCurrent, int progressMaximum)
		{
			ProgressCurrent = progressCurrent;
			ProgressMaximum = progressMaximum;
			// Sets Reflashing again on every progress report, so the flashing state is restored if
			// something else changed it during flashing.
			_visualState.UiDeviceState = UiDeviceState.Reflashing;
		}

		private void ResetProgress()
		{
			ProgressCurrent = 0;
			ProgressMaximum = 1;
		}
		#endregion

		#region [ Свойства, связанные с выбором реального устройства ]

		public bool BtnConnectIsChecked
		{
			get { return DeviceConnectionState == DeviceConnectionState.Connecting; }
		}

		public bool BtnConnectIsEnabled
		{
			get
			{
				// Connect is enabled only in the Disconnected or Unknown state; Connecting,
				// Disconnecting and Connected disable it.
				if (DeviceConnectionState == DeviceConnectionState.Disconnected) return true;
				return DeviceConnectionState == DeviceConnectionState.Unknown;
			}
		}

		public bool BtnDisconnectIsChecked
		{
			get { return DeviceConnectionState == DeviceConnectionState.Disconnecting; }
		}

		public bool BtnDisconnectIsEnabled
		{
			get
			{
				// False for an empty list or when no device is flagged connected; otherwise true
				// only while the state is Connected.
				if (_availableDevicesCollection.Any())
				{
					if (_availableDevicesCollection.Any(device => device.IsConnected))
					{
						return DeviceConnectionState == DeviceConnectionState.Connected;
					}
				}
				return false;
			}
		}

		public Device SelectedDevice
		{
			get { return _device; }
			set
			{
				// The static Equals also handles null, so clearing an already empty selection
				// raises nothing.
				if (Equals(_device, value)) return;
				_device = value;
				RaisePropertyChanged(() => SelectedDevice);
				RaisePropertyChanged(() => BtnConnectIsEnabled);
				RaisePropertyChanged(() => BtnDisconnectIsEnabled);
				RaisePropertyChanged(() => IsDeviceConnected);
			}
		}

		#endregion

		#region ReprogramDeviceCommand

		private ICommand _reprogramDeviceCommand;

		/// <summary>
		/// Запускает обновление прошивки
		/// </summary>
		public ICommand ReprogramDeviceCommand
		{
			// Created on first read and cached, so bindings always get the same command instance.
			get { return _reprogramDeviceCommand ?? (_reprogramDeviceCommand = new RelayCommand(ReprogramDevice)); }
		}
		#endregion

		#region ConnectToDeviceCommand

		private ICommand _connectToDeviceCommand;

		/// <summary>
		/// Запускает передачу команд на подключение к устройству
		/// </summary>
		public ICommand ConnectToDeviceCommand
		{
			get { return _connectToDeviceCommand ?? (_connectToDeviceCommand = new RelayCommand(ConnectToDevice)); }
		}
		#endregion

		#region DisconnectFromDeviceCommand

		private ICommand _disconnectFromDeviceCommand;

		/// <summary>
		/// Запускает отключение от устройства
		/// </summary>
		public ICommand DisconnectFromDeviceCommand
		{
			get { return _disconnectFromDeviceCommand ?? (_disconnectFromDeviceCommand = new RelayCommand(DisconnectFromDevice)); }
		}
		#endregion
	}
}
