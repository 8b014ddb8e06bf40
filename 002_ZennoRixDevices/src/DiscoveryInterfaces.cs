/*
 * Two discovery routines turn port names into device descriptors. DiscoveryFTDI.Search does no
 * port I/O: it classifies each given USB port name by its prefix and attaches the firmware version
 * the caller passes in. DiscoveryPLC.Search sends a "vid" request over a serial port at 19200 baud
 * and splits the reply into lines, which it keeps in a static field. It then checks those lines
 * for an address line and a firmware line and parses each one that is present, taking the device
 * type from a byte of the address. The helpers pass results to each other as DiscoveryStatus
 * flags, returned or handed by ref, and a port whose request fails or gets an empty reply yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ZennoRix.Tools;

namespace ZennoRix.Devices
    {
    #region DiscoveryFTDI Class

    /// <summary>
    /// Класс поиска и определения характеристик устройств с USB-кабелями
    /// </summary>
    public class DiscoveryFTDI
        {
        /// <summary>
        /// Holds the version passed to the latest Search call; it is overwritten for each port and
        /// then wrapped in a FlashVer for that port's descriptor.
        /// </summary>
        private static UInt32 flashVersion;

        // ===========================================================================================
        #region --   ПОИСК И ОПРЕДЕЛЕНИЕ УСТРОЙСТВ   --

        /// <summary>
        /// Поиск устройств
        /// </summary>
        /// <param name="devices">Список имён USB-портов с устройствами</param>
                /// <returns>Имена обнаруженных USB-портов с устройствами</returns>
        [MethodImpl(MethodImplOptions.NoInlining)] public static
            List<DevDescr> Search ( string[] devices, UInt32 ver )
            {
            // Every entry of devices yields one descriptor, including names with neither prefix,
            // which get DevTypes.Unknown; the list is empty only when devices is empty or every
            // entry fails. A null devices array throws from the foreach, outside the try.
            var result = new List<DevDescr> ();
            DevTypes devType;
            // ---------------- Цикл по обнаруженным портам ----------------
            foreach ( var device in devices )
                {
                // Per-entry guard: a failure, such as a null name making StartsWith throw, skips
                // that entry without a descriptor and the loop goes on with the next one.
                try
                    {
                    // ------------------ Определение класса устройства по префиксу имени порта ------------------
                    if ( device.StartsWith ( "PLCM44" ) )
                        devType = DevTypes.PLCM4x;
                    else if ( device.StartsWith ( "PLCMLPT" ) )
                        devType = DevTypes.PLCMLPT;
                    else devType = DevTypes.Unknown;
                    // ------------------ Обнаружено подходящее устройство ------------------
                    flashVersion = ver;
                    // Example: the name "PLCM44_A" with ver 7 gives a descriptor of type PLCM4x
                    // with FlashVer(7), the name itself and false.
                    var descr = new FTDIDevDescr ( devType, new FlashVer ( flashVersion ), device, false );
                    result.Add ( descr );
                    }
                catch
                    { }
                }
            return result;
            }

        #endregion
        
        }

    #endregion

    #region DiscoveryPLC Class

    /// <summary>
    /// Поиск и идентификация платы ПЛИС
    /// </summary>
    public class DiscoveryPLC : DiscoveryUART
        {
        /// <summary>
        /// Результаты проверок при опросе порта
        /// </summary>
        [Flags]
        private enum DiscoveryStatus
            {
            /// <summary>
            /// Each value is a distinct bit, so one DiscoveryStatus can carry several results
            /// joined with |= and tested with HasFlag; None (0) means nothing was recorded.
            /// </summary>
            None = 0,
            PortWriteReadError = 1,
            IdentificationSuccess = 2,
            VersionParsed = 4,
            AddressFound = 8,
            UnknownDeviceResponse = 16,
            VersionFound = 32,
            ExceptionThrown = 64,
            AccessToPortDenied = 128,
            DeviceIsBusyError = 256,
            NoResponseToVid = 512
            }

        // Строки ответа устройства на запрос информации
        private static String[] responseLines;

        // ---------------- Поиск порта с данным ID ----------------
        /// <summary>
        /// Метод определения типа устройства, версии прошивки и адреса устройства
        /// подключенного к порту.
        /// </summary>
        /// <param name="a_port_name">Имя порта.</param>
        /// <returns>Описатель устройства.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)] public static UARTDevDescr Search ( DevFamily family, String a_port_name )
            {
            // Defaults used when the reply lacks an address or a version: FlashVer(0) and address
            // 0, which also makes the device type byte 0.
            FlashVer flashVer = new FlashVer ( 0 );
            UInt32 addr = 0;
            // responseLines is one static array shared by every Search call; clearing it first
            // keeps lines from an earlier port out of this result when GetModelString receives
            // nothing.
            responseLines = new String[0];
            // ------------------ Запрос строк информации об устройстве ------------------
            var status = GetModelString ( a_port_name );
            // GetModelString sets no flag other than NoResponseToVid, so here null means the vid
            // request failed or came back empty.
            if ( status.HasFlag ( DiscoveryStatus.PortWriteReadError ) ||
                 status.HasFlag ( DiscoveryStatus.AccessToPortDenied ) ||
                 status.HasFlag ( DiscoveryStatus.NoResponseToVid ) ||
                 status.HasFlag ( DiscoveryStatus.DeviceIsBusyError ) )
                return null;
            // ------------------ Проверка: есть ли в ответе строки адреса и версии прошивки ------------------
            status = CheckFor_FTDI_VCOM ( responseLines );
            // Определим адрес устройства
            if ( status.HasFlag ( DiscoveryStatus.AddressFound ) )
                addr = GetAddr ( responseLines, ref status );
            // Определим версию прошивки
            if ( status.HasFlag ( DiscoveryStatus.VersionFound ) )
                flashVer = getFlashVer ( responseLines, ref status );
            // Тип устройства берётся из последнего байта представления адреса
            byte[] addrBytes = BitConverter.GetBytes ( addr );
            int dev = 0;
            // GetBytes of a UInt32 gives 4 bytes and returns the same array GetAddr passed to
            // ToUInt32, so the last byte is the first byte StringToByteArray produced from the
            // address text. Example: {0x05,0x00,0x00,0x01} is reversed to {0x01,0x00,0x00,0x05},
            // and dev becomes 0x05.
            if ( addrBytes.Length == 4 )
                dev = addrBytes[addrBytes.Length - 1];

            // The descriptor is built even when neither address nor version was found; it then
            // carries (DevTypes)0, address 0 and FlashVer(0).
            return new UARTDevDescr ( (DevTypes)dev, DevMediaType.UART, flashVer, addr, false, a_port_name, false);
            }

        #region --   ФУНКЦИИ ПОИСКА УСТРОЙСТВ   --

        // ---------------- Функция определения наличия в ответе строк адреса и версии прошивки ----------------
        [MethodImpl(MethodImplOptions.NoInlining)] static DiscoveryStatus CheckFor_FTDI_VCOM ( Object lines )
            {
            // Detects presence only: AddressFound if some nonblank line begins with "Y250.",
            // VersionFound if some begins with "PLCM44."; GetAddr and getFlashVer parse the values
            // later. Starting from zero means this result replaces the status from GetModelString.
            DiscoveryStatus retVal = 0;
            try
                {
                // Blank and whitespace-only lines are removed first; if the argument is not a
                // sequence of strings, Where gets a null source and throws, which ends up as
                // ExceptionThrown.
                lines = ( lines as IEnumerable<String> ).Where ( line => !String.IsNullOrWhiteSpace ( line ) ).ToArray ();
                if ( lines != null )
                    {
                    if ( ( (Array)lines ).Length > 0 )
                        {
                        // ---------------- Если есть хоть какие-то непустые строки ----------------
                        if ( ( lines as IEnumerable<String> ).Any ( line => line.StartsWith ( "Y250." ) ) )
                            retVal |= DiscoveryStatus.AddressFound;
                        if ( ( lines as IEnumerable<String> ).Any ( line => line.StartsWith ( "PLCM44." ) ) )
                            retVal |= DiscoveryStatus.VersionFound;
                        }
                    }
                }
            catch ( Exception )
                {
                retVal |= DiscoveryStatus.ExceptionThrown;
                }
            return retVal;
            }

        // ------------------ Функция проверки: возможно ли обнаружить плату на порту? ------------------
        [MethodImpl(MethodImplOptions.NoInlining)] static Boolean CanAccessToPort ( Object p, out DiscoveryStatus status )
            {
            // Echo test: writes "$$$" at 19200 baud and returns true only when exactly those three
            // characters are read back; status then holds just IdentificationSuccess, replacing
            // any flag set before.
            Boolean retVal = false;
            SerialPort port = null;
            RequestError err = RequestError.Ok;
            status = 0;

            // ------------------ Попытка открытия порта ------------------
            try
                {
                port = OpenPort ( p as String, 19200, out err );
                // A busy port returns false at once with AccessToPortDenied; the finally block
                // still passes port to ClosePort.
                if ( err == RequestError.Busy )
                    {
                    status |= DiscoveryStatus.AccessToPortDenied;
                    return retVal;
                    }

                // ---------------- Отправка запроса ----------------
                WriteToPort ( port, @"$$$", out err );
                // A failed write only records AccessToPortDenied; the wait and the read still
                // happen.
                if ( err != RequestError.Ok )
                    status |= DiscoveryStatus.AccessToPortDenied;
                // Подождём немного, чтобы ответ успел прийти
                Thread.Sleep ( 150 );
                // ---------------- Приём ответа на запрос ----------------
                var rdbuf = ReadCharsFromPort ( port, 500, out err );
                // Проверить, нормально ли принялись данные
                if ( err == RequestError.Ok )
                    {
                    // A null or empty buffer counts as PortWriteReadError, while any text other
                    // than the exact echo is UnknownDeviceResponse.
                    if ( rdbuf != null && rdbuf.Length > 0 )
                        {
                        if ( new String ( rdbuf ).Equals ( @"$$$" ) )
                            {
                            // -------------------- Ответ от ПЛИС получен ---------
                            retVal = true;
                            status = DiscoveryStatus.IdentificationSuccess;
                            }
                        else status |= DiscoveryStatus.UnknownDeviceResponse;
                        }
                    else status |= DiscoveryStatus.PortWriteReadError;
                    }
                else
                    // ---------------- Произошла ошибка приёма (или таймаут) ----------------
                    status |= DiscoveryStatus.PortWriteReadError;
                }
            catch ( Exception )
                {
                // An exception keeps only the flags set so far and the method returns false;
                // ExceptionThrown is not added to status.
                err = RequestError.ExceptionThrown;
                }
            finally
                {
                ClosePort ( port );
                }
            return retVal;
            }

        // ---------------- Получение строк информации об устройстве ----------------
        [MethodImpl(MethodImplOptions.NoInlining)] static DiscoveryStatus GetModelString ( Object p )
            {
            // Sends "vid" through SyncASCIIRequest at 19200 baud; the only outcomes are
            // NoResponseToVid, or a zero status with responseLines filled from the reply.
            DiscoveryStatus retVal = 0;
            RequestError err = RequestError.Ok;
            // ------------------ Запрашиваем идентификатор ПЛИС ------------------
            String rdbuf = SyncASCIIRequest ( p as String, 19200, 500, @"vid", out err );
            if ( err == RequestError.Ok )
                {
                // Example: a reply "A\r\nB\n\n" becomes {"A","B"}, since RemoveEmptyEntries drops
                // the empty pieces between separators.
                if ( !String.IsNullOrEmpty ( rdbuf ) )
                    {
                    // Распределим ответ по строкам. Разделителем является "\r\n" или "\n".
                    responseLines = rdbuf.Split ( new String[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries );
                    }
                else retVal |= DiscoveryStatus.NoResponseToVid;
                }
            else
                // ---------------- Ошибка при запросе ----------------
                retVal |= DiscoveryStatus.NoResponseToVid;
            return retVal;
            }

        #endregion
        #region --   СЕРВИСНЫЕ ФУНКИИ   --

        // ------------------ Выделение адреса устройства из строк ответа ------------------
        [MethodImpl(MethodImplOptions.NoInlining)] static UInt32 GetAddr ( Object lines, ref DiscoveryStatus status )
            {
            // Called only after AddressFound was set, so a line holding "Y250." exists and First
            // does not throw; the text after its first five characters, with spaces removed, is
            // converted by StringToByteArray.
            UInt32 retVal = 0;
            byte[] retBytes = new Byte[0];
            if ( lines != null && ( (Array)lines ).Length > 0 )
                {
                String addrStr = ( lines as IEnumerable<String> ).First ( line => line.Contains ( "Y250." ) ).Substring ( "Y250.".Length ).Replace ( @" ", String.Empty );
                if ( addrStr != null && addrStr.Length > 0 )
                    {
                    retBytes = StringToByteArray ( addrStr );
                    // Reversing before ToUInt32 makes the first parsed byte the most significant
                    // on a little-endian machine: {0x05,0x00,0x00,0x01} gives 0x05000001, and
                    // Search reads that first byte back as the device type.
                    Array.Reverse ( retBytes );
                    // Any byte count other than four, and an empty address text, clear
                    // AddressFound and return 0.
                    if ( retBytes.Length == 4 )
                        {
                        status |= DiscoveryStatus.AddressFound;
                        return BitConverter.ToUInt32 ( retBytes, 0 );
                        }
                    }
                }
            status &= ~DiscoveryStatus.AddressFound;
            return retVal;
            }

        // ---------------- Выделение версии прошивки из строк ответа ----------------
        [MethodImpl(MethodImplOptions.NoInlining)] static FlashVer getFlashVer ( Object lines, ref DiscoveryStatus status )
            {
            // Like GetAddr, relies on a "PLCM44." line existing; the text after its first seven
            // characters, with spaces removed, goes to the FlashVer string constructor, so
            // "PLCM44.1 2" gives "12".
            FlashVer retVal = new FlashVer ( 0 );
            if ( lines != null && ( (Array)lines ).Length > 0 )
                {
                String verdig = ( lines as IEnumerable<String> ).First ( line => line.Contains ( "PLCM44." ) ).Substring ( "PLCM44.".Length ).Replace ( @" ", String.Empty );
                if ( verdig != null && verdig.Length > 0 )
                    {
                    // On success status is assigned, not combined, so it holds only VersionFound
                    // and VersionParsed and any AddressFound set earlier is gone; Search does not
                    // read status after this call.
                    status = DiscoveryStatus.VersionFound | DiscoveryStatus.VersionParsed;
                    return new FlashVer ( verdig );
                    }
                }
            // Without a version text only VersionFound is cleared, as GetAddr does for the address.
            status &= ~DiscoveryStatus.VersionFound;
            return retVal;
            }

        #endregion
        }

    #endregion
    }
