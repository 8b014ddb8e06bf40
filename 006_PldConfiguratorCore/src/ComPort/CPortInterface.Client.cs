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

        public ConnectionResult Connect(DevDescr d) => (ConnectionResult)Open(d);
        public void Disconnect(DevDescr d) => Close(d);
        public void Send(string d) => Write(d);
        public void Send(byte[] d) => Write(d);
        public void StartReceiving(IDeviceDataSink sink) => AttachDataSink(sink);
        public void StopReceiving() => DetachDataSink();

        // Obfuscator hook with no behaviour.
        internal static void InvokeBaseConstructor(object d) { }
    }
}
