using System;
using System.Runtime.InteropServices;

namespace ZennoRix.Communication
{
    public class CommFTDI : ICommunicator
    {
        public class EFTDIException : Exception
        {
            /// <summary>
            /// Never assigned in this class, so it holds FT_OK unless set elsewhere.
            /// </summary>
            private FT_STATUS code_;
            public FT_STATUS FTCode { get { return code_; } }
            public string FTCodeStr
            {
                get
                {
                    switch(code_)
                    {
                        case FT_STATUS.FT_DEVICE_NOT_FOUND: return "Device not found for opening communication";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED: return "Device not opened for erase";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_ERASE: return "Device not opened for erase";
                        case FT_STATUS.FT_DEVICE_NOT_OPENED_FOR_WRITE: return "Device not opened for write";
                        case FT_STATUS.FT_EEPROM_ERASE_FAILED: return "Failed to erase EEPROM";
                        case FT_STATUS.FT_EEPROM_NOT_PRESENT: return "No EEPROM fitted to device";
                        case FT_STATUS.FT_EEPROM_NOT_PROGRAMMED: return "Attempted to read or erase an EEPROM that isn't programmed";
                        case FT_STATUS.FT_EEPROM_READ_FAILED: return "Failed to read EEPROM";
                        case FT_STATUS.FT_EEPROM_WRITE_FAILED: return "Failed to write EEPROM";
                        case FT_STATUS.FT_FAILED_TO_WRITE_DEVICE: return "Write operation timeout expired or no response from device";
                        case FT_STATUS.FT_INSUFFICIENT_RESOURCES: return "Insufficient resources";
                        case FT_STATUS.FT_INVALID_ARGS: return "One of input arguments is invalid";
                        case FT_STATUS.FT_INVALID_BAUD_RATE: return "Invalid BAUD rate";
                        case FT_STATUS.FT_INVALID_HANDLE: return "Invalid handle, device probably not created";
                        case FT_STATUS.FT_INVALID_PARAMETER: return "Unsupported parameter";
                        case FT_STATUS.FT_IO_ERROR: return "IO error";
                        case FT_STATUS.FT_OK: return "Everything ok";
                        case FT_STATUS.FT_OTHER_ERROR: return "Unknown error";
                    }
                    // Codes outside the listed ones give null rather than text.
                    return null;
                }
            }
            public EFTDIException() : base() { }
        }

        public uint Handle { get { return handle_; } }
        public bool Connected { get { return connected_; } }
        public enum FT_STATUS : int
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        };

        public bool open(string serial_str)
        {
            lock(DLL_LOCK)
            {
                // A handle from an earlier open is closed first, so it is neither left open nor
                // taken for this open's result.
                close();
                // A terminator is appended so the driver finds the end of the serial text; for
                // "A1B2" five bytes are copied, one more zero byte stays allocated but unwritten.
                serial_str += '\0';
                var buf_ptr = Marshal.AllocHGlobal(serial_str.Length+1);
                var buf = System.Text.Encoding.ASCII.GetBytes(serial_str);
                Marshal.Copy(buf, 0, buf_ptr, serial_str.Length);
                uint h = 0;
                // The serial text is passed as a NUL-terminated ASCII buffer; only the
                // serial-number flag selects how the driver reads it.
                var res = FT_OpenEx(buf_ptr, FT_OPEN_BY_SERIAL_NUMBER|FT_LIST_BY_INDEX, ref h);
                Marshal.FreeHGlobal(buf_ptr);
                if (res == FT_STATUS.FT_OK)
                {   
                    try
                    {
                        handle_ = h;
                        // Read timeout 15 ms and write timeout 50 ms bound how long FT_Read and
                        // FT_Write may block while DLL_LOCK is held.
                        if ((res = FT_SetTimeouts(handle_, 15, 50)) != FT_STATUS.FT_OK) throw new CommException(string.Format("Failed to open device with error {0} ", res));
                        // A 2 ms latency timer makes the adapter hand short replies to the host
                        // sooner.
                        if ((res = FT_SetLatencyTimer(handle_, 2)) != FT_STATUS.FT_OK) throw new CommException(string.Format("Failed to open device with error {0} ", res));
                        // The handle is already stored, so the catch below closes it after a
                        // failure in any setup step.
                        if ((res = FT_SetUSBParameters(handle_, 0, 0)) != FT_STATUS.FT_OK) throw new CommException(string.Format("Failed to open device with error {0} ", res));
                        flush();
                    }
                    catch(CommException e)
                    {
                        close();
                        throw e;
                    }
                }
                // Success is judged from handle_, which holds only this open's handle.
                if (handle_ == 0) { connected_ = false; return false; }
                else { connected_ = true; return true; }
            }
        }

        public void close() 
        {
            lock(DLL_LOCK)
            {
                if (handle_ != 0)
                {
                    // The handle is cleared only when the driver confirms the close; otherwise it
                    // stays set and a later close retries it.
                    if (FT_Close(handle_) == FT_STATUS.FT_OK)
                        handle_ = 0;
                }
            }
            // connected_ is cleared even when FT_Close failed and handle_ is still nonzero.
            connected_ = false;
        }

        /// <summary>
        /// Clears driver buffers; a driver error closes the device before the exception is raised.
        /// </summary>
        public void flush() 
        {
            if (handle_ == 0) 
                throw new CommClosedException();
            lock(DLL_LOCK)
            {
                FT_STATUS ret;
                // Mask 1 selects one driver buffer to purge.
                if((ret = FT_Purge(handle_, 1)) != FT_STATUS.FT_OK) { close();}
                if(ret != FT_STATUS.FT_OK)
                    throw new CommException(string.Format("Failed to flush with error {0} ", ret));
            }
        }

        /// <summary>
        /// Copies the packet into the shared 3000-byte unmanaged buffer; a longer packet is refused
        /// before any copy or write.
        /// </summary>
        public void send(byte[] a_packet)
        {
            if (a_packet.Length > BUFFER_SIZE)
                throw new ArgumentOutOfRangeException("a_packet");
            try
            {
                if (handle_ == 0)
                    throw new CommClosedException();
                Marshal.Copy(a_packet, 0, bytes_ptr_, a_packet.Length);
                uint bytesWritten_ = 0;
                FT_STATUS res = FT_STATUS.FT_OK;
                // Only the driver call is locked; the copy into bytes_ptr_ runs outside DLL_LOCK.
                lock(DLL_LOCK)
                {
                    if ((res = FT_Write(handle_, bytes_ptr_, (uint)a_packet.Length, ref bytesWritten_)) != FT_STATUS.FT_OK)
                        throw new CommException(string.Format("Can't send all data", res));
                }
                // A short write counts as failure and closes the device through the catch below.
                if (bytesWritten_ != a_packet.Length) throw new CommException(string.Format("Can't send all data", res));
            }
            catch(CommException e)
            {
                close();
                throw e;
            }
        }

        /// <summary>
        /// Reply size remembered by read(uint) and reused by later read() calls; zero until first
        /// set.
        /// </summary>
        uint rx_size_;
        public byte[] read(uint aSize)
        {
            // The reply is read into the 3000-byte receive buffer, so a larger size is refused.
            if (aSize > BUFFER_SIZE)
                throw new ArgumentOutOfRangeException("aSize");
            rx_size_ = aSize;
            return read();
        }

        /// <summary>
        /// Returns the number of bytes waiting in the receive queue; a closed handle or a driver
        /// error both give 0.
        /// </summary>
        private uint GetReadCount()
        {
            if (handle_ == 0) return 0;
            uint pRxBytes_ = 0, pTxBytes_ = 0, pEvent_ = 0;
            FT_STATUS res;
            lock(DLL_LOCK)
            {
                res = FT_GetStatus(handle_, ref pRxBytes_, ref pTxBytes_, ref pEvent_);
                if (res == FT_STATUS.FT_OK)
                    return pRxBytes_;
                return 0;
            }
        }

        /// <summary>
        /// Non-blocking poll: returns null until at least rx_size_ bytes are queued, then reads
        /// exactly rx_size_ bytes into the 3000-byte receive buffer.
        /// </summary>
        public byte[] read()
        {
            if (handle_ == 0) return null;
            // With rx_size_ still 0 this check always passes and an empty array is returned.
            if (GetReadCount() >= rx_size_)
            {
                uint readed = 0;
                FT_STATUS res;
                lock(DLL_LOCK)
                {
                    res = FT_Read(handle_, rx_ptr_, rx_size_, ref readed);
                }
                // Anything other than a full read of rx_size_ bytes is a runtime error; extra
                // queued bytes stay for the next call.
                if (res != FT_STATUS.FT_OK || rx_size_ != readed)
                    throw new CommRutimeErrException();
                byte[] ret = new byte[readed];
                Marshal.Copy(rx_ptr_, ret, 0, (int)readed);
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Lists serial numbers of attached units whose product id matches; any open device is
        /// closed first so the list reflects the driver state.
        /// </summary>
        public string[] GetPorts()
        {
            string[] res = new string[0];
            close();
            int dits = 0;
            lock(DLL_LOCK)
            {
                uint numDevs_ = 0;
                var ret = FT_CreateDeviceInfoList(ref numDevs_);
                if (ret == FT_STATUS.FT_OK)
                {
                    // Sized for every device found and shrunk afterwards to the number that
                    // matched.
                    res = new string[numDevs_];
                    for (uint i = 0; i < numDevs_; i++)
                    {
                        // Each 64-byte buffer is freed before the possible throw below, so a
                        // failed entry leaks nothing.
                        IntPtr dBuf_ = Marshal.AllocHGlobal(64);
                        IntPtr sBuf_ = Marshal.AllocHGlobal(64);
                        uint flags_ = 0, type_ = 0, id_ = 0, locId_ = 0, hndl_ = 0;
                        ret = FT_GetDeviceInfoDetail(i, ref flags_, ref type_, ref id_, ref locId_, sBuf_, dBuf_, ref hndl_);
                        // The low 16 bits of the combined id hold the product id.
                        if (ret == FT_STATUS.FT_OK && (id_ & 0xFFFF) == DEVICE_PRODUCT_ID)
                            res[dits++] = Marshal.PtrToStringAnsi(sBuf_);
                        Marshal.FreeHGlobal(dBuf_);
                        Marshal.FreeHGlobal(sBuf_);
                        // One failed entry aborts the whole listing with an exception.
                        if (ret != FT_STATUS.FT_OK)
                            throw new CommException("Can't get device info");
                    }
                }
            }
            // With no devices or a failed device-list call the result is an empty array, never
            // null.
            Array.Resize<string>(ref res, dits);
            return res;
        }

        [DllImport("FTD2XX.dll", EntryPoint = "FT_OpenEx")]
        public static extern FT_STATUS FT_OpenEx(
          IntPtr ppName, UInt32 Flags, ref UInt32 ftHandle);

        [DllImport("FTD2XX.dll", EntryPoint = "FT_GetDeviceInfoDetail")]
        public static extern FT_STATUS FT_GetDeviceInfoDetail(
          UInt32 dwIndex,        // index of device
          ref UInt32 lpdwFlags, // device status flags
          ref UInt32 lpdwType,   // device type
          ref UInt32 lpdwID,     // VID/PID
          ref UInt32 lpdwLocId,  // Location ID
          IntPtr lpSerialNumber, // pointer to buffer to store serial number string
          IntPtr lpDescription,  // pointer to buffer to store description string
          ref UInt32 ftHandle);  // ftHandle

        [DllImport("FTD2XX.dll", EntryPoint = "FT_GetQueueStatus")]
        public static extern FT_STATUS FT_GetQueueStatus(
          UInt32 ftHandle,    // handle to the device
          ref UInt32 dwRxBytes // pointer to store number of bytes available in Rx buffer
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_SetTimeouts")]
        public static extern FT_STATUS FT_SetTimeouts(
          UInt32 ftHandle,       // handle to the device
          UInt32 ReadTimeout,    // read timeout in ms
          UInt32 WriteTimeout    // write timeout in ms
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_SetLatencyTimer")]
        public static extern FT_STATUS FT_SetLatencyTimer(
          UInt32 ftHandle,       // handle to the device
          Byte ucLatency         // latency timer value in ms
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_SetUSBParameters")]
        public static extern FT_STATUS FT_SetUSBParameters(
          UInt32 ftHandle,       // handle to the device
          UInt32 ulInTransferSize,  // IN transfer size
          UInt32 ulOutTransferSize  // OUT transfer size
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_CreateDeviceInfoList")]
        public static extern FT_STATUS FT_CreateDeviceInfoList(
          ref UInt32 lpdwNumDevs	 // pointer to store number of devices
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_Open")]
        public static extern FT_STATUS FT_Open(
          UInt32 uiPort,      // Port number (0, 1, 2, ...)
          ref UInt32 ftHandle // pointer to store handle of device
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_Close")]
        public static extern FT_STATUS FT_Close(
          UInt32 ftHandle      // handle to the device
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_Read")]
        public static extern FT_STATUS FT_Read(
          UInt32 ftHandle,      // handle to the device
          IntPtr lpBuffer,      // pointer to receive buffer
          UInt32 dwBytesToRead, // requested number of bytes to read
          ref UInt32 lpdwBytesReturned // pointer to store number of bytes actually read
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_Write")]
        public static extern FT_STATUS FT_Write(
          UInt32 ftHandle,      // handle to the device
          IntPtr lpBuffer,      // pointer to write buffer
          UInt32 dwBytesToRead, // requested number of bytes to write
          ref UInt32 lpdwBytesWritten // pointer to store number of bytes actually written
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_SetDataCharacteristics")]
        public static extern FT_STATUS FT_SetDataCharacteristics(
          UInt32 ftHandle,  // handle to the device
          byte uWordLength, // bits per word (7 or 8)
          byte uStopBits,   // stop bits (1 or 2)
          byte uParity      // parity (0 = none, 1 = odd, 2 = even)

        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_SetFlowControl")]
        public static extern FT_STATUS FT_SetFlowControl(
          UInt32 ftHandle,    // handle to the device
          char usFlowControl, // flow control
          byte uXon,          // character to send for XON
          byte uXoff          // character to send for XOFF

        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_GetModemStatus")]
        public static extern FT_STATUS FT_GetModemStatus(
          UInt32 ftHandle,           // handle to the device
          ref UInt32 lpdwModemStatus // pointer to store modem status
        );
        [DllImport("FTD2XX.dll", EntryPoint = "FT_Purge")]
        public static extern FT_STATUS FT_Purge(
          UInt32 ftHandle,           // handle to the device
          UInt32 dwMask              // the buffers to purge
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_GetStatus")]
        public static extern FT_STATUS FT_GetStatus(
          UInt32 ftHandle,           // handle to the device
          ref UInt32 lpdwAmountInRxQueue,    // pointer to Rx queue
          ref UInt32 lpdwAmountInTxQueue,    // pointer to Tx queue
          ref UInt32 lpdwEventStatus  // pointer to event status
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_ResetDevice")]
        public static extern FT_STATUS FT_ResetDevice(
          UInt32 ftHandle // handle to the device
        );

        [DllImport("FTD2XX.dll", EntryPoint = "FT_SetDivisor")]
        public static extern FT_STATUS FT_SetDivisor(
          UInt32 ftHandle,     // handle to the device
          char usDivisor
        );
        #region not imp
        public void set_read_timeout(int a_to_ms) { }
        public void set_write_timeout(int a_to_ms) { }
        public void set_pack_checker(IPacketChecker a_checker) { }
        public byte[] send_and_read(byte[] a_packet) { return null; }
        #endregion
        /// <summary>
        /// Both unmanaged buffers live for the object's lifetime; the finalizer frees them.
        /// </summary>
        public CommFTDI()
        {
            bytes_ptr_ = Marshal.AllocHGlobal(BUFFER_SIZE);
            rx_ptr_ = Marshal.AllocHGlobal(BUFFER_SIZE);
        }
        ~CommFTDI()
        {
            Marshal.FreeHGlobal(bytes_ptr_);
            Marshal.FreeHGlobal(rx_ptr_);
        }
        /// <summary>
        /// One lock is shared by every instance because all of them call into the same driver
        /// library.
        /// </summary>
        static CommFTDI()
        {
            DLL_LOCK = new object();
        }

        #region private
        bool connected_ = false;
        private const UInt32 FT_OPEN_BY_SERIAL_NUMBER = 1;
        /// <summary>
        /// Passed together with the open-by-serial flag in open.
        /// </summary>
        private const UInt32 FT_LIST_BY_INDEX = 0x40000000;
        /// <summary>
        /// Only adapters with this product id are reported by GetPorts.
        /// </summary>
        private const uint DEVICE_PRODUCT_ID = 0x8960;
        
        private uint handle_ = 0;
        private const int BUFFER_SIZE = 3000;
        private static object DLL_LOCK;


        private IntPtr bytes_ptr_;
        private IntPtr rx_ptr_;
        #endregion
    }
}
