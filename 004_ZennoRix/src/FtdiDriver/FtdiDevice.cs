/*
 * Drives one FTDI USB serial device through the native FTD2XX library, picked by serial number,
 * and also serves it as a ChannelBase. A serial number is set first, either directly with
 * SetRawData or from a display name with SetMappedData. TryOpen then opens the device and stores
 * the native handle. Every read, write, purge and timeout call shares that handle, and a null
 * value means closed. Text moves one byte per char, and lines end at CR or LF; CheckConnection
 * uses this to look for a "Bootloader" reply. The ChannelBase members turn Open, Close, Send and
 * Receive into block writes and 12-byte block reads, with a read timeout set on each call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using ZennoRix.Flashers;

namespace FtdiDriver {
    internal class FtdiDevice : ChannelBase {
        #region FTDI I/O Methods

        /// <summary>
        /// Every entry point returns a status code, and the methods below treat any value other
        /// than 0 as failure.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_ListDevices(uint pvArg1, void* pvArg2, uint dwFlags);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_ListDevices(void* pvArg1, void* pvArg2, uint dwFlags);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_Open(int iDevice, void** ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_OpenEx(void* pvArg1, uint dwFlags, void** ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_Close(void* ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_Read(void* ftHandle, void* lpBuffer, uint dwBytesToRead,
            uint* lpBytesReturned);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_Write(void* ftHandle, void* lpBuffer, uint dwBytesToWrite,
            uint* lpBytesWritten);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_GetQueueStatus(void* ftHandle, uint* lpdwAmountInRxQueue);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_SetTimeouts(void* ftHandle, uint dwReadTimeout, uint dwWriteTimeout);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_SetBaudRate(void* ftHandle, uint dwBaudRate);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_Purge(void* ftHandle, uint dwMask);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_SetLatencyTimer(void* ftHandle, byte ucTimer);
        [DllImport("FTD2XX.dll")]
        private static extern unsafe uint FT_SetUSBParameters(void* ftHandle, uint dwInTransferSize,
            uint dwOutTransferSize);

        #endregion

        /// <summary>
        /// Holds the raw native handle in one place; a null Value marks the device as closed for
        /// HasHandle, IsOpen and the guard checks.
        /// </summary>
        private struct DeviceHandle {
            public unsafe void* Value;
        }

        private DeviceHandle handle;
        private string[] listOfDevices;
        private string[] listOfSerialNumbers;
        /// <summary>
        /// Serial number that TryOpen sends to the driver; it must be set by SetMappedData or
        /// SetRawData before TryOpen is called.
        /// </summary>
        private string currentSerialNumber; //криво, но надо

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe FtdiDevice() {
            // Starts closed, so CloseDevice and PurgeBuffers do nothing until TryOpen succeeds.
            handle.Value = null;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMappedData(string deviceName) {
            // Unmatched names store the empty string returned by SerialNumberToID rather than
            // throwing.
            currentSerialNumber = SerialNumberToID(deviceName);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRawData(string serialNumber) {
            currentSerialNumber = serialNumber;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public void TryClose() {
            // Swallows any failure from FT_Close; in that case the handle is not cleared and
            // IsOpen stays true.
            try {
                CloseDevice();
            } catch { }
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        private string FormatDeviceName(string name, string serialNumber) {
            return name + GetString(1224) + serialNumber + GetString(1232);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        private string SerialNumberToID(string deviceName) {
            // Walks the two arrays in parallel, so listOfSerialNumbers needs at least as many
            // entries as listOfDevices; the first formatted name equal to deviceName wins.
            for (int i = 0; i < listOfDevices.Length; i++) {
                if (FormatDeviceName(listOfDevices[i], listOfSerialNumbers[i]) == deviceName) {
                    return listOfSerialNumbers[i];
                }
            }
            return "";
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsOpen() {
            return HasHandle();
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe bool TryOpen() {
            // An already open handle is closed first, so reopening always starts from a fresh
            // handle.
            if (IsOpen()) {
                CloseDevice();
            }
            IntPtr data = Marshal.AllocHGlobal(64);
            try {
                byte* pszSerialNumber = (byte*) data.ToPointer();
                char[] serialChars = currentSerialNumber.ToCharArray();
                // The serial number is copied as a null-terminated single-byte string; each char
                // keeps only its low byte, so 'A' (0x41) becomes 0x41.
                for (int i = 0; i < currentSerialNumber.Length; i++) {
                    pszSerialNumber[i] = (byte) serialChars[i];
                }
                pszSerialNumber[currentSerialNumber.Length] = 0;
                void* hFT = null;
                // If FT_OpenEx fails the handle stays null and the method returns false instead of
                // throwing; only a timeout failure after a successful open throws.
                if (FT_OpenEx(pszSerialNumber, 0x40000001u, &hFT) == 0) {
                    handle.Value = hFT;
                    // Sets the default timeouts, 500 ms for reads and 50 ms for writes, which
                    // ReadByte and ReadBlock rely on to stop waiting.
                    if (FT_SetTimeouts(handle.Value, 500, 50) != 0) {
                        throw new EFTDIException(GetString(1238));
                    }
                }
                return handle.Value != null;
            } finally {
                Marshal.FreeHGlobal(data);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void CloseDevice() {
            if (handle.Value == null) {
                return;
            }
            // The handle is cleared only after FT_Close succeeds; on failure it throws and the
            // handle is unchanged. A null handle makes repeated calls no-ops.
            if (FT_Close(handle.Value) != 0) {
                throw new EFTDIException("Невозможно закрыть COM порт");
            }
            handle.Value = null;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void ApplyTimeouts(int readTimeout) {
            if (handle.Value == null) {
                throw new EFTDIException("Порт не открыт");
            }
            // The int is cast to uint, so a negative value wraps, for example -1 becomes
            // 4294967295; the write timeout is always set back to 50 ms.
            if (FT_SetTimeouts(handle.Value, (uint) readTimeout, 50) != 0) {
                throw new EFTDIException(GetString(1238));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe uint QueuedByteCount() {
            uint p;
            // Asks the driver how many received bytes are waiting to be read.
            if (FT_GetQueueStatus(handle.Value, &p) != 0) {
                throw new EFTDIException("Невозможно определить, сколько байт доступно для чтения из COM порта");
            }
            return p;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe bool HasHandle() {
            return handle.Value != null;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void PurgeBuffers() {
            // Does nothing when the device is closed.
            if (IsOpen() && FT_Purge(handle.Value, 1) != 0) {
                throw new EFTDIException(GetString(1432));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryReadLine(out string str) {
            char symbol;
            str = "";
            symbol = ReadChar();
            // Reads one char at a time until CR or LF; the terminator is dropped, so a reply
            // starting with a terminator gives "". A timeout shows up as the EFTDIException from
            // ReadByte, not as a false result.
            while (symbol != '\n' && symbol != '\r') {
                str += symbol;
                symbol = ReadChar();
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe byte ReadByte() {
            byte bRes;
            uint bRead;
            if (handle.Value == null) {
                throw new EFTDIException("Порт не открыт");
            }
            if (FT_Read(handle.Value, &bRes, 1, &bRead) != 0) {
                throw new EFTDIException("Невозможно прочитать символ");
            }
            // A successful call that returns zero bytes means the read timeout ran out, and this
            // is reported as an exception.
            if (bRead == 0) {
                throw new EFTDIException("Не удалось прочитать данные из COM порта, возможно, время ожидания истекло");
            }
            return bRes;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public char ReadChar() {
            return (char) ReadByte();
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadLine() {
            string res;
            if (!TryReadLine(out res)) {
                throw new FlasherException("Не удалось получить ответ от модуля");
            }
            return RemoveDuplicatedNewLine(res);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        private string RemoveDuplicatedNewLine(string str) {
            // Strips any leftover CR, then removes every occurrence of resource string 1218.
            str = str.Replace("\r", "");
            return str.Replace(GetString(1218), "");
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void WriteText(string str) {
            if (!IsOpen()) {
                throw new EFTDIException("Порт не открыт");
            }
            // Allocates one byte per char and narrows each char to its low byte, as TryOpen does.
            var data = Marshal.AllocHGlobal(str.Length);
            try {
                byte* buff = (byte*) data.ToPointer();
                char[] pszStr = str.ToCharArray();
                for (int i = 0; i < pszStr.Length; i++) {
                    buff[i] = (byte) pszStr[i];
                }
                uint written;
                if (FT_Write(handle.Value, buff, (uint) pszStr.Length, &written) != 0) {
                    throw new EFTDIException("Невозможно отправить команду");
                }
                // A short write counts as a failure, with the same message as a failed call.
                if (written != pszStr.Length) {
                    throw new EFTDIException("Невозможно отправить команду");
                }
            } finally {
                Marshal.FreeHGlobal(data);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckConnection() {
            if (!IsOpen()) {
                // The result of TryOpen is not checked; if opening fails, the next WriteText
                // throws EFTDIException.
                TryOpen();
            }
            WriteText("\r");
            // The first CR is followed by a 100 ms pause and a purge, so the line read afterwards
            // answers the second CR and not whatever the first one produced.
            Thread.Sleep(100);
            PurgeBuffers();
            WriteText("\r");
            string line;
            // The device is closed after the check, also when no reply comes, and even when it was
            // already open before, so callers must reopen it to continue.
            try {
                line = ReadLine();
            } finally {
                CloseDevice();
            }
            // The check passes only if the reply begins with "Bootloader", with the case matching
            // exactly.
            return line.StartsWith("Bootloader");
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe byte[] ReadBlock(int blockSize) {
            if (handle.Value == null) {
                throw new EFTDIException("Порт не открыт");
            }
            // A fresh array of blockSize bytes is read with one FT_Read call while it is pinned.
            byte[] block = new byte[blockSize];
            uint bRead;
            fixed (byte* buff = block) {
                if (FT_Read(handle.Value, buff, (uint) blockSize, &bRead) != 0) {
                    throw new EFTDIException("Невозможно прочитать символ");
                }
            }
            // FT_Read waits for the whole block until the read timeout; a short block gives null.
            return bRead == blockSize ? block : null;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void WriteBlock(byte[] str) {
            if (!IsOpen()) {
                throw new EFTDIException("Порт не открыт");
            }
            uint written;
            fixed (byte* buff = str) {
                // The whole frame goes in one FT_Write call, and both a failed call and a partial
                // write raise the same exception.
                if (FT_Write(handle.Value, buff, (uint) str.Length, &written) != 0 || written != str.Length) {
                    throw new EFTDIException("Невозможно отправить команду");
                }
            }
        }

        // As a ChannelBase (FtdiFlasher) a reply is one v3 bootloader answer of ReplySize bytes.
        internal const int ReplySize = 12;

        bool ChannelBase.Open() { return TryOpen(); }

        void ChannelBase.Close() { CloseDevice(); }

        void ChannelBase.Send(byte[] frame) { WriteBlock(frame); }

        /// <summary>
        /// The read timeout set here stays in force for later reads. Example: timeoutMs 1000 sets
        /// 1000/50 ms, then reads 12 bytes; if only 7 arrive, ReadBlock gives null and
        /// NoDataException is thrown.
        /// </summary>
        byte[] ChannelBase.Receive(int timeoutMs) {
            ApplyTimeouts(timeoutMs);
            byte[] reply = ReadBlock(ReplySize);
            if (reply == null) {
                throw new NoDataException();
            }
            return reply;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetString(int id) {
            return (string) ResourceStrings.Bmv0TAw8Sy(id);
        }
    }
}
