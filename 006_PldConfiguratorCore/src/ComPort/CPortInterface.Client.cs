namespace PldConfigurator.Core.ComPort
{
    using PldConfigurator.Core.Constants;
    using PldConfigurator.Core.Interfaces;
    using ZennoRix.Devices;

    /// <summary>
    /// CPortInterface as the binary ICommunicationClient, and its framing values: a frame starts with
    /// the command header (the 4-byte preamble of ZennoRix DiscoveryUART) and one length byte.
    /// </summary>
    internal partial class CPortInterface
    {
        static CPortInterface()
        {
            SyncMarker = PldConstants.GetCommandPackageHeader;
            SyncMarkerLength = 4;
            HeaderLength = 1;
        }

        public ConnectionResult Connect(DevDescr descriptor) => (ConnectionResult)Open(descriptor);
        public void Disconnect(DevDescr descriptor) => Close(descriptor);
        public void Send(string text) => Write(text);
        public void Send(byte[] data) => Write(data);
        public void StartReceiving(IDeviceDataSink sink) => AttachDataSink(sink);
        public void StopReceiving() => DetachDataSink();

        // Obfuscator hook with no behaviour.
        internal static void InvokeBaseConstructor(object d) { }
    }
}
