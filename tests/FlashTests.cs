/*
 * Drives firmware flashing over a pty-backed serial port against a device in bootloader mode,
 * checking the written image, the progress reports and the completion event. A shared helper
 * builds the flasher from a hand-made descriptor, runs Program and collects every completion. The
 * failure tests switch the device out of bootloader mode at chosen points, or set a fault, and
 * expect exactly one failed completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PldDevice;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;

// Firmware flashing of ZennoRix (004) over UART against the stand-in bootloader on a pty.
public class FlashTests
{
    /// <summary>
    /// The same serial and version feed both the device and the descriptor, so they match what
    /// discovery would report.
    /// </summary>
    const uint Serial = 0x00123456, Version = 0x03000002;

    static StandInDevice Bootloader()
    {
        return new StandInDevice(DevTypes.PLD880_G2, Serial, Version) { Mode = StandInDevice.DeviceMode.Bootloader };
    }

    /// <summary>
    /// The descriptor is built directly rather than discovered, so the port comes straight from the
    /// device under test.
    /// </summary>
    static UARTDevDescr Uart(StandInDevice dev)
    {
        return new UARTDevDescr(dev.Type, DevMediaType.UART, new FlashVer(Version), Serial, false, dev.PortName, false);
    }

    // Flashes through FlasherFactory and returns every completion raised (a second one would show too).
    static List<Tuple<bool, string>> Flash(StandInDevice dev, byte[] image, FlasherProgress progress = null, Action found = null)
    {
        IFlasher flasher = new FlasherFactory().CreateFlasher(Uart(dev));
        // The hook runs after the flasher exists but before Program, letting a test change the
        // device's mode ahead of the write command.
        found?.Invoke();
        var completions = new List<Tuple<bool, string>>();
        var finished = new ManualResetEventSlim();
        // Completions are collected under a lock, and the event signal lets the test thread wait
        // for the first one.
        flasher.OnCompeleted += (d, ok, error) => { lock (completions) completions.Add(Tuple.Create(ok, error)); finished.Set(); };
        if (progress != null)
            flasher.OnProgress += progress;
        flasher.Program(image);
        // The 30-second limit turns a flasher that never completes into a failed test instead of a
        // hang.
        Assert.True(finished.Wait(30000));
        // The pause gives a second, late completion time to arrive, so Assert.Single in the
        // callers would catch it.
        Thread.Sleep(300);
        return completions;
    }

    [Fact]
    public void CreateFlasher_Program_WritesTheWholeImage()
    {
        byte[] image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        var left = new List<int>();
        using (var dev = Bootloader())
        {
            var completions = Flash(dev, image, (total, l) => { Assert.Equal(image.Length, total); left.Add(l); });
            Assert.Equal(new[] { Tuple.Create(true, (string)null) }, completions);
            Assert.Equal(image, dev.Image.ToArray());
            // Progress reports the bytes still left after each 1024-byte block: 3000, then 1976
            // and 952, then 0.
            Assert.Equal(new[] { 3000, 1976, 952, 0 }, left);
        }
    }

    [Fact]
    public void Program_DeviceThatStopsAnswering_EndsInOneFailure()
    {
        using (var dev = Bootloader())
        {
            // The device leaves bootloader mode before the first payload frame: no more answers.
            var completions = Flash(dev, new byte[100], (total, l) => dev.Mode = StandInDevice.DeviceMode.Drive);
            // The progress callback switches the mode on its first report, so every later frame
            // goes unanswered.
            Assert.False(Assert.Single(completions).Item1);
        }
    }

    [Fact]
    public void Program_DeviceSilentFromTheWriteCommand_EndsInOneFailure()
    {
        using (var dev = Bootloader())
            Assert.False(Assert.Single(Flash(dev, new byte[100], found: () => dev.Mode = StandInDevice.DeviceMode.Drive)).Item1);
    }

    [Fact]
    public void Program_DeviceFault_IsReportedAsFailure()
    {
        using (var dev = Bootloader())
        {
            dev.Fault = true;
            Assert.False(Assert.Single(Flash(dev, new byte[100])).Item1);
            // A faulting device must not receive any part of the image.
            Assert.Empty(dev.Image);
            // No image: the error ends in a failure too.
            dev.Fault = false;
            // With a null image, the error surfaces as a failed completion rather than an
            // exception out of Program.
            Assert.False(Assert.Single(Flash(dev, null)).Item1);
        }
    }

    [Fact]
    public void WaitForBootloader_ReturnsTheDeviceOnceItAnswersInBootloaderMode()
    {
        using (var dev = new StandInDevice(DevTypes.PLD880_G2, Serial, Version))
        using (new Timer(_ => dev.Mode = StandInDevice.DeviceMode.Bootloader, null, 1000, Timeout.Infinite))
        {
            var found = (UARTDevDescr)new FlasherFactory().WaitForBootloader(Uart(dev), DevMediaType.UART);
            Assert.True(found.BLMode);
            Assert.Equal(dev.PortName, found.PortName);
            // Only the low 24 bits are compared, since a discovered serial can carry the device
            // type in its top byte.
            Assert.Equal(Serial, found.Serial & 0xFFFFFF);
            Assert.Equal(Version, found.VerInt);
        }
    }
}
