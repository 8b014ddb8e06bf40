/*
 * Wraps a LibUsbDotNet device as a communicator that finds or opens a device by vendor ID, product
 * ID and optional serial, then exchanges byte packets over endpoint 2 in both directions. open
 * must succeed before send or read, since both depend on the device, reader and writer fields that
 * close clears. An optional packet checker transforms each outgoing packet before writing and
 * parses each incoming one after reading. Timeouts set beforehand apply to every later transfer,
 * and send_and_read chains one write and one read.
 */
using System;
using LibUsbDotNet;

namespace ZennoRix.Communication
{
    public class CommUSB : ICommunicator
    {
        private UsbDevice m_dev = null;
        private UsbEndpointReader m_reader;
        private UsbEndpointWriter m_writer;
        private IPacketChecker m_xpl_checker;
        private bool m_connected;
		/// <summary>
		/// Both timeouts stay -1 until their setters are called and are passed unchanged to each
		/// Read or Write call.
		/// </summary>
		private int m_read_timeout_ms = -1;
		private int m_write_timeout_ms = -1;

        public bool connected { get { return m_connected; } }

        /// <summary>
        /// Поиск USB-устройства.
        /// </summary>
        /// <param name="a_vid">ID производителя устройства.</param>
        /// <param name="a_pid">ID устройства.</param>
        /// <returns>Список найденных устройств</returns>
        public static LibUsbDotNet.Main.UsbRegDeviceList search(UInt16 a_vid, UInt16 a_pid)
        {
            return UsbDevice.AllDevices.FindAll(new LibUsbDotNet.Main.UsbDeviceFinder(a_vid, a_pid));
        }

        /// <summary>
        /// Открытие соединения.
        /// </summary>
        /// <param name="a_vid">ID производителя устройства.</param>
        /// <param name="a_pid">ID устройства.</param>
        /// <param name="a_serial">Серийный номер устройства. Если значение равно null, не сверяем номер устройства</param>
        /// <returns>true - соединение успешно установлено</returns>
        public bool open(UInt16 a_vid, UInt16 a_pid, string a_serial)
        {
            bool result = false;
            // Closing first means reopening drops any previous device and resets connected before
            // the new attempt.
            close();
            try
            {
                m_dev = UsbDevice.OpenUsbDevice(new LibUsbDotNet.Main.UsbDeviceFinder(a_vid, a_pid,a_serial));
                // When no device matches, the method returns false with connected already false
                // from close.
                if (null != m_dev)
                {
                    LibUsbDotNet.IUsbDevice wholeUsbDevice = m_dev as LibUsbDotNet.IUsbDevice;
                    // The configuration is selected and interface 0 claimed only when the handle
                    // exposes IUsbDevice; otherwise the endpoints are opened directly.
                    if (null != wholeUsbDevice)
                    {
                        // Select config #1
                        wholeUsbDevice.SetConfiguration(1);

                        // Claim interface #0.
                        wholeUsbDevice.ClaimInterface(0);
                    }
                    m_reader = m_dev.OpenEndpointReader(LibUsbDotNet.Main.ReadEndpointID.Ep02);
                    m_writer = m_dev.OpenEndpointWriter(LibUsbDotNet.Main.WriteEndpointID.Ep02);
					m_connected = true;
                    result = true;
    			}
            }
            catch (Exception )
            {
                // Any exception during opening or endpoint setup releases whatever was acquired
                // and reports false instead of propagating.
                close();
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Закрыть соединение.
        /// </summary>
        public void close()
        {
            if (null != m_dev)
            {
                if (m_dev.IsOpen)
                {
                    LibUsbDotNet.IUsbDevice wholeUsbDevice = m_dev as LibUsbDotNet.IUsbDevice;
                    if (null!=wholeUsbDevice)
                    {
                        // Interface 0 is released before Close, matching the claim made in open.
                        wholeUsbDevice.ReleaseInterface(0);
                    }
                    m_dev.Close();
                }
                // The fields are cleared even when the device was already closed, so a later send
                // throws CommClosedException.
                m_dev = null;
                m_writer = null;
                m_reader = null;
            }
            m_connected = false;
        }

        /// <summary>
        /// Установка таймаута чтения.
        /// </summary>
        /// <param name="a_to_ms">Таймаут для чтения (в милисекундах).</param>
        public void set_read_timeout(int a_to_ms)
        {
			m_read_timeout_ms = a_to_ms;
        }

		/// <summary>
		/// Установка таймаута записи.
		/// </summary>
		/// <param name="a_to_ms">Таймаут для записи (в милисекундах).</param>
		public void set_write_timeout(int a_to_ms)
		{
			m_write_timeout_ms = a_to_ms;
		}
		
		/// <summary>
		/// Задать контроль правильности приема-передачи.
		/// </summary>
		/// <param name="a_checker">Контроль пакетов.</param>
		public void set_pack_checker(IPacketChecker a_checker)
		{
			m_xpl_checker = a_checker;
		}

        /// <summary>
        /// Отправка данных.
        /// </summary>
        public void send(byte[] a_packet)
        {
            try
            {
                if (null == m_dev || !m_dev.IsOpen)
                {
                    throw new CommClosedException();
                }

                byte[] data_packet = a_packet;
                if (null != m_xpl_checker)
                {
                    data_packet = m_xpl_checker.prepare(a_packet);
                }

                // Allows up to three write attempts: after each failure the pre-decrement takes n
                // from 3 to 2, then 1, then 0, and the loop ends at 0. The count of bytes sent is
                // not checked.
                UInt32 n = 3;
                LibUsbDotNet.Main.ErrorCode ec;
                do
                {
                    int send_num;
                    ec = m_writer.Write(data_packet, m_write_timeout_ms, out send_num);
                }
                while ((ec != LibUsbDotNet.Main.ErrorCode.None) && (--n > 0));

                // Reached only when all three attempts failed.
                if (ec != LibUsbDotNet.Main.ErrorCode.None)
                {
                    throw new CommRutimeErrException();
                }
            }
            catch (CommException ex)
            {
                // Every CommException, including the closed-device case, closes the connection
                // before being rethrown; exceptions of other types leave the connection open.
                close();
                throw ex;
            }
        }

        /// <summary>
        /// Чтение данных
        /// </summary>
        /// <returns>Полученные данные.</returns>
        public byte[] read()
        {
			// Unlike send, read returns null on a closed device rather than throwing.
			if (null == m_dev || !m_dev.IsOpen)
			{
				return null;
			}

			// A single read can receive at most 1000 bytes; the buffer is trimmed to the count
			// actually received, so reading 12 bytes yields a 12-byte array.
			const int len = 1000;
			byte[] data_packet = new byte[len];

			int read_num = 0;
			LibUsbDotNet.Main.ErrorCode ec = m_reader.Read(data_packet, m_read_timeout_ms, out read_num);
			// A failed transfer and a zero-byte read are both reported as a timeout, and neither
			// closes the connection.
			if ((ec != LibUsbDotNet.Main.ErrorCode.None) || (read_num <= 0))
			{
				throw new CommTimeoutException();
			}

			Array.Resize<byte>(ref data_packet, read_num);

			if (m_xpl_checker != null)
			{
				data_packet = m_xpl_checker.parse(data_packet);
			}

			// Without a checker this cannot be null; a checker that rejects a packet by returning
			// null produces an invalid-answer exception.
			if (data_packet == null)
			{
				throw new CommInvalidAnswerException();
			}

			return data_packet;
		}

		/// <summary>
		/// Чистка буфера.
		/// </summary>
		public void flush()
		{
			// Before open or after close the reader is null, so flush does nothing.
			if (null != m_reader)
			{
				m_reader.ReadFlush();
			}
		}

		/// <summary>
		/// Отправка ПАКЕТА данных.
		/// </summary>
		/// <param name="a_packet">Отправляемые данные.</param>
		/// <returns>Полученные данные.</returns>
		public byte[] send_and_read(byte[] a_packet)
		{
			// If send throws, no read is attempted and the connection is already closed.
			send(a_packet);
			return read();
		}
	}
}
