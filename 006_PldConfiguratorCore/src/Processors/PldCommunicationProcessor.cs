/*
 * Builds framed command packages for a PLD drive and turns its replies into DriverData objects,
 * which it hands to listeners through LogRelevantDataReceived. An outgoing package starts as a
 * command byte plus parameters. EncapsulatePackage then adds a leading length byte and a trailing
 * CRC, and FinishPackage puts the command header in front. Incoming data enters through
 * ProcessPackage. Text replies are matched with two compiled regexes. Binary replies are
 * CRC-checked and then routed by their command byte to a decoder that reads big-endian fields from
 * PositionOfData, dividing fixed-point values by 2 to the power of their Q size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using PldConfigurator.Core.Constants;
using PldConfigurator.Core.Logged;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;

using ZennoRix.Tools;

namespace PldConfigurator.Core.Processors
{
    partial class PldCommunicationProcessor : LoggedModel
    {
        /// <summary>
        /// FinishPackage puts these bytes in front of every outgoing package. Replies are indexed
        /// without them: ProcessBinaryPackage reads the command at index 1, the same index
        /// EncapsulatePackage writes it to, so a package given to ProcessPackage must start at the
        /// length byte.
        /// </summary>
        private static readonly byte[] CommandPackageHeader = PldConstants.GetCommandPackageHeader;
        /// <summary>
        /// Index of the single byte that EncapsulatePackage fills with the total encapsulated
        /// length.
        /// </summary>
        private static readonly int PositionOfPackageLength = PldPackageContentConstants.PositionOfPackageLength;
        /// <summary>
        /// Only the one-byte header comes before the command, so the command is at index 1 in both
        /// outgoing and incoming packages.
        /// </summary>
        private static readonly int PositionOfCommand = 1;
        /// <summary>
        /// Start of the payload in received packages; every binary decoder reads its first field
        /// here.
        /// </summary>
        private static readonly int PositionOfData = PldPackageContentConstants.PositionOfData;
        /// <summary>
        /// The length byte is the only byte before the command, and it counts toward the bytes
        /// covered by the outgoing CRC.
        /// </summary>
        private static readonly int PackageHeaderLength = 1;
        /// <summary>
        /// Bytes that follow the payload; the last two of them hold the CRC. The list decoders stop
        /// at package.Length minus this value, so these trailing bytes are never read as records.
        /// </summary>
        private static readonly int CommandOverhead = PLDCommunicationProtocolConstants.CommandOverhead;

        /// <summary>
        /// One CRC-CCITT instance serves both directions: EncapsulatePackage computes the checksum
        /// it appends, and ProcessBinaryPackage checks incoming packages with it.
        /// </summary>
        private readonly CRCTool _crc;

        /// <summary>
        /// Gets called when relevant data that is relevant for logging was received
        /// </summary>
        public event EventHandler<TEventArgs<dynamic>> LogRelevantDataReceived;

        /// <summary>
        /// Used by ProcessTextPackage, which reads group 1 as the variable type name, group 2 as
        /// the id, group 3 as access flags, group 4 as the name and group 5 as the value.
        /// </summary>
        private readonly Regex _driverNamesAndData;
        /// <summary>
        /// Used by ProcessTextPackage for motor profile lines: group 1 is the type name, group 2
        /// the id and group 3 the profile name.
        /// </summary>
        private readonly Regex _motorProfileNames;

        /// <summary>
        /// Composite format strings for GetDescriptionOfCommand, filled once by InitCommands. A
        /// command with no entry, such as CMD_GET_VERSION or CMD_GET_SERIAL, makes the description
        /// lookup throw KeyNotFoundException.
        /// </summary>
        private Dictionary<PLDCommands, string> _commands;

        /// <summary>
        /// Candidate types for stream decoding. ProcessCommandStreamData walks this set and takes
        /// one 4-byte value for each type whose flag is set, so the enumeration order of this set
        /// decides which value slot belongs to which type.
        /// </summary>
        private readonly HashSet<PLDGraphDataType> _hashSetOfAllPldGraphDataTypes =
            new HashSet<PLDGraphDataType>()
            {
                PLDGraphDataType.DATA_CURRENT,
                PLDGraphDataType.DATA_CURRENT_T,
                PLDGraphDataType.DATA_VELOCITY,
                PLDGraphDataType.DATA_VELOCITY_T,
                PLDGraphDataType.DATA_POSITION_X,
                PLDGraphDataType.DATA_POSITION_T,
                PLDGraphDataType.DATA_POSITION_V,
                PLDGraphDataType.DATA_POSITION_C,
                PLDGraphDataType.DATA_DISTANCE,
                PLDGraphDataType.DATA_TORQUE,
                PLDGraphDataType.DATA_TORQUE_T,
                PLDGraphDataType.DATA_POSITION_X_VQ,
                PLDGraphDataType.DATA_POSITION_T_VQ,
                PLDGraphDataType.DATA_POSITION_T_X_VQ,
                PLDGraphDataType.DATA_POSITION_X_V_VQ
            };

        /// <summary>
        /// Backing field for CurrentDataFormat; ProcessPackage takes its format as an argument and
        /// does not read this field.
        /// </summary>
        private DeviceDataFormat _currentDataFormat;

        /// <summary>
        /// Current data format of the device
        /// </summary>
        public DeviceDataFormat CurrentDataFormat
        {
            get { return _currentDataFormat; }
            set { _currentDataFormat = value; }
        }

        /// <summary>
        /// Create new communication processor
        /// </summary>
        public PldCommunicationProcessor()
            : base()
        {
            // The CRC tool must be set to CRC-CCITT here, before any package is built or checked,
            // because both directions rely on it.
            _crc = new CRCTool();
            _crc.Init(CRCTool.CRCCode.CRC_CCITT);

            // Compiled regexes cost more once, at construction, and make the repeated matching of
            // every text reply faster.
            _driverNamesAndData = new Regex(PldConstants.DriverNamesAndDataRegex, RegexOptions.Compiled);
            _motorProfileNames = new Regex(PldConstants.MotorProfileNamesRegex, RegexOptions.Compiled);

            // Must run in the constructor, because every GetDescriptionOfCommand overload indexes
            // _commands.
            InitCommands();
        }

        private void InitCommands()
        {
            // Each overload of GetDescriptionOfCommand fills the placeholders of the chosen
            // template with its own arguments. A template that names a placeholder with no
            // matching argument makes string.Format throw FormatException.
            _commands = new Dictionary<PLDCommands, string>
            {
                { PLDCommands.CMD_GET_VAR, PldConstants.CommandGetVar },
                { PLDCommands.CMD_SET_VAR, PldConstants.CommandSetVar },
                { PLDCommands.CMD_GET_VAR_INT, PldConstants.CommandGetVarInt },
                { PLDCommands.CMD_SET_VAR_INT, PldConstants.CommandSetVarInt },
                { PLDCommands.CMD_SAVE_MOTOR_PROFILE, PldConstants.CommandSaveMotorProfile },
                { PLDCommands.CMD_RESTORE_MOTOR_PROFILE, PldConstants.CommandRestoreMotorProfile },
                { PLDCommands.CMD_LOAD_MOTOR_PROFILE, PldConstants.CommandLoadMotorProfile },
                { PLDCommands.CMD_GET_ALL_MOTOR_PROFILE_NAMES, PldConstants.CommandGetAllMotorProfileNames },
                { PLDCommands.CMD_GET_ALL_VAR_NAMES, PldConstants.CommandGetAllVarNames },
                { PLDCommands.CMD_GET_ALL_VAR_INT_NAMES, PldConstants.CommandGetAllVarIntNames },
                { PLDCommands.CMD_GET_ALL_VAR_VALUES, PldConstants.CommandGetAllVarValues },
                { PLDCommands.CMD_GET_ALL_VAR_INT_VALUES, PldConstants.CommandGetAllVarIntValues },
                { PLDCommands.CMD_STREAM_DATA, PldConstants.CommandStreamData },
                { PLDCommands.CMD_GET_VAR_INT_NAME, PldConstants.CommandGetVarIntName },
                { PLDCommands.CMD_BOOTLOADER, PldConstants.CommandBootloader },
            };
        }

        /// <summary>
        /// Raises the event for received data
        /// </summary>
        /// <param name="data">Received data</param>
        protected void OnLogRelevantDataReceived(object data)
        {
            // Every decoder passes its DriverData here, wrapped as dynamic in TEventArgs. When no
            // handler is attached, the data is discarded.
            LogRelevantDataReceived?.Invoke(this, new TEventArgs<dynamic>(data));
        }

        /// <summary>
        /// Get a command package to send to PLD
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <returns>Byte array</returns>
        public byte[] GetCommandPackage(PLDCommands command)
        {
            // The smallest package holds only the command byte, so its encapsulated length is 1 +
            // 1 + CommandOverhead.
            var cmd = new List<byte>();
            cmd.Add((byte)command);

            return FinishPackage(EncapsulatePackage(cmd));
        }

        /// <summary>
        /// Get a command package to send to PLD
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Parameter</param>
        /// <returns>Byte array</returns>
        public byte[] GetCommandPackage(PLDCommands command, byte param1)
        {
            var cmd = new List<byte>();
            cmd.Add((byte)command);
            cmd.Add(param1);

            return FinishPackage(EncapsulatePackage(cmd));
        }

        /// <summary>
        /// Get a command package to send to PLD
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Parameter</param>
        /// <returns>Byte array</returns>
        public byte[] GetCommandPackage(PLDCommands command, int param1)
        {
            var cmd = new List<byte>();
            cmd.Add((byte)command);
            // The cast keeps only the low byte, so 300 is sent as 44.
            cmd.Add((byte)param1);

            return FinishPackage(EncapsulatePackage(cmd));
        }

        /// <summary>
        /// Get a command package to send to PLD
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Parameter</param>
        /// <param name="param2">Parameter</param>
        /// <returns>Byte array</returns>
        public byte[] GetCommandPackage(PLDCommands command, int param1, int param2)
        {
            List<byte> cmd;
            byte[] tmp;

            cmd = new List<byte>();
            cmd.Add((byte)command);
            cmd.Add((byte)param1);

            // The ushort cast keeps the low 16 bits. BitConverter yields host byte order, and
            // Array.Reverse turns the little-endian order of little-endian hosts into big-endian,
            // so 0x1234 is sent as 0x12 0x34.
            tmp = BitConverter.GetBytes((ushort)param2);
            Array.Reverse(tmp);
            cmd.AddRange(tmp);

            return FinishPackage(EncapsulatePackage(cmd));
        }

        /// <summary>
        /// Get a command package to send to PLD
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Parameter</param>
        /// <param name="param2">Parameter</param>
        /// <param name="param3">Parameter</param>
        /// <returns>Byte array</returns>
        public byte[] GetCommandPackage(PLDCommands command, int param1, double param2, byte param3)
        {
            List<byte> cmd;
            byte[] param2Bytes;
            uint value;
            cmd = new List<byte>();
            cmd.Add((byte)command);
            cmd.Add((byte)param1);

            // Converts the value to fixed point by multiplying by 2^param3 and rounding. For
            // example, 2.5 with param3 = 8 gives 640. A negative value keeps its two's complement.
            value = unchecked((uint)(int)Math.Round(param2 * Math.Pow(2, param3)));

            // Writes the 32-bit fixed-point value most significant byte first, so 640 becomes 0x00
            // 0x00 0x02 0x80.
            param2Bytes = new byte[4];
            param2Bytes[0] = (byte)(value >> 24);
            param2Bytes[1] = (byte)(value >> 16);
            param2Bytes[2] = (byte)(value >> 8);
            param2Bytes[3] = (byte)value;

            cmd.AddRange(param2Bytes);

            return FinishPackage(EncapsulatePackage(cmd));
        }

        /// <summary>
        /// Get a command package to send to PLD
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Parameter</param>
        /// <param name="param2">Parameter</param>
        /// <returns>Byte array</returns>
        public byte[] GetCommandPackage(PLDCommands command, int param1, string param2)
        {
            List<byte> cmd;
            cmd = new List<byte>();
            cmd.Add((byte)command);
            cmd.Add((byte)param1);

            // The string follows param1 with no length byte or terminator, so the package length
            // byte is its only bound. Characters outside ASCII are encoded as '?'.
            cmd.AddRange(Encoding.ASCII.GetBytes(param2));

            return FinishPackage(EncapsulatePackage(cmd));
        }

        /// <summary>
        /// Get description string of command
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <returns>String</returns>
        public string GetDescriptionOfCommand(PLDCommands command)
        {
            // No arguments are supplied, so any placeholder in this command's template throws
            // FormatException.
            return string.Format(_commands[command]);
        }

        /// <summary>
        /// Get description string of command
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Command Parameter</param>
        /// <returns>String</returns>
        public string GetDescriptionOfCommand(PLDCommands command, byte param1)
        {
            return string.Format(_commands[command], param1);
        }

        /// <summary>
        /// Get description string of command
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Command Parameter</param>
        /// <returns>String</returns>
        public string GetDescriptionOfCommand(PLDCommands command, int param1)
        {
            return string.Format(_commands[command], param1);
        }

        /// <summary>
        /// Get description string of command with additional comment
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Command Parameter</param>
        /// <param name="param2">Command Parameter</param>
        /// <returns>String</returns>
        public string GetDescriptionOfCommand(PLDCommands command, int param1, int param2)
        {
            return string.Format(_commands[command], param1, param2);
        }

        /// <summary>
        /// Get description string of command with additional comment
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Command Parameter</param>
        /// <param name="param2">Command Parameter</param>
        /// <returns>String</returns>
        public string GetDescriptionOfCommand(PLDCommands command, int param1, double param2)
        {
            // The invariant culture always writes the decimal separator as '.', giving "2.5"
            // rather than "2,5" on hosts that use a comma.
            return string.Format(_commands[command], param1, param2.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Get description string of command with additional comment
        /// </summary>
        /// <param name="command">PLD command</param>
        /// <param name="param1">Command Parameter</param>
        /// <param name="param2">Command Parameter</param>
        /// <returns>String</returns>
        public string GetDescriptionOfCommand(PLDCommands command, int param1, string param2)
        {
            return string.Format(_commands[command], param1, param2);
        }

        /// <summary>
        /// Processes a package
        /// </summary>
        /// <param name="package">
        /// Package data to process
        /// This package only is allowed to contain data if it's text format.
        /// This is interpreted as a hand response to a serial port debug console.
        /// </param>
        /// <param name="dataFormat">Data format</param>
        public void ProcessPackage(byte[] package, DeviceDataFormat dataFormat)
        {
            // Each rejection below logs a warning and returns without raising
            // LogRelevantDataReceived.
            if (package == null)
            {
                PldExceptionHandler.LogMessage(
                    "Package is null",
                    PldExceptionHandler.Level.Warn,
                    nameof(PldCommunicationProcessor));
                return;
            }

            if (package.Length <= 0)
            {
                PldExceptionHandler.LogMessage(
                    "Package is empty",
                    PldExceptionHandler.Level.Warn,
                    nameof(PldCommunicationProcessor));
                return;
            }

            // The default enum value counts as unknown. Formats other than Text and Binary fail
            // both branches below and are ignored without a log entry.
            if (dataFormat == default(DeviceDataFormat))
            {
                PldExceptionHandler.LogMessage(
                    "Unknown data format",
                    PldExceptionHandler.Level.Warn,
                    nameof(PldCommunicationProcessor));
                return;
            }

            if (dataFormat == DeviceDataFormat.Text)
            {
                ProcessTextPackage(package);
            }
            else if (dataFormat == DeviceDataFormat.Binary)
            {
                // Unlike the text path, the binary path has no catch, so an
                // IndexOutOfRangeException from a package shorter than its fields expect reaches
                // the caller of ProcessPackage.
                ProcessBinaryPackage(package);
            }
        }

        private void ProcessTextPackage(byte[] package)
        {
            try
            {
                // Bytes outside ASCII decode as '?', which the regexes then see as ordinary
                // characters.
                var answer = Encoding.ASCII.GetString(package);

                if (answer != null && answer.Length > 0)
                {
                    // A single DriverData collects every variable and profile line of the reply,
                    // so the whole reply is raised as one event.
                    var d = new DriverData(UpdatedData.DriverVariables);

                    // Update individual values
                    var varDefs = _driverNamesAndData.Matches(answer);
                    var profileDefs = _motorProfileNames.Matches(answer);

                    if (varDefs.Count > 0)
                    {
                        foreach (Match item in varDefs)
                        {
                            var t = DriverVariableType.CurrentVariable;
                            // Lines whose type name is not a DriverVariableType member are
                            // skipped. TryParse overwrites the initial value of t in either case.
                            if (!Enum.TryParse(item.Groups[1].Value, out t))
                            {
                                continue;
                            }

                            // A non-numeric id or value throws in Convert.ToInt32 or double.Parse,
                            // and the catch below then drops the whole reply, including lines
                            // already parsed. The value is parsed with the invariant culture, so
                            // "1.5" reads as 1.5 on any host. Any flags text containing "RO" marks
                            // the entry read-only.
                            ExtensionMethods.CreateNewOrUpdateExisting(
                                d.DriverVariables,
                                new DriverVariableKey(t, Convert.ToInt32(item.Groups[2].Value)),
                                new DriverVariableData(item.Groups[4].Value)
                                {
                                    Value = double.Parse(item.Groups[5].Value, CultureInfo.InvariantCulture),
                                    IsReadonly = item.Groups[3].Value.Contains("RO")
                                });
                        }
                    }

                    if (profileDefs.Count > 0)
                    {
                        foreach (Match item in profileDefs)
                        {
                            var t = DriverVariableType.CurrentVariable;
                            if (!Enum.TryParse(item.Groups[1].Value, out t))
                            {
                                continue;
                            }

                            // A profile entry passes its name as both constructor arguments and is
                            // always marked read-only.
                            ExtensionMethods.CreateNewOrUpdateExisting(
                                d.DriverVariables,
                                new DriverVariableKey(t, Convert.ToInt32(item.Groups[2].Value)),
                                new DriverVariableData(item.Groups[3].Value, item.Groups[3].Value)
                                {
                                    IsReadonly = true
                                });
                        }
                    }

                    // The count is the number of entries in d, not the number of matched lines,
                    // because entries with the same key go through the same helper.
                    PldExceptionHandler.LogMessage(
                        d.DriverVariables.Count + " log messages received",
                        PldExceptionHandler.Level.Info,
                        nameof(PldCommunicationProcessor));
                    OnLogRelevantDataReceived(d);
                }
            }
            catch (Exception ex)
            {
                PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Error, nameof(PldCommunicationProcessor));
            }
        }

        private void ProcessBinaryPackage(byte[] package)
        {
            // Only a zero result from CalcCRCITT over the whole package, trailing CRC bytes
            // included, is accepted. Any other result drops the package with a warning and raises
            // no event.
            if (_crc.CalcCRCITT(package) != 0)
            {
                PldExceptionHandler.LogMessage(
                    "CRC missmatch, Length: " + package.Length + " bytes",
                    PldExceptionHandler.Level.Warn,
                    nameof(PldCommunicationProcessor));
                return;
            }

            // The byte at index 1 selects the decoder. Command values not listed in the switch
            // fall to default and are only logged.
            PLDCommands command = (PLDCommands)package[PositionOfCommand];

            switch (command)
            {
                case PLDCommands.CMD_GET_VAR:
                    ProcessCommandGetVar(package);
                    break;
                case PLDCommands.CMD_GET_VAR_INT:
                    ProcessCommandGetVarInt(package);
                    break;
                // A reply to CMD_GET_VAR_INT_NAME is accepted but produces neither data nor an
                // event.
                case PLDCommands.CMD_GET_VAR_INT_NAME:
                    break;
                case PLDCommands.CMD_SET_VAR:
                    ProcessCommandSetVar(package);
                    break;
                case PLDCommands.CMD_SET_VAR_INT:
                    ProcessCommandSetVarInt(package);
                    break;
                case PLDCommands.CMD_GET_ALL_VAR_NAMES:
                    ProcessCommandGetAllVarNames(package);
                    break;
                case PLDCommands.CMD_GET_ALL_VAR_INT_NAMES:
                    ProcessCommandGetAllVarIntNames(package);
                    break;
                case PLDCommands.CMD_SAVE_MOTOR_PROFILE:
                    ProcessCommandSaveMotorProfile(package);
                    break;
                case PLDCommands.CMD_RESTORE_MOTOR_PROFILE:
                    ProcessCommandRestoreMotorProfile(package);
                    break;
                case PLDCommands.CMD_LOAD_MOTOR_PROFILE:
                    ProcessCommandLoadMotorProfile(package);
                    break;
                case PLDCommands.CMD_GET_ALL_MOTOR_PROFILE_NAMES:
                    ProcessCommandGetAllMotorProfileNames(package);
                    break;
                case PLDCommands.CMD_GET_ALL_VAR_VALUES:
                    ProcessCommandGetAllVarValues(package);
                    break;
                case PLDCommands.CMD_GET_ALL_VAR_INT_VALUES:
                    ProcessCommandGetAllVarIntValues(package);
                    break;
                // GET_VERSION and GET_SERIAL replies are recognised here but only logged, and
                // _commands has no description for them.
                case PLDCommands.CMD_GET_VERSION:
                    ProcessCommandGetVersion(package);
                    break;
                case PLDCommands.CMD_GET_SERIAL:
                    ProcessCommandGetSerial(package);
                    break;
                case PLDCommands.CMD_STREAM_DATA:
                    ProcessCommandStreamData(package);
                    break;
                default:
                    PldExceptionHandler.LogMessage(
                        "Unknown command",
                        PldExceptionHandler.Level.Warn,
                        nameof(PldCommunicationProcessor));
                    break;
            }
        }

        private void ProcessCommandStreamData(byte[] package)
        {
            var d = new DriverData(new Dictionary<PLDGraphDataType, double>(), UpdatedData.GraphData);

            // Two bytes, high byte first, form the bitmask of enabled graph types. The 4-byte
            // values start right after the mask.
            PLDGraphDataType enabledGraphDataTypes = (PLDGraphDataType)(package[PositionOfData] << 8 | package[PositionOfData + 1]);
            int index = PositionOfData + 2;
            double value;

            // Each enabled type takes the next 4 bytes and a disabled type takes none, so the
            // package must hold exactly one value per set flag, in the order of this set.
            foreach (PLDGraphDataType dataType in _hashSetOfAllPldGraphDataTypes)
            {
                if (!enabledGraphDataTypes.HasFlag(dataType))
                {
                    continue;
                }

                // A big-endian signed 32-bit value, so 0xFF 0xFF 0xFF 0xFE gives -2.
                int rawValue = package[index] << 24 | package[index + 1] << 16 | package[index + 2] << 8 | package[index + 3];

                // Position T, V and X are scaled by DataPositionTXVqSize and all other types by
                // GraphDataQSize. For example, a Q size of 8 turns raw 640 into 2.5.
                if (dataType == PLDGraphDataType.DATA_POSITION_T
                    || dataType == PLDGraphDataType.DATA_POSITION_V
                    || dataType == PLDGraphDataType.DATA_POSITION_X)
                {
                    value = rawValue / Math.Pow(2, PldConstants.DataPositionTXVqSize);

                    if (dataType == PLDGraphDataType.DATA_POSITION_X)
                    {
                        PldExceptionHandler.LogMessage(
                            string.Format("dataType: {0}, rawValue: {1}, value: {2}", dataType, rawValue, value),
                            PldExceptionHandler.Level.Trace,
                            "");
                    }
                }
                else
                {
                    value = rawValue / Math.Pow(2, PldConstants.GraphDataQSize);
                }

                // Each type appears once in the set, so each key is added at most once per
                // package.
                d.DriverGraphData.Add(dataType, value);
                // The index moves only for enabled types, which keeps the reading position in step
                // with the packed values.
                index += 4;
            }

            PldExceptionHandler.LogMessage(
                 "Received graph messages: " + d.DriverGraphData.Count,
                 PldExceptionHandler.Level.Trace,
                 nameof(PldCommunicationProcessor));

            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// Reply layout: an id byte, then a 16-bit value with the high byte first.
        /// </summary>
        private void ProcessCommandGetVarInt(byte[] package)
        {
            var d = new DriverData(UpdatedData.DriverVariables);

            byte id = package[PositionOfData];
            // Integer variables arrive as a signed 16-bit big-endian value, as in the poll. Bytes
            // 0xFF 0xFF give -1.
            short value = (short)(package[PositionOfData + 1] << 8 | package[PositionOfData + 2]);

            // Only id 14 gets this extra trace line; other ids are logged just by the count below.
            if (id == 14)
            {
                PldExceptionHandler.LogMessage(string.Format("GetVarInt: {0} {1}", id, value), PldExceptionHandler.Level.Trace, "");
            }

            d.DriverVariables.Add(
                new DriverVariableKey(DriverVariableType.CurrentInteger, id),
                new DriverVariableData(value));

            PldExceptionHandler.LogMessage(
                "Received command GetVarInt: " + d.DriverVariables.Count,
                PldExceptionHandler.Level.Trace,
                nameof(PldCommunicationProcessor));

            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// Reply layout: an id byte, a Q-size byte, then a signed 32-bit big-endian raw value that
        /// is divided by 2 to the power of the Q size.
        /// </summary>
        private void ProcessCommandSetVar(byte[] package)
        {
            var d = new DriverData(UpdatedData.DriverVariables);

            byte id = package[PositionOfData];
            byte qSize = package[PositionOfData + 1];
            // For example, bytes 0x00 0x01 0x80 0x00 give 98304, and with a qSize of 16 the stored
            // value is 1.5.
            int rawValue = package[PositionOfData + 2] << 24 | package[PositionOfData + 3] << 16 | package[PositionOfData + 4] << 8 | package[PositionOfData + 5];

            d.DriverVariables.Add(
                new DriverVariableKey(DriverVariableType.CurrentVariable, id),
                new DriverVariableData(rawValue / Math.Pow(2, qSize))
                {
                    QSize = qSize
                });

            PldExceptionHandler.LogMessage(
                PldConstants.LogCommandSetVar + d.DriverVariables.Count,
                PldExceptionHandler.Level.Trace,
                nameof(PldCommunicationProcessor));
            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// Same layout as the GET_VAR_INT reply. The value is stored unscaled under CurrentInteger.
        /// </summary>
        private void ProcessCommandSetVarInt(byte[] package)
        {
            var d = new DriverData(UpdatedData.DriverVariables);

            byte id = package[PositionOfData];
            // Same signed 16-bit layout as the GET_VAR_INT reply.
            short value = (short)(package[PositionOfData + 1] << 8 | package[PositionOfData + 2]);

            d.DriverVariables.Add(
                new DriverVariableKey(DriverVariableType.CurrentInteger, id),
                new DriverVariableData(value));

            PldExceptionHandler.LogMessage(
                PldConstants.LogCommandSetVarInt + d.DriverVariables.Count,
                PldExceptionHandler.Level.Trace,
                nameof(PldCommunicationProcessor));
            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// The payload is a run of records, each an id byte, a length byte and that many ASCII name
        /// bytes. For example, 0x03 0x04 "abcd" stores "abcd" under id 3 and moves the index
        /// forward by 6.
        /// </summary>
        private void ProcessCommandGetAllVarNames(byte[] package)
        {
            var d = new DriverData(UpdatedData.DriverVariableNames);

            int index = PositionOfData;
            // Reading stops where the trailing overhead begins. A record whose length runs past
            // the array makes the indexer or GetString throw.
            while (index < package.Length - CommandOverhead)
            {
                byte strLength = package[index + 1];
                byte id = package[index];
                string varName = Encoding.ASCII.GetString(package, index + 2, strLength);

                d.DriverVariables.Add(
                    new DriverVariableKey(DriverVariableType.CurrentVariable, id),
                    new DriverVariableData(varName));

                index += 2 + strLength;
            }

            PldExceptionHandler.LogMessage(
                "CMD_GET_ALL_VAR_NAMES" + d.DriverVariables.Count,
                PldExceptionHandler.Level.Trace,
                nameof(PldCommunicationProcessor));
            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// Same record layout as ProcessCommandGetAllVarNames, but the names are stored under
        /// CurrentInteger keys.
        /// </summary>
        private void ProcessCommandGetAllVarIntNames(byte[] package)
        {
            var d = new DriverData(UpdatedData.DriverVariableNames);

            int index = PositionOfData;
            while (index < package.Length - CommandOverhead)
            {
                byte strLength = package[index + 1];
                byte id = package[index];
                string varName = Encoding.ASCII.GetString(package, index + 2, strLength);
                d.DriverVariables.Add(
                    new DriverVariableKey(DriverVariableType.CurrentInteger, id),
                    new DriverVariableData(varName));

                index += 2 + strLength;
            }

            PldExceptionHandler.LogMessage(
                "CMD_GET_ALL_VAR_INT_NAMES" + d.DriverVariables.Count,
                PldExceptionHandler.Level.Trace,
                nameof(PldCommunicationProcessor));

            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// Only logs the first payload byte as part of the acknowledgement; it produces no data and
        /// no event.
        /// </summary>
        private void ProcessCommandSaveMotorProfile(byte[] package)
        {
            PldExceptionHandler.LogMessage(
                $"Command SAVE_MOTOR_PROFILE {package[PositionOfData]} response is ACK",
                PldExceptionHandler.Level.Info,
                "");
        }

        /// <summary>
        /// Logs the acknowledgement with the first payload byte, like the save reply, and raises no
        /// event.
        /// </summary>
        private void ProcessCommandLoadMotorProfile(byte[] package)
        {
            PldExceptionHandler.LogMessage(
                $"Command LOAD_MOTOR_PROFILE {package[PositionOfData]} response is ACK",
                PldExceptionHandler.Level.Info,
                "");
        }

        /// <summary>
        /// Logs the acknowledgement with the first payload byte and raises no event.
        /// </summary>
        private void ProcessCommandRestoreMotorProfile(byte[] package)
        {
            PldExceptionHandler.LogMessage(
                "Command RESTORE_MOTOR_PROFILE response is ACK: " + package[PositionOfData],
                PldExceptionHandler.Level.Info,
                "");
        }

        /// <summary>
        /// Same id, length and name record layout as the variable name lists. Moving the index
        /// before the Add does not change the result, because the name is already read.
        /// </summary>
        private void ProcessCommandGetAllMotorProfileNames(byte[] package)
        {
            var d = new DriverData(UpdatedData.MotorProfileNames);

            int index = PositionOfData;
            while (index < package.Length - CommandOverhead)
            {
                byte id = package[index];
                byte strLength = package[index + 1];
                string profileName = Encoding.ASCII.GetString(package, index + 2, strLength);

                index += 2 + strLength;

                d.DriverVariables.Add(
                    new DriverVariableKey(DriverVariableType.MotorProfile, id),
                    new DriverVariableData(profileName)
                    {
                        IsReadonly = true
                    });
            }

            PldExceptionHandler.LogMessage(
                "CMD_GET_ALL_MOTOR_PROFILE_NAMES" + d.DriverVariables.Count,
                PldExceptionHandler.Level.Trace,
                nameof(PldCommunicationProcessor));
            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// Same layout as the SET_VAR reply: an id byte, a Q-size byte and a signed 32-bit
        /// big-endian raw value.
        /// </summary>
        private void ProcessCommandGetVar(byte[] package)
        {
            var d = new DriverData(UpdatedData.DriverVariables);

            byte id;
            byte qSize;

            //Extract values
            id = package[PositionOfData];
            qSize = package[PositionOfData + 1];
            // The shifts build a signed int before the division, so a first byte of 0x80 or above
            // gives a negative value.
            double value = (package[PositionOfData + 2] << 24 | package[PositionOfData + 3] << 16 | package[PositionOfData + 4] << 8 | package[PositionOfData + 5]) / Math.Pow(2, qSize);

            d.DriverVariables.Add(
                new DriverVariableKey(DriverVariableType.CurrentVariable, id),
                new DriverVariableData(value)
                {
                    QSize = qSize
                });

            PldExceptionHandler.LogMessage(
                PldConstants.LogCommandGetVar + d.DriverVariables.Count,
                PldExceptionHandler.Level.Trace,
                nameof(PldCommunicationProcessor));
            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// Builds the length byte, then the payload starting at index 1, then CommandOverhead bytes
        /// that end in the CRC, high byte first. The length byte counts itself, the payload and the
        /// overhead; a total above 255 keeps only its low byte.
        /// </summary>
        private byte[] EncapsulatePackage(List<byte> package)
        {
            var length = PackageHeaderLength + package.Count + CommandOverhead;
            var arr = new byte[length];
            arr[PositionOfPackageLength] = (byte)length;
            package.CopyTo(arr, PositionOfCommand);
            // The CRC covers the length byte and the payload, which is everything before the
            // overhead.
            var crc = _crc.crctablefast(arr, PackageHeaderLength + package.Count);
            arr[length - 2] = (byte)(crc >> 8);
            arr[length - 1] = (byte)crc;
            return arr;
        }

        /// <summary>
        /// Prepends CommandPackageHeader to the encapsulated package; the result is the complete
        /// byte array that GetCommandPackage returns.
        /// </summary>
        private byte[] FinishPackage(byte[] package)
        {
            byte[] fullPackage = new byte[CommandPackageHeader.Length + package.Length];

            CommandPackageHeader.CopyTo(fullPackage, 0);
            package.CopyTo(fullPackage, CommandPackageHeader.Length);

            return fullPackage;
        }

        /// <summary>
        /// Only logs a warning; no data is decoded and no event is raised.
        /// </summary>
        private void ProcessCommandGetVersion(byte[] package)
        {
            PldExceptionHandler.LogMessage("Command GET_VERSION is not supported", PldExceptionHandler.Level.Warn, "");
        }

        /// <summary>
        /// Only logs a warning; no data is decoded and no event is raised.
        /// </summary>
        private void ProcessCommandGetSerial(byte[] package)
        {
            PldExceptionHandler.LogMessage("Command GET_SERIAL is not supported", PldExceptionHandler.Level.Warn, "");
        }

        /// <summary>
        /// The payload is a run of 14-byte records: a Q-size byte, then signed 32-bit big-endian
        /// minimum, maximum and value, then a read-only flag byte.
        /// </summary>
        private void ProcessCommandGetAllVarValues(byte[] package)
        {
            var d = new DriverData(UpdatedData.DriverVariables);

            //Extract values
            int index = PositionOfData;
            // Ids are not sent. Each record's position is its id, starting at 0, so records must
            // arrive in id order with no gaps.
            int id = 0;
            while (index < package.Length - CommandOverhead)
            {
                byte qSize = package[index];
                index++;
                int minValue = package[index] << 24 | package[index + 1] << 16 | package[index + 2] << 8 | package[index + 3];
                index += 4;
                int maxValue = package[index] << 24 | package[index + 1] << 16 | package[index + 2] << 8 | package[index + 3];
                index += 4;
                int value = package[index] << 24 | package[index + 1] << 16 | package[index + 2] << 8 | package[index + 3];
                index += 4;
                bool isReadonly = package[index] != 0;
                index++;

                // The minimum, maximum and value share the record's Q size. For example, with
                // qSize 8, raw 640, 0 and 1280 become 2.5, 0 and 5.
                d.DriverVariables.Add(
                    new DriverVariableKey(DriverVariableType.CurrentVariable, id),
                    new DriverVariableData(value / Math.Pow(2, qSize))
                    {
                        MinValue = minValue / Math.Pow(2, qSize),
                        MaxValue = maxValue / Math.Pow(2, qSize),
                        QSize = qSize,
                        IsReadonly = isReadonly
                    });
                id++;
            }

            PldExceptionHandler.LogMessage("Processed entries: " + d.DriverVariables.Count, PldExceptionHandler.Level.Trace, nameof(PldCommunicationProcessor));
            OnLogRelevantDataReceived(d);
        }

        /// <summary>
        /// The payload is a run of 7-byte records: signed 16-bit minimum, maximum and value, each
        /// high byte first, then a read-only flag byte. Ids are again implicit and start at 0.
        /// </summary>
        private void ProcessCommandGetAllVarIntValues(byte[] package)
        {
            var d = new DriverData(UpdatedData.DriverVariables);

            //Extract values
            int index = PositionOfData;
            int id = 0;
            short minValue;
            short maxValue;
            short value;
            bool isReadonly;
            while (index < package.Length - CommandOverhead)
            {
                // The cast to short keeps the sign, so 0xFF 0xFE gives -2, as in the single
                // GET_VAR_INT reply.
                minValue = (short)(package[index] << 8 | package[index + 1]);
                index += 2;
                maxValue = (short)(package[index] << 8 | package[index + 1]);
                index += 2;
                value = (short)(package[index] << 8 | package[index + 1]);
                index += 2;
                isReadonly = package[index] != 0;
                index++;

                // Only id 15 gets this extra trace line.
                if (id == 15)
                {
                    PldExceptionHandler.LogMessage(string.Format("GetVarInt: {0} {1}", id, value), PldExceptionHandler.Level.Trace, "");
                }

                // Integer variables are stored unscaled and carry no Q size.
                d.DriverVariables.Add(
                    new DriverVariableKey(DriverVariableType.CurrentInteger, id),
                    new DriverVariableData(value)
                    {
                        MinValue = minValue,
                        MaxValue = maxValue,
                        IsReadonly = isReadonly
                    });
                id++;
            }

            PldExceptionHandler.LogMessage("Processed entries: " + d.DriverVariables.Count, PldExceptionHandler.Level.Trace, nameof(PldCommunicationProcessor));
            OnLogRelevantDataReceived(d);
        }
    }
}
