/*
 * Identifies a device on a named serial port by its type, 32-bit ID and firmware version. Search
 * first sends frame probes at 57600 baud and, if nothing comes back, falls back to text commands
 * at 19200 baud. SearchBinary instead uses a CRC-checked binary frame protocol at 921600 baud.
 * Each request helper opens the port, writes, waits, reads and closes it again, so no port stays
 * open between calls and every wait blocks the caller's thread. Both searches build a UARTDevDescr
 * and keep it only if it passes the same type and family filter.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ZennoRix.Tools;

namespace ZennoRix.Devices
{
	public partial class DiscoveryUART
	{
		/// <summary>
		/// Command bytes that SyncFrameRequest sends one by one, in array order, as the first probe
		/// of Search.
		/// </summary>
		internal static readonly byte[] InfoRequestCommands;
		/// <summary>
		/// Copied to PreambleOffset at the start of every frame that BuildCommand makes.
		/// </summary>
		public static readonly byte[] FramePreamble;
		/// <summary>
		/// Computes the CRC that BuildCommand appends and that the binary request methods check on
		/// replies.
		/// </summary>
		private static readonly CRCTool CrcTool;
		/// <summary>
		/// Binary frame layout, in order: preamble, length, command, optional parameter, optional
		/// two-byte value, CRC. BuildCommand adds these sizes to get the frame length.
		/// </summary>
		private static readonly int PreambleSize;
		private static readonly int LengthFieldSize;
		private static readonly int CommandFieldSize;
		private static readonly int ParameterFieldSize;
		private static readonly int ValueFieldSize;
		private static readonly int CrcFieldSize;
		/// <summary>
		/// Positions of each field in a frame, used both when writing requests and when reading
		/// replies.
		/// </summary>
		private static readonly int PreambleOffset;
		internal static readonly int LengthOffset;
		internal static readonly int CommandOffset;
		private static readonly int ParameterOffset;
		private static readonly int ValueOffset;

		public static UARTDevDescr Search(DevFamily family, string a_port_name)
		{
			FlashVer version = new FlashVer(0u);
			uint deviceId = 0u;
			byte type = 0;
			bool frameProtocol = false;
			RequestError err;
			byte[] answer = SyncFrameRequest(InfoRequestCommands, a_port_name, out err);
			// An empty reply, or a reply with an error, means the frame protocol is absent, so the
			// text protocol is tried instead.
			if (answer.Length != 0 && err == RequestError.Ok)
			{
				frameProtocol = true;
				if (answer.Length > 3)
				{
					type = answer[3];
					// The ID is the first four reply bytes in the machine's byte order, and byte 3
					// also serves as the type.
					deviceId = BitConverter.ToUInt32(answer, 0);
				}
				Thread.Sleep(100);
				// The type byte just learned is sent back as the single command of a second probe.
				// Its reply carries the version in bytes 8 to 11.
				answer = SyncFrameRequest(new byte[] { type }, a_port_name, out err);
				if (err == RequestError.Ok && answer.Length > 11)
				{
					version = new FlashVer(BitConverter.ToUInt32(answer, 8));
				}
			}
			else
			{
				bool idFound;
				byte[] id = RequestAsciiId(a_port_name, 19200, out idFound);
				if (idFound)
				{
					type = id[0];
					// The hex text is read most significant byte first, so the bytes are reversed
					// for BitConverter. For example, "0A000001" gives {0x0A,0,0,1} and type 0x0A;
					// reversed, on a little-endian machine, this reads as 0x0A000001.
					Array.Reverse(id);
					deviceId = BitConverter.ToUInt32(id, 0);
					bool versionFound;
					string versionText = RequestAsciiVersion(a_port_name, 19200, out versionFound);
					if (versionFound)
					{
						version = new FlashVer(versionText);
					}
				}
			}
			UARTDevDescr descr = new UARTDevDescr((DevTypes)type, DevMediaType.UART, version, deviceId, frameProtocol, a_port_name, false);
			// A type that stays zero means no device answered. Otherwise the device is kept if its
			// family matches, if any family was asked for (the default), or if its type is
			// UnsupportedDevice.
			if (descr.Type == default(DevTypes))
			{
				return null;
			}
			if (descr.Family == family)
			{
				return descr;
			}
			if (family == default(DevFamily))
			{
				return descr;
			}
			if (descr.Type == DevTypes.UnsupportedDevice)
			{
				return descr;
			}
			return null;
		}

		private static byte[] SyncFrameRequest(byte[] commands, string portName, out RequestError err)
		{
			byte[] answer = new byte[0];
			SerialPort serialPort = OpenPort(portName, 57600, out err);
			// On Busy the port never opened, so there is nothing to close and an empty answer is
			// returned.
			if (err == RequestError.Busy)
			{
				return answer;
			}
			for (int i = 0; i < commands.Length; i++)
			{
				// Command byte 12 is preceded by a 150 ms pause, and every other byte by 30 ms.
				if (commands[i] == 12)
				{
					Thread.Sleep(150);
				}
				else
				{
					Thread.Sleep(30);
				}
				WriteToPort(serialPort, ProbeFrame(commands[i]), out err);
				if (err != RequestError.Ok)
				{
					ClosePort(serialPort);
					return answer;
				}
			}
			Thread.Sleep(150);
			// Only one reply is read, after all commands have been sent, waiting up to 1000 ms for
			// its first byte.
			answer = ReadBytesFromPort(serialPort, 1000, out err);
			ClosePort(serialPort);
			return answer;
		}

		private static string RequestAsciiVersion(string portName, int baudrate, out bool success)
		{
			string version = "";
			success = false;
			RequestError err;
			string answer = SyncASCIIRequest(portName, baudrate, 1000, GetResourceString(1006), out err);
			if (answer.Length <= 0 || err != RequestError.Ok)
			{
				return version;
			}
			int keyIndex = answer.IndexOf(GetResourceString(1020));
			if (keyIndex == -1)
			{
				return version;
			}
			// The separator is searched for from eight characters past the start of the key.
			int startIndex = answer.IndexOf(GetResourceString(1040), keyIndex + 8);
			// The end index is the first line break after the separator.
			int endIndex = FindNewLine(answer, startIndex + 1);
			if (startIndex == -1 || endIndex == -1)
			{
				return version;
			}
			// Success is reported only when the key, the separator and a line break were all
			// found.
			version = answer.Substring(startIndex + 1, endIndex - (startIndex + 1));
			success = true;
			return version;
		}

		private static byte[] RequestAsciiId(string portName, int baudrate, out bool success)
		{
			success = false;
			byte[] id = new byte[0];
			RequestError err;
			// The first command's reply is discarded. Only the reply to the second command is
			// parsed.
			SyncASCIIRequest(portName, baudrate, 1000, GetResourceString(1046), out err);
			string answer = SyncASCIIRequest(portName, baudrate, 1000, GetResourceString(1054), out err);
			if (err != RequestError.Ok || answer == "")
			{
				return id;
			}
			int index = answer.IndexOf(GetResourceString(0));
			// Ten characters must follow the marker's position: two are skipped and the next eight
			// are hex digits for four ID bytes.
			if (index == -1 || answer.Length < index + 10)
			{
				return id;
			}
			byte[] bytes = StringToByteArray(answer.Substring(index + 2, 8));
			// StringToByteArray returns an empty array for non-hex text, and that is caught here.
			if (bytes.Length != 4)
			{
				return id;
			}
			id = bytes;
			success = true;
			return id;
		}

		protected static string SyncASCIIRequest(string port_name, int baudrate, int read_timeout, string command, out RequestError err)
		{
			char[] answer = new char[0];
			// ClosePort below runs even when opening failed, because it only closes a port that is
			// open.
			SerialPort serialPort = OpenPort(port_name, baudrate, out err);
			if (err == RequestError.Ok)
			{
				WriteToPort(serialPort, command, out err);
				Thread.Sleep(200);
				if (err == RequestError.Ok)
				{
					answer = ReadCharsFromPort(serialPort, read_timeout, out err);
				}
			}
			ClosePort(serialPort);
			string result = "";
			// Concatenates the received characters. A failed open or write leaves the result
			// empty.
			for (int i = 0; i < answer.Length; i++)
			{
				result = result + answer[i].ToString();
			}
			return result;
		}

		public static void SendAsciiBootloaderCommand(string port, int numberOfRepetitions = 1, int delay = 0)
		{
			RequestError err;
			// One port is opened for all repetitions. After the first failed write, the remaining
			// repetitions send nothing. With zero repetitions the port is only opened and closed.
			SerialPort serialPort = OpenPort(port, 19200, out err);
			for (int i = 0; i < numberOfRepetitions; i++)
			{
				if (err == RequestError.Ok)
				{
					WriteToPort(serialPort, GetResourceString(1074), out err);
					Thread.Sleep(delay);
				}
			}
			ClosePort(serialPort);
		}

		public static UARTDevDescr SearchBinary(DevFamily family, string port)
		{
			uint deviceId = 0u;
			DevTypes type = DevTypes.Unknown;
			FlashVer version = new FlashVer(0u);
			bool success;
			// The ping's outcome is ignored; only the info reply decides whether a device was
			// found.
			PingBinary(port, out success);
			byte[] info = RequestBinaryInfo(port, out success);
			if (success && info.Length >= 4)
			{
				type = (DevTypes)info[0];
				Array.Reverse(info);
				// The payload is reversed before conversion, and its first byte, read before the
				// reversal, is the type.
				deviceId = Convertor.ToUInt32(info, 0);
				byte[] versionBytes = RequestBinaryVersion(port, out success);
				if (success && versionBytes.Length >= 4)
				{
					Array.Reverse(versionBytes);
					version = new FlashVer(Convertor.ToUInt32(versionBytes, 0));
				}
			}
			// The frame-protocol flag is false and the last argument is true, marking a
			// binary-protocol device. The filter below matches the one in Search.
			UARTDevDescr descr = new UARTDevDescr(type, DevMediaType.UART, version, deviceId, false, port, true);
			if (descr.Type == default(DevTypes))
			{
				return null;
			}
			if (descr.Family == family)
			{
				return descr;
			}
			if (family == default(DevFamily))
			{
				return descr;
			}
			if (descr.Type == DevTypes.UnsupportedDevice)
			{
				return descr;
			}
			return null;
		}

		private static byte[] SyncBinaryRequest(string portName, byte[] request, out RequestError err)
		{
			byte[] answer = new byte[0];
			SerialPort serialPort = OpenPort(portName, 921600, out err);
			if (err == RequestError.Ok)
			{
				WriteToPort(serialPort, request, out err);
				// Waits 100 ms after writing, then up to 1000 ms for the first reply byte.
				Thread.Sleep(100);
				if (err == RequestError.Ok)
				{
					answer = ReadBytesFromPort(serialPort, 1000, out err);
				}
			}
			ClosePort(serialPort);
			return answer;
		}

		private static byte[] RequestBinaryVersion(string portName, out bool success)
		{
			byte[] version = new byte[0];
			success = false;
			RequestError err;
			byte[] answer = SyncBinaryRequest(portName, BuildCommand(BootloaderCommand.GetVersion), out err);
			if (err != RequestError.Ok || answer.Length <= PreambleSize)
			{
				return version;
			}
			// The CRC covers the bytes from the length field on, including the trailing CRC, so a
			// correct frame gives 0. The length byte must count every byte after the preamble. A
			// frame without four payload bytes, such as an error reply, gives no version.
			if (CrcTool.CalcCRCITT(answer, LengthOffset, answer[LengthOffset]) == 0 && answer[LengthOffset] >= LengthFieldSize + CommandFieldSize + 4 + CrcFieldSize)
			{
				version = new byte[4];
				// The payload starts right after the command byte and is four bytes long.
				Array.Copy(answer, CommandOffset + 1, version, 0, 4);
				success = true;
			}
			return version;
		}

		private static byte[] RequestBinaryInfo(string portName, out bool success)
		{
			success = false;
			byte[] info = new byte[0];
			RequestError err;
			byte[] answer = SyncBinaryRequest(portName, BuildCommand(BootloaderCommand.GetDeviceInfo), out err);
			if (err != RequestError.Ok || answer.Length <= PreambleSize)
			{
				return info;
			}
			// A frame without four payload bytes, such as an error reply, gives no info.
			if (CrcTool.CalcCRCITT(answer, LengthOffset, answer[LengthOffset]) != 0 || answer[LengthOffset] < LengthFieldSize + CommandFieldSize + 4 + CrcFieldSize)
			{
				return info;
			}
			info = new byte[4];
			Array.Copy(answer, CommandOffset + 1, info, 0, 4);
			success = true;
			return info;
		}

		private static void PingBinary(string portName, out bool success)
		{
			success = false;
			RequestError err;
			// The parameter and value are both given, so this is the longest frame form.
			byte[] request = BuildCommand(BootloaderCommand.Ping, 16, 0);
			byte[] answer = SyncBinaryRequest(portName, request, out err);
			if (err != RequestError.Ok || answer.Length <= PreambleSize)
			{
				return;
			}
			if (CrcTool.CalcCRCITT(answer, LengthOffset, answer[LengthOffset]) != 0)
			{
				return;
			}
			// A live device echoes the ping byte for byte, so any difference, even with a valid
			// CRC, counts as failure.
			if (!request.SequenceEqual(answer))
			{
				return;
			}
			success = true;
		}

		private static byte[] BuildCommand(BootloaderCommand command, byte? parameter = null, ushort? value = null)
		{
			byte[] frame;
			if (parameter.HasValue)
			{
				if (value.HasValue)
				{
					frame = new byte[PreambleSize + LengthFieldSize + CommandFieldSize + ParameterFieldSize + ValueFieldSize + CrcFieldSize];
					// The length byte counts every byte after the preamble, CRC included.
					frame[LengthOffset] = (byte)(frame.Length - PreambleSize);
					frame[CommandOffset] = (byte)command;
					frame[ParameterOffset] = parameter.Value;
					// The value is stored high byte first.
					frame[ValueOffset] = (byte)(value.Value >> 8);
					frame[ValueOffset + 1] = (byte)value.Value;
				}
				else
				{
					frame = new byte[PreambleSize + LengthFieldSize + CommandFieldSize + ParameterFieldSize + CrcFieldSize];
					frame[LengthOffset] = (byte)(frame.Length - PreambleSize);
					frame[CommandOffset] = (byte)command;
					frame[ParameterOffset] = parameter.Value;
				}
			}
			else
			{
				frame = new byte[PreambleSize + LengthFieldSize + CommandFieldSize + CrcFieldSize];
				frame[LengthOffset] = (byte)(frame.Length - PreambleSize);
				frame[CommandOffset] = (byte)command;
			}
			FramePreamble.CopyTo(frame, PreambleOffset);
			// The CRC covers the bytes from the length field up to the CRC and is written to the
			// last two bytes, high byte first.
			ulong crc = CrcTool.crctablefast(frame, LengthOffset, frame.Length - PreambleSize - CrcFieldSize);
			frame[frame.Length - 2] = (byte)(crc >> 8);
			frame[frame.Length - 1] = (byte)crc;
			return frame;
		}

		public static void SendBinaryBootloaderCommand(string port, int numberOfRepetitions = 1, int delay = 0)
		{
			bool success;
			// The ping result is ignored. Each repetition opens a new port for EnterBootloader and
			// discards the reply.
			PingBinary(port, out success);
			for (int i = 0; i < numberOfRepetitions; i++)
			{
				RequestError err;
				SyncBinaryRequest(port, BuildCommand(BootloaderCommand.EnterBootloader), out err);
				Thread.Sleep(delay);
			}
		}

		protected static void WriteToPort(SerialPort port, byte[] data, out RequestError err)
		{
			if (port == null)
			{
				err = RequestError.ReadWrite;
				return;
			}
			err = RequestError.Ok;
			try
			{
				port.Write(data, 0, data.Length);
			}
			catch
			{
				// Any exception from the write is reported as ReadWrite rather than rethrown.
				err = RequestError.ReadWrite;
			}
		}

		protected static void WriteToPort(SerialPort port, string data, out RequestError err)
		{
			if (port == null)
			{
				err = RequestError.ReadWrite;
				return;
			}
			err = RequestError.Ok;
			try
			{
				port.Write(data);
			}
			catch
			{
				err = RequestError.ReadWrite;
			}
		}

		protected static void ClosePort(SerialPort port)
		{
			try
			{
				// Exceptions on close are swallowed, so cleanup never throws to the caller.
				if (port != null && port.IsOpen)
				{
					port.Close();
				}
			}
			catch
			{
			}
		}

		protected static SerialPort OpenPort(string port_name, int baudrate, out RequestError err)
		{
			err = RequestError.Ok;
			// Opens at 8 data bits, no parity, one stop bit and no handshake. The port object is
			// returned even when Open throws, so callers must check err before using it.
			SerialPort port = new SerialPort(port_name, baudrate, Parity.None, 8, StopBits.One);
			port.Handshake = Handshake.None;
			port.ReadTimeout = 500;
			port.WriteTimeout = 1000;
			try
			{
				port.Open();
			}
			catch
			{
				err = RequestError.Busy;
			}
			return port;
		}

		protected static byte[] ReadBytesFromPort(SerialPort port, int read_timeout, out RequestError err)
		{
			if (port == null)
			{
				err = RequestError.ReadWrite;
				return new byte[0];
			}
			err = RequestError.Ok;
			byte[] buffer = new byte[1024];
			int count = 0;
			try
			{
				// The caller's timeout applies only to the first byte. The rest come from one Read
				// with a 20 ms timeout, which returns what has arrived, up to 1024 bytes in total.
				port.ReadTimeout = read_timeout;
				buffer[count] = (byte)port.ReadByte();
				count++;
				port.ReadTimeout = 20;
				count += port.Read(buffer, count, buffer.Length - count);
			}
			catch (TimeoutException)
			{
			}
			catch
			{
				// Other failures still return whatever bytes were read before the exception.
				err = RequestError.ReadWrite;
			}
			byte[] result = new byte[count];
			Array.Copy(buffer, result, count);
			return result;
		}

		protected static char[] ReadCharsFromPort(SerialPort port, int read_timeout, out RequestError err)
		{
			if (port == null)
			{
				err = RequestError.ReadWrite;
				return new char[0];
			}
			err = RequestError.Ok;
			char[] buffer = new char[1024];
			int count = 0;
			try
			{
				// Works like ReadBytesFromPort, but for characters, and caps the second read at
				// what the port has already buffered.
				port.ReadTimeout = read_timeout;
				buffer[count] = (char)port.ReadChar();
				count++;
				port.ReadTimeout = 20;
				// Only what is buffered is asked for: Mono's Read(char[]) throws TimeoutException,
				// losing the chars, when fewer than count arrive.
				count += port.Read(buffer, count, Math.Min(port.BytesToRead, buffer.Length - count));
			}
			catch (TimeoutException)
			{
			}
			catch
			{
				err = RequestError.ReadWrite;
			}
			char[] result = new char[count];
			Array.Copy(buffer, result, count);
			return result;
		}

		protected static byte[] StringToByteArray(string hex)
		{
			int length = hex.Length;
			byte[] bytes = new byte[length / 2];
			// Parses each pair of hex digits into one byte. For example, "0A1B" gives {0x0A,
			// 0x1B}.
			for (int i = 0; i < length; i += 2)
			{
				// Text that is not hex gives no bytes, as a wrong length does for the callers.
				if (!byte.TryParse(hex.Substring(i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i / 2]))
				{
					return new byte[0];
				}
			}
			return bytes;
		}

		/// <summary>
		/// Returns the distance from startIndex to the nearer of '\r' and '\n', not an absolute
		/// index. For "ab\r\n" with startIndex 0 it returns 2. When neither character is found, the
		/// result is -1 minus startIndex.
		/// </summary>
		private static int FindNewLine(string text, int startIndex)
		{
			int lineFeed = text.IndexOf('\n', startIndex);
			int carriageReturn = text.IndexOf('\r', startIndex);
			if (lineFeed == -1)
			{
				return carriageReturn - startIndex;
			}
			if (carriageReturn == -1)
			{
				return lineFeed - startIndex;
			}
			if (lineFeed >= carriageReturn)
			{
				return carriageReturn - startIndex;
			}
			return lineFeed - startIndex;
		}

		private static string GetResourceString(int id)
		{
			// Looks up a string by its numeric id and casts it to string.
			return (string)ResourceLookup.StringResources.DtnUXr34dd(id);
		}
	}
}
