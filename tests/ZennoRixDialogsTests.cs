/*
 * Runs the two dialogs inside a real WinForms message loop. It flashes an image over UDP with the
 * progress form, and answers the update-reminder message box from a timer. A watchdog timer closes
 * any form left open, so a dialog that never finishes fails its test rather than blocking the run.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using PldDevice;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;

// The library's two WinForms dialogs under Xvfb (the test command runs the tests inside xvfb-run).
public class ZennoRixDialogsTests
{
    /// <summary>Closes every open form after the given time, so a dialog left open fails the test instead of hanging it.</summary>
    private static Timer Watchdog(int ms, Action onFire)
    {
        // A WinForms timer ticks on the thread running the message loop, so it can close forms
        // while Application.Run is blocking.
        var timer = new Timer { Interval = ms };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            onFire();
            // The open forms are copied first, because closing a form changes
            // Application.OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                form.Close();
        };
        timer.Start();
        return timer;
    }

    [Fact]
    public void FlashProgressForm_Reprogram_FillsTheBar_AndClosesOnCompletion()
    {
        byte[] image = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        // The device in bootloader mode listens on UDP, and the flasher reaches it through an IP
        // descriptor on the loopback address.
        using (var dev = new StandInDevice(DevTypes.PLD545_G4, 0x00A1B2C3, 0x02000005) { Mode = StandInDevice.DeviceMode.Bootloader })
        using (dev.ListenUdp())
        {
            IFlasher flasher = new FlasherFactory().CreateFlasher(new IPDevDescr(DevTypes.PLD545_G4, new FlashVer(0x02000005), 0x00A1B2C3, false, IPAddress.Loopback, IPAddress.Loopback));
            var form = new FlashProgressForm();
            ProgressBar bar = form.Controls.OfType<ProgressBar>().Single();
            bool timedOut = false;
            // Flashing starts only once the form is shown, so it runs inside the message loop that
            // Application.Run starts.
            form.Shown += (s, e) => form.Reprogram(flasher, image);
            using (Watchdog(20000, () => timedOut = true))
                Application.Run(form);
            Assert.False(timedOut);
            // A disposed form shows that it closed itself on completion rather than being closed
            // by the watchdog.
            Assert.True(form.IsDisposed);
            // After the whole image is sent, the bar's maximum and value must both equal the image
            // length.
            Assert.Equal(new[] { image.Length, image.Length }, new[] { bar.Maximum, bar.Value });
            Assert.Equal(image, dev.Image.ToArray());
        }
    }

    /// <summary>The reminder is due: the message box asks; No postpones it by three days, Yes shows the update window.</summary>
    [Fact]
    public void UpdReleaseNeeded_WhenDue_AsksAndPostponesOnNo_ShowsTheUpdateFormOnYes()
    {
        var manager = new UpdReleaseManager(typeof(UpdateForm).Assembly);
        DateTime now = DateTime.Now;
        DialogResult answer = DialogResult.No;
        string asked = null;
        var answering = new Timer { Interval = 100 };
        answering.Tick += (s, e) =>
        {
            // Any open form other than the update window is taken to be the message box; setting
            // its DialogResult closes it with that answer.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is UpdateForm));
            if (box == null)
                return;
            asked = box.Text;
            box.DialogResult = answer;
        };
        answering.Start();
        // Times become whole seconds since 1970, floored, matching the values the manager returns.
        int Seconds(DateTime t) => (int)Math.Floor((t - new DateTime(1970, 1, 1)).TotalSeconds);

        int next = manager.UpdReleaseNeeded(now, 0);
        Assert.Equal("Update available", asked);
        // Answering No postpones the next reminder by exactly three days from the given time.
        Assert.Equal(Seconds(now.AddDays(3)), next);

        asked = null;
        answer = DialogResult.Yes;
        // On Yes, the stored reminder time comes back unchanged and the update window is left
        // open.
        Assert.Equal(next, manager.UpdReleaseNeeded(now.AddDays(3), next));
        Assert.Equal("Update available", asked);
        Assert.True(manager.GetUpdForm.Visible);
        answering.Dispose();
        // The update window is closed by hand, since no watchdog runs in this test.
        manager.GetUpdForm.Close();
    }
}
