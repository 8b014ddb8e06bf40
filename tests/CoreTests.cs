using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using PldConfigurator.Core;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Core.Core;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Models;
using PldDevice;
using Xunit;
using ZennoRix.Devices;

// The core's jobs through PldMainCore.Instance, with PldControls registered as 005's ViewModelLocator
// does, against the stand-in drive on a pty.
public class CoreTests : IDisposable
{
    const uint Serial = 0x00123456, Version = 0x03010002;

    /// <summary>
    /// Static, so the core is started once, when the class is first used, and every test shares it.
    /// The per-test state below lives in instance fields, which xUnit builds anew for each test.
    /// </summary>
    static readonly PldMainCore Core = StartCore();
    /// <summary>
    /// Resolved only after StartCore has set the locator and registered PldControls, since the
    /// static initializer runs before any instance field.
    /// </summary>
    readonly PldControls controls = ServiceLocator.Current.GetInstance<PldControls>();
    /// <summary>
    /// Connection states in the order OnState received them. Every access locks the list, since
    /// OnState may run while the test thread reads it.
    /// </summary>
    readonly List<DeviceConnectionState> states = new List<DeviceConnectionState>();
    readonly Publisher publisher = new Publisher();
    /// <summary>
    /// Every variable key that ControlsUpdated has announced so far, so KeyOf can find a variable
    /// by its name whatever its index.
    /// </summary>
    readonly HashSet<DriverVariableKey> keys = new HashSet<DriverVariableKey>();
    /// <summary>
    /// Incremented with Interlocked by the event handlers; the tests only read them.
    /// </summary>
    int controlsUpdated, graphsUpdated;

    static PldMainCore StartCore()
    {
        PldConfigurator.Shared.Logging.PldExceptionHandler.CreateLoggingConfiguration();
        ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
        // Registers only when absent, so an existing registration is kept as it is.
        if (!SimpleIoc.Default.IsRegistered<PldControls>())
            SimpleIoc.Default.Register<PldControls>();
        PldMainCore.Instance.Start();
        return PldMainCore.Instance;
    }

    /// <summary>
    /// Stands in for the UI's publisher: Send raises ControlActionDone, which the core handles once
    /// RegisterControlActionEventPublisher has subscribed to it. With no subscriber, invoking the
    /// null event throws a NullReferenceException.
    /// </summary>
    class Publisher : IControlActionEventPublisher
    {
        public event EventHandler<TEventArgs<ControlAction>> ControlActionDone;
        public void Send(ControlAction a) => ControlActionDone(this, new TEventArgs<ControlAction>(a));
    }

    public CoreTests()
    {
        // Discovery is stopped first, so its probes do not touch the port of the device the test
        // is about to create.
        Core.StopDeviceDiscovering(true);
        Core.RegisterControlActionEventPublisher(publisher);
        Core.ControlsUpdated += OnControls;
        Core.GraphsUpdated += OnGraphs;
    }

    public void Dispose()
    {
        // Disconnects with no device, then undoes the constructor's steps. The core outlives this
        // instance, so handlers left subscribed would keep feeding an old instance's lists and
        // counters, and its publisher would stay attached.
        Core.UiRequestEventHandler(this, new TEventArgs<DeviceState>(new DeviceState(null, UiActionRequestType.DisconnectFromDevice, OnState)));
        Core.StopDeviceDiscovering(true);
        Core.UnregisterControlActionEventPublisher(publisher);
        Core.ControlsUpdated -= OnControls;
        Core.GraphsUpdated -= OnGraphs;
    }

    void OnControls(object s, TEventArgs<HashSet<DriverVariableKey>> e) { lock (keys) keys.UnionWith(e.Data); Interlocked.Increment(ref controlsUpdated); }
    /// <summary>
    /// Only updates that include DATA_POSITION_X are counted, the one channel the graph test
    /// enables.
    /// </summary>
    void OnGraphs(object s, TEventArgs<HashSet<PLDGraphDataType>> e) { if (e.Data.Contains(PLDGraphDataType.DATA_POSITION_X)) Interlocked.Increment(ref graphsUpdated); }
    void OnState(object s, TEventArgs<DeviceState> e) { lock (states) states.Add(e.Data.ConnectionState); }

    /// <summary>
    /// Polls the condition every 20 ms until ms have passed; the default of 5000 gives about 250
    /// checks.
    /// </summary>
    static bool WaitFor(Func<bool> condition, int ms = 5000)
    {
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(20))
            if (condition())
                return true;
        // One last check after the deadline, so a condition that became true during the final
        // sleep still passes.
        return condition();
    }

    // Connecting restarts discovery, whose probes would share the connected port (a serial port is
    // not exclusive here as on Windows): the jobs after discovery use the pty by its own name, which
    // discovery does not list, and stop discovery again.
    static string PortOf(StandInDevice dev)
    {
        // Removes the /dev/ttyUSB link so discovery cannot find the device. When no link could be
        // made, PortName already equals the pts path and nothing is deleted.
        if (dev.PortName != dev.PtyName)
            File.Delete(dev.PortName);
        return dev.PtyName;
    }

    /// <summary>
    /// The identifier puts the device type in the top byte and the serial below it; with Serial
    /// 0x00123456, its low 24 bits are 0x123456.
    /// </summary>
    static Device DeviceOf(StandInDevice dev, bool binary, string port) =>
        new Device("stand-in " + port, dev.Type, (uint)dev.Type << 24 | dev.Serial, dev.Version, 0, DevMediaType.UART, port, binary);

    void Connect(StandInDevice dev, bool binary)
    {
        // The connection states come back through OnState into states.
        Core.UiRequestEventHandler(this, new TEventArgs<DeviceState>(new DeviceState(DeviceOf(dev, binary, PortOf(dev)), UiActionRequestType.ConnectToDevice, OnState)));
        Core.StopDeviceDiscovering(true);
    }

    /// <summary>
    /// Null until PldControls holds data for the key, which is why the waits use ?. before reading
    /// a name or a value.
    /// </summary>
    DriverVariableData Var(DriverVariableType type, int index) => controls.GetVariableData(new DriverVariableKey(type, index));

    // As PiParametersViewModel does: the keys come with ControlsUpdated, the data from PldControls.
    DriverVariableKey KeyOf(string name) { lock (keys) return keys.FirstOrDefault(k => controls.GetVariableData(k)?.OriginalName == name); }

    [Fact]
    public void Discovery_ReportsTheStandInDetected_AndLostAfterItGoesAway()
    {
        var detected = new List<Device>();
        var lost = new List<Device>();
        EventHandler<TEventArgs<Device>> onDetected = (s, e) => { lock (detected) detected.Add(e.Data); };
        EventHandler<TEventArgs<Device>> onLost = (s, e) => { lock (lost) lost.Add(e.Data); };
        Core.DeviceDetected += onDetected;
        Core.DeviceLost += onLost;
        try
        {
            string port;
            using (var dev = new StandInDevice(DevTypes.PLDB2080S, Serial, Version))
            {
                // Discovery is matched on dev.PortName, the /dev/ttyUSB link. Without the link
                // (not root), PortName is the pts path, which discovery does not list, and the 15
                // s wait fails.
                port = dev.PortName;
                Core.StartDeviceDiscovering();
                Assert.True(WaitFor(() => { lock (detected) return detected.Any(d => d.ConnectionPortName == port); }, 15000));
                Device found;
                lock (detected) found = detected.First(d => d.ConnectionPortName == port);
                Assert.Equal(DevTypes.PLDB2080S, found.DisplayName);
                Assert.True(found.IsBinaryProto);
                Assert.False(found.FirmwareIncompatible);
                lock (lost) Assert.DoesNotContain(lost, d => d.ConnectionPortName == port);
            }
            // Lost comes at the end of the first round without it, after the 5 s pause between rounds.
            Assert.True(WaitFor(() => { lock (lost) return lost.Any(d => d.ConnectionPortName == port); }, 25000));
        }
        finally
        {
            // Runs even when an assertion throws, so later tests get no discovery traffic or
            // events from this one.
            Core.StopDeviceDiscovering(true);
            Core.DeviceDetected -= onDetected;
            Core.DeviceLost -= onLost;
        }
    }

    [Fact]
    public void BinaryConnect_FillsControls_AndASetVariableReachesTheDriveAndTheNextPoll()
    {
        using (var dev = new StandInDevice(DevTypes.PLDB2080S, Serial, Version))
        {
            Connect(dev, true);
            // Checked right after Connect without waiting, so it relies on Connecting and
            // Connected having been reported by the time the request returns.
            lock (states) Assert.Equal(new[] { DeviceConnectionState.Connecting, DeviceConnectionState.Connected }, states.ToArray());
            Assert.True(WaitFor(() => Var(DriverVariableType.v, 4)?.OriginalName == "TEMPERATURE" && Var(DriverVariableType.v, 4).Value == 25
                && Var(DriverVariableType.x, 1)?.OriginalName == "POLES" && Var(DriverVariableType.x, 1).Value == 8
                && Var(DriverVariableType.r, 1)?.OriginalName == "Fast"));
            Assert.True(Var(DriverVariableType.v, 4).IsReadonly);
            // SPEED's Q of 8 must come through as the control's QSize.
            Assert.Equal(8, Var(DriverVariableType.v, 3).QSize);
            Assert.True(controlsUpdated > 0);

            var speed = Var(DriverVariableType.v, 3);
            // -2.5 with Q 8 is raw -640, which divides back to exactly -2.5, so the equality
            // checks below are exact.
            speed.Value = -2.5;
            publisher.Send(new ControlAction(PLDCommands.CMD_SET_VAR, new DriverVariableKey(DriverVariableType.v, 3), speed));
            var poles = Var(DriverVariableType.x, 1);
            poles.Value = 12;
            publisher.Send(new ControlAction(PLDCommands.CMD_SET_VAR_INT, new DriverVariableKey(DriverVariableType.x, 1), poles));
            Assert.True(WaitFor(() => dev.Variables[3].Value == -2.5 && dev.IntVariables[1].Raw == 12));
            int polls = dev.DriveCommandCount;
            // More than two further drive commands after the set means the core has polled again.
            // The controls must still show the new values, not ones read before the set.
            Assert.True(WaitFor(() => dev.DriveCommandCount > polls + 2 && Var(DriverVariableType.v, 3).Value == -2.5 && Var(DriverVariableType.x, 1).Value == 12));
            Assert.Equal("SPEED", Var(DriverVariableType.v, 3).OriginalName);

            // Noise: a preamble split over two reads whose length byte is shorter than the bytes
            // already taken. The frame is dropped and the link goes on reading.
            dev.Mode = StandInDevice.DeviceMode.Plc;
            // With Plc mode, set just above, ReadLoop hands input to HandlePlc instead of the
            // drive handler, so the core's requests get no drive replies while the noise goes out.
            Thread.Sleep(300);
            dev.Send(new byte[] { 0 }.Concat(DiscoveryUART.FramePreamble).Concat(new byte[] { 1, 9 }).ToArray());
            Thread.Sleep(300);
            dev.Send(new byte[] { 9 });
            Thread.Sleep(300);
            // SPEED is changed on the drive side only, to 3.5 (raw 896 with Q 8). The wait below
            // passes only once a poll after the noise has been answered and decoded.
            dev.Variables[3].Set(3.5);
            dev.Mode = StandInDevice.DeviceMode.Drive;
            Assert.True(WaitFor(() => Var(DriverVariableType.v, 3).Value == 3.5));
        }
    }

    [Fact]
    public void MotorProfiles_SaveLoadAndRestoreReachTheDrive()
    {
        using (var dev = new StandInDevice(DevTypes.PLDB2080S, Serial, Version))
        {
            Connect(dev, true);
            Assert.True(WaitFor(() => Var(DriverVariableType.v, 3)?.OriginalName == "SPEED"));
            publisher.Send(new ControlAction(PLDCommands.CMD_SAVE_MOTOR_PROFILE_TO_MEMORY_BANK, (byte)2));
            Assert.True(WaitFor(() => dev.MemoryBanks.ContainsKey(2)));

            // r 1 is Fast, which sets SPEED to 10 and ACCEL to 100. ACCEL has Q 0, so its raw
            // value is also 100.
            publisher.Send(new ControlAction(PLDCommands.CMD_RESTORE_MOTOR_PROFILE, new DriverVariableKey(DriverVariableType.r, 1)));
            Assert.True(WaitFor(() => dev.Variables[3].Value == 10 && dev.IntVariables[0].Raw == 100));
            Assert.True(WaitFor(() => Var(DriverVariableType.v, 3).Value == 10));

            // Loading bank 2 writes the saved raw values back, returning SPEED to 1 and ACCEL to
            // 10.
            publisher.Send(new ControlAction(PLDCommands.CMD_LOAD_MOTOR_PROFILE_FROM_MEMORY_BANK, (byte)2));
            Assert.True(WaitFor(() => dev.Variables[3].Value == 1 && dev.IntVariables[0].Raw == 10));
            Assert.True(WaitFor(() => Var(DriverVariableType.v, 3).Value == 1));
        }
    }

    [Fact]
    public void GraphData_ArrivesAsGraphsUpdated_OnceTheDriveStreams()
    {
        using (var dev = new StandInDevice(DevTypes.PLDB2080S, Serial, Version))
        {
            Connect(dev, true);
            Assert.True(WaitFor(() => KeyOf("VAR_DRV_INT_GRAPH_ENABLE") != null && KeyOf("VAR_DRV_INT_GRAPH_DATA") != null));
            // As PiParametersViewModel does: the channel mask, then the enable flag.
            publisher.Send(new ControlAction(PLDCommands.CMD_SET_VAR, KeyOf("VAR_DRV_INT_GRAPH_DATA"), new DriverVariableData((short)PLDGraphDataType.DATA_POSITION_X)));
            Thread.Sleep(300);
            Assert.Equal(0, graphsUpdated);
            publisher.Send(new ControlAction(PLDCommands.CMD_SET_VAR, KeyOf("VAR_DRV_INT_GRAPH_ENABLE"), new DriverVariableData(1)));
            Assert.True(WaitFor(() => graphsUpdated > 3));
            double x = controls.GetGraphDataValue(PLDGraphDataType.DATA_POSITION_X);
            Assert.True(x >= 0 && x < 10);
            Assert.True(WaitFor(() => controls.GetGraphDataValue(PLDGraphDataType.DATA_POSITION_X) != x));
        }
    }

    [Fact]
    public void TextConnect_ReadsTheVariables()
    {
        using (var dev = new StandInDevice(DevTypes.PLDB2080S, Serial, Version) { Mode = StandInDevice.DeviceMode.Text })
        {
            // Set before connecting, so the first read must carry it: -1.25 with Q 8 is raw -320,
            // exact in both directions.
            dev.Variables[3].Set(-1.25);
            Connect(dev, false);
            // Only Contains is checked here, not the exact sequence checked for the binary link.
            lock (states) Assert.Contains(DeviceConnectionState.Connected, states);
            Assert.True(WaitFor(() => Var(DriverVariableType.v, 3)?.OriginalName == "SPEED" && Var(DriverVariableType.v, 3).Value == -1.25
                && Var(DriverVariableType.v, 4)?.IsReadonly == true && Var(DriverVariableType.v, 0)?.OriginalName == "VAR_DRV_INT_ENABLE"));
            Assert.True(controlsUpdated > 0);

            // Lines that arrive in pieces, as at 19200 baud: the drive stops answering, then sends a
            // line cut before its end and one whose terminator is split over two reads.
            dev.Mode = StandInDevice.DeviceMode.Drive;
            // In Drive mode HandleText no longer runs, so the core's text requests go unanswered
            // while the pieces below stand in for replies.
            Thread.Sleep(1500);
            foreach (string piece in new[] { "v 3 RW SPEED = 1\r\n", "v 3 RW SPEED = 7", "5\r\n", "v 3 RW SPEED = 42\r" })
            {
                dev.Send(Encoding.ASCII.GetBytes(piece));
                Thread.Sleep(300);
            }
            // The complete line gives 1, then the pieces "7" and "5" join into 75. The line with
            // 42 still lacks its LF, so 75 must stand.
            Assert.Equal(75, Var(DriverVariableType.v, 3).Value);
            dev.Send(Encoding.ASCII.GetBytes("\n"));
            // The lone LF completes the line that was held back, so 42 is taken.
            Assert.True(WaitFor(() => Var(DriverVariableType.v, 3).Value == 42));
        }
    }

    [Fact]
    public void Disconnect_StopsTheTraffic()
    {
        using (var dev = new StandInDevice(DevTypes.PLDB2080S, Serial, Version))
        {
            Connect(dev, true);
            // More than six commands means the polling loop is running before the disconnect.
            Assert.True(WaitFor(() => dev.DriveCommandCount > 6));
            Core.UiRequestEventHandler(this, new TEventArgs<DeviceState>(new DeviceState(null, UiActionRequestType.DisconnectFromDevice, OnState)));
            lock (states) Assert.Equal(DeviceConnectionState.Disconnected, states.Last());
            // The pause lets exchanges already under way finish. After it, 500 ms must pass with
            // no drive command and no ControlsUpdated.
            Thread.Sleep(300);
            int commands = dev.DriveCommandCount, updates = controlsUpdated;
            Thread.Sleep(500);
            Assert.Equal(commands, dev.DriveCommandCount);
            Assert.Equal(updates, controlsUpdated);
        }
    }

    [Fact]
    public void Reprogram_ReportsProgressAndCompletion_AndTheDriveHoldsTheImage()
    {
        using (var dev = new StandInDevice(DevTypes.PLDB2080S, Serial, Version))
        {
            var progress = new List<Tuple<int, int>>();
            var done = new List<Tuple<bool, string>>();
            // Flashing goes straight to the pts path, without connecting first. The callbacks
            // collect progress as (current, total) and completion as (success, error).
            Core.UiRequestEventHandler(this, new TEventArgs<DeviceState>(new DeviceState(DeviceOf(dev, true, PortOf(dev)), UiActionRequestType.FlashDevice,
                (current, total) => { lock (progress) progress.Add(Tuple.Create(current, total)); },
                (success, error) => { lock (done) done.Add(Tuple.Create(success, error)); })));
            Assert.True(WaitFor(() => { lock (done) return done.Count > 0; }, 20000));
            // A short pause, so that a second completion, if one came, would fail the exact
            // one-entry check.
            Thread.Sleep(200);
            lock (done) Assert.Equal(new[] { Tuple.Create(true, (string)null) }, done.ToArray());
            // The expected image is the UpdaterProg resource of the core's assembly: the bytes the
            // drive must end up holding.
            var image = (byte[])new ResourceManager("PldConfigurator.Core.Properties.Resources", typeof(PldMainCore).Assembly).GetObject("UpdaterProg");
            lock (progress)
            {
                // Progress must start at (0, 1) and end at the image length over itself.
                Assert.Equal(Tuple.Create(0, 1), progress[0]);
                Assert.Equal(Tuple.Create(image.Length, image.Length), progress.Last());
            }
            Assert.Equal(StandInDevice.DeviceMode.Bootloader, dev.Mode);
            Assert.Equal(image, dev.Image.ToArray());
        }
    }
}
