using System;
using System.Threading;
using ZennoRix.Devices;

namespace PldDevice
{
    /// <summary>
    /// Runs one stand-in device until killed:
    /// PldDevice &lt;DevTypes name&gt; &lt;serial, hex&gt; &lt;version, e.g. 1.2.3&gt; [Drive|Bootloader|Text|Plc]
    /// and prints the port name it answers on.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var type = (DevTypes)Enum.Parse(typeof(DevTypes), args[0]);
            var device = new StandInDevice(type, Convert.ToUInt32(args[1], 16), new ZennoRix.Tools.FlashVer(args[2]).VerInt);
            if (args.Length > 3)
                device.Mode = (StandInDevice.DeviceMode)Enum.Parse(typeof(StandInDevice.DeviceMode), args[3]);
            Console.WriteLine(device.PortName);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
