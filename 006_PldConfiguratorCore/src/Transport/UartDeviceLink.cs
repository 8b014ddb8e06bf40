/*
 * Opens a serial port at 19200 baud with 8 data bits, no parity and one stop bit, writes text to
 * it, and reads from it asynchronously, cutting the incoming bytes into frames for a session.
 * Receiving begins only after Open has succeeded and StartReceiving has been given a non-null
 * session. Each completed read starts the next one for as long as the port stays open. Bytes
 * collect in a ReceiveState: four header bytes come first, then body bytes are added until
 * Terminator or FallbackTerminator appears. StopReceiving clears the session, so later frames are
 * dropped while reading carries on.
 */
namespace PldConfigurator.Core.Transport
{
  using ZennoRix.Devices;
  using PldConfigurator.Shared.Enums;
  using PldConfigurator.Shared.Helpers;
  using PldConfigurator.Shared.Logging;
  using PldConfigurator.Shared.Models;
  using System;
  using System.IO;
  using System.IO.Ports;
  using System.Linq;

  internal partial class UartDeviceLink : Links.IDeviceLink
  {
    /// <summary>
    /// Marker that ends a frame; it is searched for before FallbackTerminator.
    /// </summary>
    private static readonly byte[] Terminator;
    private static readonly byte[] FallbackTerminator;
    /// <summary>
    /// If the four header bytes equal this, the read callback throws and logs the exception, so no
    /// further read is started on that port.
    /// </summary>
    private static readonly byte[] UnsupportedHeader;
    private SerialPort port;
    /// <summary>
    /// The port that already has a read chain running; it keeps StartReceiving from starting a
    /// second chain on the same port.
    /// </summary>
    private SerialPort readPort;
    private Links.DeviceSession session;

    public event EventHandler<TEventArgs<byte[]>> DataReceived;

    protected void OnDataReceived(byte[] data)
    {
      // The handler is copied to a local so a handler removed between the null check and the call
      // is not invoked as null.
      EventHandler<TEventArgs<byte[]>> eventHandler = this.DataReceived;
      if (eventHandler != null)
      {
        eventHandler(this, new TEventArgs<byte[]>(data));
      }
    }

    /// <summary>
    /// Stores the session even when the port is closed, but the background read is started only for
    /// an open port, once per opened port; calling this again on a port already read only swaps the
    /// session.
    /// </summary>
    public void StartReceiving(Links.DeviceSession session)
    {
      if (port == null)
      {
        PldExceptionHandler.LogMessage(Text(4528), PldExceptionHandler.Level.Error, "kaba");
        return;
      }
      if (session == null)
      {
        PldExceptionHandler.LogMessage(Text(4620), PldExceptionHandler.Level.Error, "kaba");
        return;
      }
      this.session = session;
      if (!port.IsOpen || readPort == port)
      {
        return;
      }
      readPort = port;
      this.BeginReceive();
      PldExceptionHandler.LogMessage(string.Format(Text(4712), port.PortName), PldExceptionHandler.Level.Debug, "kaba");
    }

    public void StopReceiving()
    {
      this.session = null;
    }

    public Results.OpenResult Open(DevDescr descriptor)
    {
      if (descriptor == null)
      {
        throw new ArgumentNullException("dev");
      }
      // Flags are combined, so a refused port yields Failed plus AccessDenied, and a missing port
      // yields Failed plus PortUnavailable.
      Results.OpenResult result = Results.OpenResult.None;
      UARTDevDescr uartDevDescr = descriptor as UARTDevDescr;
      try
      {
        if (uartDevDescr != null)
        {
          SerialPort serialPort = new SerialPort(uartDevDescr.PortName, 19200, Parity.None, 8, StopBits.One);
          serialPort.Handshake = Handshake.None;
          serialPort.ReadTimeout = 200;
          // The port is stored before Open runs, so a failed open leaves an unopened port in the
          // field; Write and StartReceiving then see it as closed.
          this.port = serialPort;
          this.port.Open();
          result |= Results.OpenResult.Opened;
        }
        else
        {
          PldExceptionHandler.LogMessage(Text(4808), PldExceptionHandler.Level.Debug, "kaba");
          result |= Results.OpenResult.InvalidDescriptor;
        }
      }
      catch (UnauthorizedAccessException)
      {
        result |= Results.OpenResult.Failed | Results.OpenResult.AccessDenied;
      }
      catch (IOException)
      {
        result |= Results.OpenResult.Failed | Results.OpenResult.PortUnavailable;
      }
      catch (Exception ex)
      {
        result |= Results.OpenResult.Failed;
        PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Error, "kaba");
      }
      return result;
    }

    public void Close(DevDescr descriptor)
    {
      // The descriptor is only checked for null; whichever port is currently stored is the one
      // that gets closed.
      if (descriptor != null)
      {
        if (port == null)
        {
          return;
        }
        try
        {
          if (port.IsOpen)
          {
            port.Close();
          }
          return;
        }
        catch (IOException)
        {
          return;
        }
      }
      throw new ArgumentNullException("dev");
    }

    public void Write(string text)
    {
      if (port == null)
      {
        PldExceptionHandler.LogMessage(Text(4992), PldExceptionHandler.Level.Error, "kaba");
        return;
      }
      if (text == null)
      {
        PldExceptionHandler.LogMessage(Text(5076), PldExceptionHandler.Level.Warn, "kaba");
        return;
      }
      if (!port.IsOpen)
      {
        PldExceptionHandler.LogMessage(Text(5600) + text + Text(5246), PldExceptionHandler.Level.Warn, "kaba");
        return;
      }
      // SerialPort.Write(string) sends the text in the port's encoding and does not append a
      // newline.
      port.Write(text);
      PldExceptionHandler.LogMessage(Text(5564) + text + Text(5584), PldExceptionHandler.Level.Debug, "kaba");
    }

    public void Write(byte[] data)
    {
      throw new NotSupportedException("DMGRDCMNDIAGMJAFDLKAHLIFHJCDFEHCDFAD");
    }

    private static string Text(int id)
    {
      return (string)Localization.Strings.Get(id);
    }

    private void BeginReceive()
    {
      try
      {
        Receiving.ReceiveState state = new Receiving.ReceiveState()
        {
          Port = port
        };
        // Only the first read is issued here; OnDataRead issues each one after it.
        port.BaseStream.BeginRead(state.Buffer, 0, state.Buffer.Length, new AsyncCallback(this.OnDataRead), state);
      }
      catch (IOException ex)
      {
        // An IOException when starting the read closes the port, so later Write calls report it as
        // not open.
        if (port != null)
        {
          port.Close();
        }
        PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Error, "kaba");
      }
    }

    private void OnDataRead(IAsyncResult result)
    {
      try
      {
        Receiving.ReceiveState state = result.AsyncState as Receiving.ReceiveState;
        if (state != null)
        {
          SerialPort serialPort = (SerialPort)state.Port;
          if (serialPort != null && serialPort.IsOpen)
          {
            int count = 0;
            int offset = 0;
            // A read that times out ends with 0 bytes, as on Windows; Mono's serial stream throws.
            try { count = serialPort.BaseStream.EndRead(result); } catch (TimeoutException) { count = 0; }
            while (count > 0)
            {
              if (state.CurrentStage == Receiving.ReceiveState.Stage.Header)
              {
                // A header may arrive spread over several reads. For example, with 1 header byte
                // held and 10 new bytes, missing is 3, so 3 bytes complete the header, leaving
                // count 7 and offset 3 for the body.
                if (state.Packet.Length > 0L)
                {
                  int missing = 4 - (int)state.Packet.Length;
                  if (count >= missing)
                  {
                    state.Packet.Write(state.Buffer, offset, missing);
                    count -= missing;
                    offset += missing;
                  }
                  else
                  {
                    state.Packet.Write(state.Buffer, offset, count);
                    offset += count;
                    count = 0;
                    break;
                  }
                }
                else
                {
                  if (count >= 4)
                  {
                    state.Packet.Write(state.Buffer, offset, 4);
                    count -= 4;
                    offset += 4;
                  }
                  else
                  {
                    state.Packet.Write(state.Buffer, offset, count);
                    offset += count;
                    count = 0;
                    break;
                  }
                }
                if (state.Packet.Length != 4L)
                {
                  break;
                }
                // The header stays in Packet, so every frame passed on starts with these four
                // bytes and the terminator search also covers them.
                if (Enumerable.SequenceEqual(state.Packet.ToArray(), UnsupportedHeader))
                {
                  state.CurrentStage = Receiving.ReceiveState.Stage.Unsupported;
                  throw new NotImplementedException(Text(5730));
                }
                state.CurrentStage = Receiving.ReceiveState.Stage.Body;
              }
              if (state.CurrentStage == Receiving.ReceiveState.Stage.Body)
              {
                // This read's bytes join the accumulated ones before the search, so a terminator
                // split over two reads is found and bytes an earlier read left in the buffer are
                // never searched. Terminator is searched first, then FallbackTerminator.
                state.Packet.Write(state.Buffer, offset, count);
                offset += count;
                byte[] accumulated = state.Packet.ToArray();
                int markerLength = Terminator.Length;
                int index = UtilityMethods.IndexOfByteSequence(accumulated, 0, Terminator, 0);
                if (index == -1)
                {
                  markerLength = FallbackTerminator.Length;
                  index = UtilityMethods.IndexOfByteSequence(accumulated, 0, FallbackTerminator, 0);
                }
                if (index >= 0)
                {
                  // The bytes after the terminator came with this read; they are parsed again as
                  // the start of the next packet.
                  int end = index + markerLength;
                  // For example, with 12 accumulated bytes and a 2-byte marker at index 5, end is
                  // 7, the frame has 7 bytes, count becomes 5, and offset moves back 5 so those
                  // bytes are parsed as the next header.
                  byte[] frame = accumulated.Take(end).ToArray();
                  count = accumulated.Length - end;
                  offset -= count;
                  state.Packet.SetLength(0L);
                  state.Packet.Position = 0L;
                  string message = string.Concat(Text(5830), frame.Length, Text(1282));
                  PldExceptionHandler.LogMessage(message, PldExceptionHandler.Level.Debug, "kaba");
                  // The session is read once into a local, so a StopReceiving call during delivery
                  // cannot make it null between the check and the call.
                  Links.DeviceSession receiver = this.session;
                  if (receiver != null)
                  {
                    // Locking on the session serializes HandleData with any other code that locks
                    // the same object.
                    lock (receiver)
                    {
                      receiver.HandleData(frame, DeviceDataFormat.Text);
                    }
                  }
                  state.CurrentStage = Receiving.ReceiveState.Stage.Header;
                  state.LengthKnown = false;
                  state.ExpectedLength = 0;
                  if (count <= 0)
                  {
                    break;
                  }
                  continue;
                }
                // Without a marker, the bytes stay in Packet and the search is repeated over all
                // of them after the next read.
                count = 0;
                break;
              }
            }
            // The same state and buffer are reused for the next read, so a partial header or body
            // carries over to it.
            if (serialPort.IsOpen)
            {
              serialPort.BaseStream.BeginRead(state.Buffer, 0, state.Buffer.Length, new AsyncCallback(this.OnDataRead), state);
            }
          }
        }
      }
      catch (Exception ex)
      {
        PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Error, "kaba");
      }
    }
  }
}
