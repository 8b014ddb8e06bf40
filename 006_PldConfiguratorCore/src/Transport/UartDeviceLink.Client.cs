namespace PldConfigurator.Core.Transport
{
  using System.Text;
  using PldConfigurator.Core.Interfaces;
  using ZennoRix.Devices;

  /// <summary>
  /// UartDeviceLink as the text ICommunicationClient, and its framing values: a console line ends
  /// with CR LF (Terminator); LF CR, the reversed line end some consoles send, is the fallback
  /// (FallbackTerminator, searched only when no CR LF is found). A reply starting with the binary
  /// frame preamble comes from a device in binary mode (UnsupportedHeader).
  /// </summary>
  internal partial class UartDeviceLink
  {
    static UartDeviceLink()
    {
      Terminator = Encoding.ASCII.GetBytes("\r\n");
      FallbackTerminator = Encoding.ASCII.GetBytes("\n\r");
      UnsupportedHeader = DiscoveryUART.FramePreamble;
    }

    public ConnectionResult Connect(DevDescr descriptor) => (ConnectionResult)Open(descriptor);
    public void Disconnect(DevDescr descriptor) => Close(descriptor);
    public void Send(string text) => Write(text);
    public void Send(byte[] data) => Write(data);
    public void StartReceiving(IDeviceDataSink sink) => StartReceiving(new Links.DeviceSession(sink));
  }
}

namespace PldConfigurator.Core.Transport.Localization
{
  // The string table is hidden: this stand-in returns string.Empty.
  internal static class Strings { internal static object Get(int id) => string.Empty; }
}
