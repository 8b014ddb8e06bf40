namespace PldConfigurator.Core.Transport.Receiving
{
    /// <summary>Parse state of one pending read of the text link.</summary>
    internal sealed class ReceiveState
    {
        public enum Stage { Header, Body, Unsupported }

        public object Port;
        public byte[] Buffer = new byte[116];
        public System.IO.MemoryStream Packet = new System.IO.MemoryStream();
        public Stage CurrentStage;
        public bool LengthKnown;
        public int ExpectedLength;
    }
}
