namespace ZennoRix.Communication
{
    /// <summary>
    /// Checks and frames packets on a link: prepare gives the bytes to send, parse the payload of a
    /// received packet or null to reject it.
    /// </summary>
    public interface IPacketChecker
    {
        byte[] prepare(byte[] packet);
        byte[] parse(byte[] packet);
    }

    /// <summary>
    /// The byte link every Comm* class offers (open differs per link, so it is not here).
    /// </summary>
    public interface ICommunicator
    {
        void close();
        void flush();
        void send(byte[] a_packet);
        byte[] read();
        void set_read_timeout(int a_to_ms);
        void set_write_timeout(int a_to_ms);
        void set_pack_checker(IPacketChecker a_checker);
        byte[] send_and_read(byte[] a_packet);
    }
}
