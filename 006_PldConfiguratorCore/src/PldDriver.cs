/*
 * Connects to a device through the injected communication client, polls it on a timer, and turns
 * parsed replies into updates of the shared PldControls model followed by a DriverUpdated event.
 * Connect creates the polling timer, with an interval chosen by the message format, and reports
 * the connection states. StartReading then subscribes to the parser, starts receiving, asks for
 * the name lists in binary mode and starts the timer, whose ticks send value requests. User
 * actions go through ExecuteAction to a binary or text command builder and out through SendData,
 * which disconnects on an IOException. Connect must run before StartReading or ExecuteAction in
 * text mode, because only Connect creates the timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using CommonServiceLocator;
using ZennoRix.Devices;
using PldConfigurator.Shared;
using PldConfigurator.Shared.Abstract;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;
using Timer = System.Timers.Timer;

namespace PldConfigurator.Core
{
    /// <summary>
    /// Takes care of driver communication.
    /// Data are later processed and represented in the user interface.
    /// </summary>
    internal class PldDriver : IPldDriver
    {
        /// <summary>
        /// Raised at the end of OnParserDataReceived, after the model has been updated, carrying
        /// the same DriverData the parser delivered.
        /// </summary>
        public event EventHandler<TEventArgs<DriverData>> DriverUpdated;
        /// <summary>
        /// Raised with Connecting then Connected or Disconnected around Connect, and with
        /// Disconnecting then Disconnected around Disconnect.
        /// </summary>
        public event EventHandler<TEventArgs<DeviceState>> DeviceStateChanged;

        /// <summary>
        /// Mapped to a Device for each state event and passed to the client's Connect and
        /// Disconnect calls.
        /// </summary>
        private readonly DevDescr _deviceDescription;
        private readonly PldControls _pldControls;
        private readonly ICommunicationClient _communicationClient;
        private readonly IMessageParser _messageParser;
        /// <summary>
        /// Stays null until Connect runs. Disconnect and StopReading check for null, but
        /// StartReading and ExecuteActionText use it directly.
        /// </summary>
        private Timer _readingTimer;
        /// <summary>
        /// Set by StartReading and cleared by StopReading. It is volatile because it can be cleared
        /// on a timer thread, when a failed send calls Disconnect, while ExecuteActionText reads it
        /// on another thread.
        /// </summary>
        private volatile bool _reading;

        /// <summary>
        /// Subscribed to the parser's DriverDataParsed in StartReading and removed again in
        /// StopReading.
        /// </summary>
        public EventHandler<TEventArgs<object>> ParserDataReceivedHandler { get; private set; }

        public PldDriver(DevDescr deviceDescription, ICommunicationClient communicationClient, IMessageParser messageParser)
        {
            // In the designer the constructor returns here and leaves every field null, which is
            // why Connect checks the client and parser for null.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            if (communicationClient == null)
                throw new ArgumentNullException("communicationClient");
            if (messageParser == null)
                throw new ArgumentNullException("messageParser");

            _communicationClient = communicationClient;
            _messageParser = messageParser;

            // The cast requires a UARTDevDescr. The format chosen here drives every later branch:
            // the poll interval, which command builder is used and whether name lists are
            // requested on start.
            _messageParser.MessageFormat =
                ((UARTDevDescr) deviceDescription).IsBinaryProto
                    ? DeviceDataFormat.Binary
                    : DeviceDataFormat.Text;

            _pldControls = ServiceLocator.Current.GetInstance<PldControls>();
            ParserDataReceivedHandler = OnParserDataReceived;
            _deviceDescription = deviceDescription;
        }

        /// <summary>
        /// An event handler that handles data parsed from device responses.
        /// Updates model accordingly.
        /// </summary>
        private void OnParserDataReceived(object sender, TEventArgs<object> e)
        {
            // Payloads that are not DriverData are dropped without raising DriverUpdated.
            DriverData driverData = e.Data as DriverData;
            if (driverData == null)
                return;

            // Each flag is tested on its own, so one message can update graph data and variables
            // together.
            UpdatedData updatedFlags = driverData.UpdatedFlags;
            if (updatedFlags.HasFlag(UpdatedData.GraphData))
            {
                foreach (KeyValuePair<PLDGraphDataType, double> graphData in driverData.DriverGraphData)
                    _pldControls.AddOrUpdateGraphDataValue(graphData.Key, graphData.Value);
            }
            // VariableValues, VariableNames and MotorProfileNames all send the DriverVariables
            // entries through AddOrUpdateVariableData, so each of them takes the same update path.
            if (updatedFlags.HasFlag(UpdatedData.VariableValues))
            {
                foreach (KeyValuePair<DriverVariableKey, DriverVariableData> variable in driverData.DriverVariables)
                    _pldControls.AddOrUpdateVariableData(variable.Key, variable.Value);
            }
            if (updatedFlags.HasFlag(UpdatedData.VariableNames))
            {
                foreach (KeyValuePair<DriverVariableKey, DriverVariableData> variable in driverData.DriverVariables)
                    _pldControls.AddOrUpdateVariableData(variable.Key, variable.Value);
            }
            if (updatedFlags.HasFlag(UpdatedData.MotorProfileNames))
            {
                foreach (KeyValuePair<DriverVariableKey, DriverVariableData> variable in driverData.DriverVariables)
                    _pldControls.AddOrUpdateVariableData(variable.Key, variable.Value);
            }

            DriverUpdated.Raise(this, new TEventArgs<DriverData>(driverData));
        }

        public Device GetDeviceDescription()
        {
            return DeviceMapper.ToDevice(_deviceDescription);
        }

        public ConnectionResult Connect()
        {
            // Both fields are null only after a design-time construction, and then no timer is
            // created.
            if (_communicationClient == null)
                return ConnectionResult.NotAvailable;
            if (_messageParser == null)
                return ConnectionResult.NotAvailable;

            // Text mode polls every 1100 ms and binary mode every 100 ms, so binary asks for
            // values about ten times a second. The timer is only created here; StartReading starts
            // it.
            double delay = _messageParser.MessageFormat == DeviceDataFormat.Text ? 1100 : 100;
            _readingTimer = new Timer(delay);
            // AutoReset makes Elapsed fire repeatedly on thread-pool threads until Stop is called.
            _readingTimer.AutoReset = true;

            // Define data reading timer
            _readingTimer.Elapsed += ReadingTimerOnElapsed;

            // Connecting is reported before the client is asked to connect, so listeners can show
            // progress.
            DeviceStateChanged.Raise(this,
                new TEventArgs<DeviceState>(new DeviceState(GetDeviceDescription(),
                    DeviceConnectionState.Connecting)));

            ConnectionResult result = _communicationClient.Connect(_deviceDescription);

            // Only ConnectionResult.Success maps to Connected; every other result is reported as
            // Disconnected and returned unchanged.
            DeviceStateChanged.Raise(this,
                new TEventArgs<DeviceState>(new DeviceState(GetDeviceDescription(),
                    result == ConnectionResult.Success
                        ? DeviceConnectionState.Connected
                        : DeviceConnectionState.Disconnected)));
            return result;
        }

        public void Disconnect()
        {
            // Stopping the timer first keeps a poll from firing while the link is being torn down.
            if (_readingTimer != null)
                _readingTimer.Stop();
            if (_communicationClient == null)
                return;

            // Order matters here: StopReading clears _reading and unsubscribes the parser before
            // the client disconnects, and Disconnected is reported last.
            DeviceStateChanged.Raise(this, new TEventArgs<DeviceState>(new DeviceState(GetDeviceDescription(), DeviceConnectionState.Disconnecting)));
            StopReading();
            _communicationClient.Disconnect(_deviceDescription);
            DeviceStateChanged.Raise(this, new TEventArgs<DeviceState>(new DeviceState(GetDeviceDescription(), DeviceConnectionState.Disconnected)));
        }

        public void ExecuteAction(ControlAction controlAction)
        {
            // Unknown format silently ignores the action; any value outside the three known
            // formats throws.
            switch (_messageParser.MessageFormat)
            {
                case DeviceDataFormat.Binary:
                    ExecuteActionBin(controlAction);
                    break;
                case DeviceDataFormat.Text:
                    ExecuteActionText(controlAction);
                    break;
                case DeviceDataFormat.Unknown:
                    return;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Sends a prepared command to the device.
        /// </summary>
        public void SendData(object data)
        {
            try
            {
                // Only string and byte[] payloads are sent. Anything else, including null, is
                // ignored without a log entry.
                if (data is string)
                {
                    _communicationClient.Send((string) data);
                    PldExceptionHandler.LogMessage("string data sent", PldExceptionHandler.Level.Trace,
                        MethodBase.GetCurrentMethod().Name);
                }
                else if (data is byte[])
                {
                    _communicationClient.Send((byte[]) data);
                    PldExceptionHandler.LogMessage("binary data sent", PldExceptionHandler.Level.Trace,
                        MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (IOException ioException)
            {
                // Only IOException is caught; other exceptions from the client reach the caller.
                PldExceptionHandler.LogException(ioException, PldExceptionHandler.Level.Error,
                    MethodBase.GetCurrentMethod().Name);
                // Disconnecting here clears _reading, which stops ExecuteActionText from
                // restarting the polling timer after a failed send.
                Disconnect();
            }
        }

        public void StartReading()
        {
            // Controls are cleared before new data can arrive, so values from an earlier session
            // are not mixed in.
            _pldControls.ResetControls();
            // The handler is attached before receiving starts, so no parsed reply arrives without
            // a subscriber.
            _messageParser.DriverDataParsed += ParserDataReceivedHandler;
            _communicationClient.StartReceiving(_messageParser);
            PldExceptionHandler.LogMessage("reading started", PldExceptionHandler.Level.Debug,
                MethodBase.GetCurrentMethod().Name);

            // In binary mode the variable, integer-variable and motor-profile name lists are
            // requested once on start. Text mode only gets values from the timer polls.
            if (_messageParser.MessageFormat == DeviceDataFormat.Binary)
            {
                SendData(_messageParser.CreateBinaryCommand(PLDCommands.CMD_GET_ALL_VAR_NAMES));
                SendData(_messageParser.CreateBinaryCommand(PLDCommands.CMD_GET_ALL_VAR_INT_NAMES));
                SendData(_messageParser.CreateBinaryCommand(PLDCommands.CMD_GET_ALL_MOTOR_PROFILE_NAMES));
            }
            _reading = true;
            // If Connect has not run, _readingTimer is still null at this point.
            _readingTimer.Start();
        }

        /// <summary>
        /// Stops the reading timer to cease sending any commands to device.
        /// </summary>
        public void StopReading()
        {
            // Clearing the flag first means an ExecuteActionText that is running at the same time
            // will not restart the timer.
            _reading = false;
            if (_readingTimer != null)
                _readingTimer.Stop();
            _communicationClient.StopReceiving();
            if (_messageParser != null)
                _messageParser.DriverDataParsed -= ParserDataReceivedHandler;
            PldExceptionHandler.LogMessage("reading stopped", PldExceptionHandler.Level.Debug,
                MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Sends a command to the device using the binary protocol.
        /// </summary>
        private void ExecuteActionBin(ControlAction controlAction)
        {
            // The arguments depend on the command. CMD_SET_VAR sends index, value and QSize,
            // CMD_SET_VAR_INT sends index and the value cast to int, single reads send only the
            // index, and the "all" requests take no argument.
            PLDCommands cmd = controlAction.DeviceCommand;
            switch (cmd)
            {
                case PLDCommands.CMD_SET_VAR:
                    SendData(_messageParser.CreateBinaryCommand(cmd, controlAction.VariableKey.Index, controlAction.VariableData.Value, controlAction.VariableData.QSize));
                    break;

                case PLDCommands.CMD_SET_VAR_INT:
                    SendData(_messageParser.CreateBinaryCommand(cmd, controlAction.VariableKey.Index, (int) controlAction.VariableData.Value));
                    break;

                case PLDCommands.CMD_GET_VAR:
                case PLDCommands.CMD_GET_VAR_INT:
                case PLDCommands.CMD_GET_VAR_INT_NAME:
                    SendData(_messageParser.CreateBinaryCommand(cmd, controlAction.VariableKey.Index));
                    break;

                case PLDCommands.CMD_GET_ALL_VAR_INT_NAMES:
                case PLDCommands.CMD_GET_ALL_VAR_NAMES:
                case PLDCommands.CMD_GET_ALL_MOTOR_PROFILE_NAMES:
                case PLDCommands.CMD_GET_ALL_VAR_INT_VALUES:
                case PLDCommands.CMD_GET_ALL_VAR_VALUES:
                    SendData(_messageParser.CreateBinaryCommand(cmd));
                    break;

                // Restoring a motor profile uses the variable index, while save and load use
                // MemoryBankKey.
                case PLDCommands.CMD_RESTORE_MOTOR_PROFILE:
                    SendData(_messageParser.CreateBinaryCommand(cmd, controlAction.VariableKey.Index));
                    break;

                case PLDCommands.CMD_SAVE_MOTOR_PROFILE:
                case PLDCommands.CMD_LOAD_MOTOR_PROFILE:
                    SendData(_messageParser.CreateBinaryCommand(cmd, controlAction.MemoryBankKey));
                    break;

                case PLDCommands.CMD_BOOTLOADER:
                    SendData(_messageParser.CreateBinaryCommand(cmd));
                    break;

                // Commands not listed are logged at Warn level and nothing is sent.
                default:
                    PldExceptionHandler.LogMessage(string.Format("{0} is not handled here.", cmd.ToString()),
                        PldExceptionHandler.Level.Warn, MethodBase.GetCurrentMethod().Name);
                    break;
            }
        }

        private void ExecuteActionText(ControlAction controlAction)
        {
            // If polling is active it is paused, and the thread sleeps 1100 ms, one full text-mode
            // interval, so the command is not sent into a pending poll reply. With the 200 ms
            // pause afterwards, one action blocks the caller for at least 1.3 s.
            bool timerEnabled = _readingTimer.Enabled;
            if (timerEnabled)
            {
                _readingTimer.Stop();
                Thread.Sleep(1100);
            }

            PLDCommands cmd = controlAction.DeviceCommand;
            switch (cmd)
            {
                case PLDCommands.CMD_SET_VAR:
                    // Unlike the binary path, the text SET_VAR command carries no QSize.
                    SendData(_messageParser.CreateTextCommand(cmd, controlAction.VariableKey.Index,
                        controlAction.VariableData.Value));
                    break;

                case PLDCommands.CMD_RESTORE_MOTOR_PROFILE:
                    SendData(_messageParser.CreateTextCommand(cmd, controlAction.VariableKey.Index));
                    break;

                case PLDCommands.CMD_GET_ALL_VAR_INT_NAMES:
                case PLDCommands.CMD_GET_ALL_VAR_NAMES:
                case PLDCommands.CMD_GET_ALL_MOTOR_PROFILE_NAMES:
                case PLDCommands.CMD_GET_ALL_VAR_INT_VALUES:
                case PLDCommands.CMD_GET_ALL_VAR_VALUES:
                    SendData(_messageParser.CreateTextCommand(cmd));
                    break;

                case PLDCommands.CMD_SET_VAR_INT:
                    SendData(_messageParser.CreateTextCommand(cmd, controlAction.VariableKey.Index,
                        (int) controlAction.VariableData.Value));
                    break;

                case PLDCommands.CMD_GET_VAR:
                case PLDCommands.CMD_GET_VAR_INT:
                case PLDCommands.CMD_GET_VAR_INT_NAME:
                    SendData(_messageParser.CreateTextCommand(cmd, controlAction.VariableKey.Index));
                    break;

                case PLDCommands.CMD_BOOTLOADER:
                    SendData(_messageParser.CreateTextCommand(cmd));
                    break;

                // Save and load pass MemoryBankKey here, as in the binary path.
                case PLDCommands.CMD_SAVE_MOTOR_PROFILE:
                case PLDCommands.CMD_LOAD_MOTOR_PROFILE:
                    SendData(_messageParser.CreateTextCommand(cmd, controlAction.MemoryBankKey));
                    break;

                // Unlisted commands are logged and skipped, and polling is still restored below.
                default:
                    PldExceptionHandler.LogMessage(string.Format("{0} is not handled here.", cmd.ToString()),
                        PldExceptionHandler.Level.Warn, MethodBase.GetCurrentMethod().Name);
                    break;
            }

            //--Go back to regular reading.
            if (timerEnabled && _reading)
            {
                // Polling resumes only if it was running on entry and the send did not disconnect,
                // after a 200 ms pause that gives the device time to answer the command before the
                // next poll request goes out.
                Thread.Sleep(200);
                _readingTimer.Start();
            }
        }

        /// <summary>
        /// Requests current variable values from the device.
        /// </summary>
        private void ReadingTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // The message parser is used without a null check; only the client is checked.
            if (_communicationClient == null) return;

            // Each binary tick asks for both the value list and the integer value list, 100 ms
            // apart given the interval set in Connect.
            if (_messageParser.MessageFormat == DeviceDataFormat.Binary)
            {
                SendData(_messageParser.CreateBinaryCommand(PLDCommands.CMD_GET_ALL_VAR_VALUES));
                SendData(_messageParser.CreateBinaryCommand(PLDCommands.CMD_GET_ALL_VAR_INT_VALUES));
                return;
            }

            // Text mode asks only for CMD_GET_ALL_VAR_VALUES on each tick.
            SendData(_messageParser.CreateTextCommand(PLDCommands.CMD_GET_ALL_VAR_VALUES));
        }
    }
}
