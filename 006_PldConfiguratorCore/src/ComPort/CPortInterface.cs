/*
 * Drives a serial port for a UART device: Open creates and opens a SerialPort at 921600 baud,
 * Write sends raw bytes, and AttachDataSink starts an asynchronous read chain that cuts the
 * incoming bytes into frames and hands each one to the attached IDeviceDataSink as Hex0X data.
 * Each read completion runs OnReadCompleted under a lock on its ReadState, which carries the parse
 * stage, partial marker or frame bytes and the last unmatched window across reads, and then issues
 * the next read, so one chain lives until the port closes or an exception ends it. A frame starts
 * with SyncMarker, followed by a header whose first byte gives the frame length counted from the
 * header on. The port field is shared by Open, Write, Close and AttachDataSink, while sink calls
 * from all instances are serialized on one static lock.
 */
namespace PldConfigurator.Core.ComPort
{
    using PldConfigurator.Core.ComPort.Parsing;
    using PldConfigurator.Core.Enums;
    using PldConfigurator.Core.Interfaces;
    using ZennoRix.Devices;
    using PldConfigurator.Shared.Enums;
    using PldConfigurator.Shared.Helpers;
    using PldConfigurator.Shared.Logging;
    using PldConfigurator.Shared.Models;
    using System;
    using System.IO;
    using System.IO.Ports;
    using System.Runtime.CompilerServices;
    using System.Threading;

    internal partial class CPortInterface : IPortInterface
    {
        /// <summary>
        /// Source name passed with each log entry from this instance; the constructor sets it from
        /// the string table.
        /// </summary>
        private readonly object logSource;
        /// <summary>
        /// Byte sequence that starts a frame; OnReadCompleted compares windows of SyncMarkerLength
        /// bytes against it and also searches for it across two neighbouring windows.
        /// </summary>
        private static readonly byte[] SyncMarker;
        /// <summary>
        /// Width of each window the sync search takes from the input; a partial window is kept in
        /// FrameStream until it is full.
        /// </summary>
        private static readonly int SyncMarkerLength;
        /// <summary>
        /// Number of header bytes after the marker; the first of them is the frame length, and a
        /// read with fewer bytes left after a match waits for the next read.
        /// </summary>
        private static readonly byte HeaderLength;
        /// <summary>
        /// Set by Open before SerialPort.Open is called, so after a failed open it is non-null but
        /// closed.
        /// </summary>
        private SerialPort port;
        /// <summary>
        /// Target for finished frames; OnReadCompleted copies it to a local before use, so
        /// DetachDataSink may clear it at any time.
        /// </summary>
        private IDeviceDataSink dataSink;
        /// <summary>
        /// Result of the latest marker check; it lives on the instance, not in ReadState, and is
        /// set afresh for each window.
        /// </summary>
        private bool syncFound;
        /// <summary>
        /// Port that already has a read chain; AttachDataSink compares it with port so it does not
        /// start a second chain on the same SerialPort object.
        /// </summary>
        private SerialPort readPort;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Static, so ProcessData calls from every CPortInterface instance run one at a time.
        /// </summary>
        private static readonly object SinkLock = new object();

        /// <summary>
        /// Raised through OnDataReceived, which wraps the bytes in TEventArgs with this instance as
        /// sender.
        /// </summary>
        public event EventHandler<TEventArgs<byte[]>> DataReceived;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnDataReceived(byte[] data)
        {
            // With no subscriber the call does nothing.
            if (this.DataReceived != null)
            {
                this.DataReceived(this, new TEventArgs<byte[]>(data));
            }
        }

        /// <summary>
        /// Receiving starts only here, and only if the port is already open. Open does not start a
        /// read, so a sink attached before Open does not start receiving; attaching again after
        /// Open is needed. Attaching again to a port that is already read only swaps the sink.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttachDataSink(IDeviceDataSink sink)
        {
            // port is null only before the first Open; in that case the sink is not stored either.
            if (this.port == null)
            {
                LogMessage(GetString(4528), PldExceptionHandler.Level.Error, this.logSource);
                return;
            }
            if (sink == null)
            {
                // A null sink is logged and ignored; DetachDataSink is the way to clear the sink.
                LogMessage(GetString(4620), PldExceptionHandler.Level.Error, this.logSource);
                return;
            }
            this.dataSink = sink;
            // Each Open makes a new SerialPort object, so after reopening readPort no longer
            // matches and a new chain starts here.
            if (IsPortOpen(this.port) && this.readPort != this.port)
            {
                // Set before the read starts and left set even if BeginReceive fails and closes
                // the port.
                this.readPort = this.port;
                this.BeginReceive();
                LogMessage(FormatString(GetString(4712), GetPortName(this.port)), PldExceptionHandler.Level.Debug, this.logSource);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DetachDataSink()
        {
            // Only the reference is cleared; the read chain keeps running and parsed frames are
            // dropped until a sink is attached again.
            this.dataSink = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PortStatus Open(DevDescr descriptor)
        {
            PortStatus status = new PortStatus();
            UARTDevDescr descr = descriptor as UARTDevDescr;
            // descriptor is checked after the cast. A non-UART descriptor is not an error; it only sets
            // Unsupported.
            if (descriptor == null)
            {
                // Thrown before the try block, so the caller gets the exception instead of a
                // PortStatus flag.
                throw new ArgumentNullException((string) GetString(3504));
            }
            try
            {
                if (descr != null)
                {
                    // Fixed line settings: 921600 baud, no parity, 8 data bits, one stop bit, no
                    // flow control; a read times out after 50 ms and a write after 1000 ms.
                    this.port = new SerialPort(descr.PortName, 921600, Parity.None, 8, StopBits.One) {
                        Handshake = Handshake.None,
                        ReadTimeout = 50,
                        WriteTimeout = 1000,
                        ReadBufferSize = 116
                    };
                    // Failures here are mapped to status flags by the catch blocks below rather
                    // than thrown.
                    this.port.Open();
                    status |= PortStatus.Open;
                }
                else
                {
                    LogMessage(GetString(4808), PldExceptionHandler.Level.Debug, this.logSource);
                    status |= PortStatus.Unsupported;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access to the port was denied, reported as Error together with InUse.
                status |= PortStatus.Error | PortStatus.InUse;
            }
            catch (IOException)
            {
                // An I/O failure on opening is reported as Error together with Invalid.
                status |= PortStatus.Error | PortStatus.Invalid;
            }
            catch (Exception exception)
            {
                // Any other failure sets only Error and is logged; the two cases above are not
                // logged.
                status |= PortStatus.Error;
                LogException(exception, PldExceptionHandler.Level.Error, this.logSource);
            }
            // Flags are combined, so callers test bits; a busy port, for example, gives Error and
            // InUse at once.
            return status;
        }

        /// <summary>
        /// descriptor is ignored, and IOException on close is swallowed, so Close can be called more than
        /// once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close(DevDescr descriptor)
        {
            // Before the first Open there is nothing to close.
            if (this.port != null)
            {
                try
                {
                    // Once the port is closed, the pending read callback returns without starting
                    // another read, which ends the chain; readPort and dataSink are left as they
                    // are.
                    if (IsPortOpen(this.port))
                    {
                        ClosePort(this.port);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(string text)
        {
            // Text is never sent; callers encode it themselves and use the byte array overload.
            throw new NotSupportedException((string) GetString(4896));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Write(byte[] data)
        {
            // Checks run in this order: no port, null data, closed port; each one logs and then
            // throws.
            if (this.port == null)
            {
                LogMessage(GetString(4992), PldExceptionHandler.Level.Error, this.logSource);
                // An IOException, the same type a failed write gives, so callers can handle a
                // missing port like an I/O fault.
                throw new IOException((string) GetString(4992));
            }
            if (data == null)
            {
                LogMessage(GetString(5076), PldExceptionHandler.Level.Warn, this.logSource);
                throw new ArgumentNullException((string) GetString(5160));
            }
            if (!IsPortOpen(this.port))
            {
                // The warning includes how many bytes were refused.
                LogMessage(Concat(GetString(5198), data.Length, GetString(5246)), PldExceptionHandler.Level.Warn, this.logSource);
                throw new IOException((string) GetString(5288));
            }
            try
            {
                // Synchronous write of the whole array; it can block up to the 1000 ms
                // WriteTimeout set in Open.
                WritePort(this.port, data, 0, data.Length);
                LogMessage(Concat(data.Length, GetString(5172)), PldExceptionHandler.Level.Trace, this.logSource);
            }
            catch (IOException exception)
            {
                // Only IOException is logged and rethrown here; other exceptions from the write
                // reach the caller unlogged.
                LogException(exception, PldExceptionHandler.Level.Error, this.logSource);
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginReceive()
        {
            try
            {
                // Reads always fill state.Buffer from index 0 for its full length; OnReadCompleted
                // reuses this buffer and state for each following read.
                ReadState state = new ReadState {
                    Port = this.port
                };
                // Each BeginReceive makes a fresh ReadState, so the parse stage starts at
                // WaitingForSync. AttachDataSink calls it once per opened port, so one parse chain
                // reads each port.
                BeginRead(GetBaseStream(this.port), state.Buffer, 0, state.Buffer.Length, new AsyncCallback(this.OnReadCompleted), state);
            }
            catch (IOException exception)
            {
                // A failed first read closes the port, so Write then throws and AttachDataSink
                // starts no chain until the port is opened again.
                if (this.port != null)
                {
                    ClosePort(this.port);
                }
                LogException(exception, PldExceptionHandler.Level.Error, this.logSource);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnReadCompleted(IAsyncResult result)
        {
            // A result whose state is not a ReadState ends the chain, as no further read is
            // issued.
            ReadState state = GetAsyncState(result) as ReadState;
            if (state == null)
            {
                return;
            }
            // Only one callback at a time can change this ReadState's parse fields and buffers.
            lock (state)
            {
                try
                {
                    // After Close the callback stops here without reading or starting another
                    // read.
                    if (!IsPortOpen(state.Port))
                    {
                        return;
                    }
                    // A timeout gives 0, which skips parsing and goes straight to the next read.
                    int count = EndRead(GetBaseStream(state.Port), result);
                    FlushStream(GetBaseStream(state.Port));
                    // offset is the next unparsed byte in state.Buffer and count the bytes left
                    // after it; every step below moves them together.
                    int offset = 0;
                    while (count > 0)
                    {
                        // The sync branch also runs in ReadingFrame while no header is stored, so
                        // a marker matched in an earlier read whose header did not fit is compared
                        // again here before the header is taken.
                        if (state.Stage == ReadState.ParseStage.WaitingForSync || (state.Stage == ReadState.ParseStage.ReadingFrame && !state.HeaderReceived))
                        {
                            // A window left partly filled by the previous read is completed first;
                            // with a window of 4 and 1 byte stored, 3 bytes are taken if the read
                            // has them, otherwise all are stored and the loop waits for the next
                            // read.
                            if (GetLength(state.FrameStream) > 0L)
                            {
                                int length = SyncMarkerLength - ((int) GetLength(state.FrameStream));
                                if (count >= length)
                                {
                                    WriteStream(state.FrameStream, state.Buffer, offset, length);
                                    count -= length;
                                    offset += length;
                                }
                                else
                                {
                                    WriteStream(state.FrameStream, state.Buffer, offset, count);
                                    offset += count;
                                    count = 0;
                                    break;
                                }
                            }
                            else if (count >= SyncMarkerLength)
                            {
                                // With nothing stored, a whole window is taken at once; fewer
                                // bytes are stored as a partial window.
                                WriteStream(state.FrameStream, state.Buffer, offset, SyncMarkerLength);
                                count -= SyncMarkerLength;
                                offset += SyncMarkerLength;
                            }
                            else
                            {
                                WriteStream(state.FrameStream, state.Buffer, offset, count);
                                offset += count;
                                count = 0;
                                break;
                            }
                            // The compare below needs exactly one full window.
                            if (GetLength(state.FrameStream) != SyncMarkerLength)
                            {
                                break;
                            }
                            this.syncFound = true;
                            // GetBuffer gives the stream's own array, which may be longer than its
                            // data; only the first SyncMarkerLength bytes are compared.
                            byte[] buffer = (byte[]) GetStreamBuffer(state.FrameStream);
                            for (int i = 0; i < SyncMarkerLength; i++)
                            {
                                if (buffer[i] != SyncMarker[i])
                                {
                                    this.syncFound = false;
                                    break;
                                }
                            }
                            // Tells whether the header still has to be read from state.Buffer;
                            // false when it already sits in FrameStream as carried bytes.
                            bool headerFromBuffer = true;
                            if (!this.syncFound)
                            {
                                // The previous unmatched window and this one side by side, so a
                                // marker that starts in one and ends in the next can be found.
                                byte[] joined = new byte[4 + SyncMarkerLength];
                                CopyArrayTo(state.SyncCarry, joined, 0);
                                CopyArray(buffer, 0, joined, SyncMarkerLength, SyncMarkerLength);
                                int markerIndex = IndexOfSequence(joined, 0, SyncMarker, 0);
                                // A match at index 0 would be the carried window itself, which
                                // already failed the compare, so only positive indexes are taken.
                                if (markerIndex > 0)
                                {
                                    // trailing counts the bytes of joined after the marker; they
                                    // belong to the header and frame and must be parsed again.
                                    // With a window of 4, joined holds 8 bytes, and a match at 3
                                    // gives trailing = 8 - (3 + 4) = 1.
                                    int trailing = joined.Length - (markerIndex + SyncMarkerLength);
                                    // The last offset bytes of joined came from state.Buffer in
                                    // this read; when trailing is larger, the extra bytes came
                                    // from the previous read and are gone from the buffer, so they
                                    // are kept in FrameStream and offset goes back to 0.
                                    if (trailing > offset)
                                    {
                                        SetPosition(state.FrameStream, 0L);
                                        SetLength(state.FrameStream, 0L);
                                        int carried = trailing - offset;
                                        WriteStream(state.FrameStream, joined, markerIndex + SyncMarkerLength, carried);
                                        offset -= trailing - carried;
                                        count += trailing - carried;
                                        headerFromBuffer = false;
                                    }
                                    else
                                    {
                                        // All trailing bytes are still in state.Buffer, so offset
                                        // is wound back to parse them again; in the example above,
                                        // offset 4 becomes 3 and count grows by 1.
                                        offset -= trailing;
                                        count += trailing;
                                    }
                                    // The carry is replaced so the marker just found is not
                                    // matched a second time.
                                    state.SyncCarry = new byte[4];
                                    this.syncFound = true;
                                }
                            }
                            if (this.syncFound)
                            {
                                state.Stage = ReadState.ParseStage.ReadingFrame;
                                // Too few bytes for the header: the loop stops, and because Stage
                                // is now ReadingFrame without a header, the marker check repeats
                                // on the next read.
                                if (count < HeaderLength)
                                {
                                    break;
                                }
                                if (headerFromBuffer)
                                {
                                    // The marker bytes are dropped here, so the frame handed to
                                    // the sink starts with the header.
                                    SetPosition(state.FrameStream, 0L);
                                    SetLength(state.FrameStream, 0L);
                                    // The length byte counts header and body together, since the
                                    // header is stored as the start of the frame and FrameStream
                                    // is compared with FrameLength below.
                                    state.FrameLength = state.Buffer[offset];
                                    WriteStream(state.FrameStream, state.Buffer, offset, HeaderLength);
                                    state.HeaderReceived = true;
                                    offset += HeaderLength;
                                    count -= HeaderLength;
                                }
                                else
                                {
                                    // The carried bytes begin right after the marker, so their
                                    // first byte is the length.
                                    state.FrameLength = ((byte[]) GetStreamBuffer(state.FrameStream))[0];
                                    state.HeaderReceived = true;
                                }
                            }
                            else
                            {
                                // The window becomes the next carry and the loop takes the
                                // following window; windows do not overlap, which is why the
                                // joined search above is needed.
                                CopyArray(buffer, 0, state.SyncCarry, 0, SyncMarkerLength);
                                SetPosition(state.FrameStream, 0L);
                                SetLength(state.FrameStream, 0L);
                                continue;
                            }
                        }
                        if (state.Stage == ReadState.ParseStage.ReadingFrame)
                        {
                            // The frame is finished only when stored bytes plus this read reach
                            // FrameLength; otherwise the else branch stores everything and the
                            // next read continues the frame.
                            if (state.HeaderReceived && ((GetLength(state.FrameStream) + count) >= state.FrameLength))
                            {
                                // A zero length header, or one shorter than the bytes already
                                // stored, is dropped and parsing goes back to sync.
                                if (state.FrameLength > 0 && state.FrameLength >= GetLength(state.FrameStream))
                                {
                                    // Example: FrameLength 10 with 3 header bytes stored and count
                                    // 20: 7 bytes are written, the frame is 10 bytes, and 13 bytes
                                    // go back to the sync branch.
                                    int remaining = state.FrameLength - ((int) GetLength(state.FrameStream));
                                    WriteStream(state.FrameStream, state.Buffer, offset, remaining);
                                    offset += remaining;
                                    count -= remaining;
                                    // ToArray copies the bytes, so the frame stays intact when the
                                    // stream is reset just below.
                                    byte[] frame = (byte[]) ToArray(state.FrameStream);
                                    LogMessage(Concat(GetString(5342), frame.Length, GetString(1282)), PldExceptionHandler.Level.Trace, this.logSource);
                                    SetPosition(state.FrameStream, 0L);
                                    SetLength(state.FrameStream, 0L);
                                    state.HeaderReceived = false;
                                    state.FrameLength = 0;
                                    state.Stage = ReadState.ParseStage.WaitingForSync;
                                    // Read once into a local, so a DetachDataSink on another
                                    // thread cannot clear it between the check and the call.
                                    IDeviceDataSink sink = this.dataSink;
                                    if (sink != null)
                                    {
                                        lock (SinkLock)
                                        {
                                            // The sink runs on the read callback thread, and the
                                            // next read starts only after it returns.
                                            ProcessData(sink, frame, DeviceDataFormat.Hex0X);
                                        }
                                    }
                                    // Leftover bytes loop back to look for the next marker.
                                    if (count <= 0)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    SetPosition(state.FrameStream, 0L);
                                    SetLength(state.FrameStream, 0L);
                                    state.HeaderReceived = false;
                                    state.FrameLength = 0;
                                    state.Stage = ReadState.ParseStage.WaitingForSync;
                                }
                            }
                            else
                            {
                                // Partial frame body: all remaining bytes are stored and the next
                                // read continues the frame.
                                WriteStream(state.FrameStream, state.Buffer, offset, count);
                                count = 0;
                                break;
                            }
                        }
                    }
                    // The next read reuses the same state, so the parse stage and partial bytes
                    // carry over to it.
                    BeginRead(GetBaseStream(state.Port), state.Buffer, 0, state.Buffer.Length, new AsyncCallback(this.OnReadCompleted), state);
                }
                catch (Exception exception)
                {
                    // Any failure in reading or parsing ends the chain: the error is logged and
                    // the port is closed.
                    LogException(exception, PldExceptionHandler.Level.Error, this.logSource);
                    // Close ignores its descriptor, so null is accepted.
                    this.Close(null);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CPortInterface()
        {
            InitializeRuntime();
            // This name is passed by every log call of this instance.
            this.logSource = GetString(5390);
            InvokeBaseConstructor(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsPortOpen(object d)
        {
            // The argument is cast without a check; anything other than a SerialPort throws
            // InvalidCastException.
            return ((SerialPort) d).IsOpen;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClosePort(object d)
        {
            ((SerialPort) d).Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetString(int d)
        {
            // Messages are looked up by numeric id in the string table; the ids are used as they
            // stand.
            return PldConfigurator.Core.Resources.StringTable.Get(d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LogMessage(object d, PldExceptionHandler.Level o, object source)
        {
            // Both message and source are cast to string; any other type throws.
            PldExceptionHandler.LogMessage((string) d, o, (string) source);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetPortName(object d)
        {
            return ((SerialPort) d).PortName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatString(object d, object o)
        {
            // Formats a message with one argument, used for the port name when a read chain
            // starts.
            return string.Format((string) d, o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetHandshake(object d, Handshake o)
        {
            ((SerialPort) d).Handshake = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetReadTimeout(object d, int o)
        {
            ((SerialPort) d).ReadTimeout = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetWriteTimeout(object d, int o)
        {
            ((SerialPort) d).WriteTimeout = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetReadBufferSize(object d, int o)
        {
            ((SerialPort) d).ReadBufferSize = o;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OpenPort(object d)
        {
            ((SerialPort) d).Open();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LogException(object d, PldExceptionHandler.Level o, object source)
        {
            PldExceptionHandler.LogException((Exception) d, o, (string) source);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WritePort(object d, object o, int offset, int count)
        {
            ((SerialPort) d).Write((byte[]) o, offset, count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object Concat(object d, object o)
        {
            // string.Concat turns each argument into text, with null giving empty text.
            return string.Concat(d, o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object Concat(object d, object o, object third)
        {
            return string.Concat(d, o, third);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetBaseStream(object d)
        {
            return ((SerialPort) d).BaseStream;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object BeginRead(object d, object o, int offset, int count, object callback, object state)
        {
            // The callback runs when bytes arrive or when the read timeout ends the read.
            return ((Stream) d).BeginRead((byte[]) o, offset, count, (AsyncCallback) callback, state);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetAsyncState(object d)
        {
            return ((IAsyncResult) d).AsyncState;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int EndRead(object d, object o)
        {
            // A read that times out ends with 0 bytes, as on Windows; Mono's serial stream throws.
            try { return ((Stream) d).EndRead((IAsyncResult) o); } catch (TimeoutException) { return 0; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void FlushStream(object d)
        {
            ((Stream) d).Flush();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long GetLength(object d)
        {
            return ((Stream) d).Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteStream(object d, object o, int offset, int count)
        {
            ((Stream) d).Write((byte[]) o, offset, count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetStreamBuffer(object d)
        {
            // The returned array is the stream's own buffer, not a copy, and may be longer than
            // Length.
            return ((MemoryStream) d).GetBuffer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CopyArrayTo(object d, object o, int index)
        {
            ((Array) d).CopyTo((Array) o, index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CopyArray(object d, int sourceIndex, object destination, int destinationIndex, int length)
        {
            // Used by the parser to place a window inside joined and to keep a window in
            // SyncCarry.
            Array.Copy((Array) d, sourceIndex, (Array) destination, destinationIndex, length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int IndexOfSequence(object d, int startIndex, object sequence, int sequenceStart)
        {
            // OnReadCompleted treats only results above 0 as a match.
            return UtilityMethods.IndexOfByteSequence((byte[]) d, startIndex, (byte[]) sequence, sequenceStart);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPosition(object d, long position)
        {
            ((Stream) d).Position = position;
        }

        /// <summary>
        /// Together with Position set to 0, a length of 0 empties a stream for reuse.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetLength(object d, long o)
        {
            ((Stream) d).SetLength(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ToArray(object d)
        {
            // Copies only the bytes up to Length, so the copy does not change when the stream is
            // reset.
            return ((MemoryStream) d).ToArray();
        }

        /// <summary>
        /// OnReadCompleted always passes frames in the Hex0X format.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ProcessData(object d, object o, DeviceDataFormat format)
        {
            ((IDeviceDataSink) d).ProcessData((byte[]) o, format);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ExitMonitor(object d)
        {
            Monitor.Exit(d);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void InitializeRuntime()
        {
            PldConfigurator.Core.Runtime.Bootstrap.Initialize();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void InitializeArray(object d, RuntimeFieldHandle o)
        {
            RuntimeHelpers.InitializeArray((Array) d, o);
        }
    }
}
