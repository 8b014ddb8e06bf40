// Example for the ZennoRix library: lists the serial ports, finds the drive that waits in bootloader
// mode on one of them, and writes a firmware image into it through FlasherFactory while
// FlashProgressForm shows the progress. Usage: FlashExample.exe [image file] (default: a 3000-byte
// test pattern). examples/run.sh runs it against the stand-in drive.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZennoRix.Devices;
using ZennoRix.Flashers;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string[] ports = DiscoveryUartV2.GetAvailableSerialPorts();
        Console.WriteLine("Serial ports: " + string.Join(", ", ports));

        UARTDevDescr drive = ports.Select(port => DiscoveryUART.Search(DevFamily.Any, port)).FirstOrDefault(d => d != null && d.BLMode);
        if (drive == null)
        {
            Console.WriteLine("No drive in bootloader mode.");
            return 1;
        }
        Console.WriteLine("Drive in bootloader mode on " + drive.PortName + ": " + drive.FullDescription);

        byte[] image = args.Length > 0 ? File.ReadAllBytes(args[0]) : Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        IFlasher flasher = new FlasherFactory().CreateFlasher(drive);
        bool flashed = false;
        flasher.OnCompeleted += (device, success, error) =>
        {
            flashed = success;
            Console.WriteLine(success ? "Flashed " + image.Length + " bytes." : "Flashing failed: " + error);
        };
        var form = new FlashProgressForm();
        form.Shown += (s, e) => form.Reprogram(flasher, image);
        Application.Run(form);
        return flashed ? 0 : 1;
    }
}
