namespace ZennoRix.Flashers.Faults
{
    /// <summary>
    /// The bootloader answered with the Fault phase.
    /// </summary>
    public class FlasherFaultException : FlasherException
    {
        public FlasherFaultException() : base("Device reported a fault")
        {
        }
    }
}
