/*
 * Checks the shared logging helpers and two value models. Log entries must land in the log file
 * with their formats and level filtering. A variable's value ignores tiny changes, and keys and
 * devices compare by value in collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using PldConfigurator.Shared.Constants;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;
using Xunit;

public class SharedTests
{
    [Fact]
    public void LoggingWritesEntriesAtDebugAndAboveToItsFile()
    {
        // The logging configuration has to exist before anything is logged, or the file would not
        // be written.
        PldExceptionHandler.CreateLoggingConfiguration();
        // A fresh id ties the assertions to this run's entries, not to earlier content in the same
        // file.
        string id = Guid.NewGuid().ToString("N");
        PldExceptionHandler.LogMessage("trace " + id, PldExceptionHandler.Level.Trace);
        PldExceptionHandler.LogMessage("debug " + id, PldExceptionHandler.Level.Debug, "lbl");
        PldExceptionHandler.LogException(new InvalidOperationException("outer " + id, new Exception("inner " + id)),
            PldExceptionHandler.Level.Error);
        // Entries are flushed before the file is read, so buffered lines are not missed.
        LogManager.Flush();

        string text;
        // The logger may still hold the file open, so it is opened with read, write and delete
        // sharing.
        using (var s = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "log.txt"),
                   FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            text = new StreamReader(s).ReadToEnd();
        // Trace sits below the Debug threshold and must not be written.
        Assert.DoesNotContain("trace " + id, text);
        // A labelled entry puts the level and label on the first line and the message, indented,
        // on the next.
        Assert.Contains("DEBUG Label: lbl \r\n  Message: debug " + id, text);
        Assert.Contains("ERROR Target site: ", text);
        Assert.Contains("Message: outer " + id, text);
        Assert.Contains("Inner exception: inner " + id, text);

        Assert.True(PldExceptionHandler.IsCritical(new OutOfMemoryException()));
        Assert.False(PldExceptionHandler.IsCritical(new InvalidOperationException()));
        // A null exception is treated as not critical rather than throwing.
        Assert.False(PldExceptionHandler.IsCritical(null));
    }

    [Fact]
    public void DriverVariableValueIgnoresChangesBelowTheDifference()
    {
        var data = new DriverVariableData("VAR", false, 1.0, 0, 10, 3);
        var changed = new List<string>();
        data.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        // A change smaller than DoubleValueDifference is dropped: the value stays 1.0 and no
        // PropertyChanged is raised.
        data.Value = 1.0 + SharedConstants.DoubleValueDifference / 2;
        Assert.Equal(1.0, data.Value);
        Assert.Empty(changed);

        data.Value = 1.001; // one step of a v-type variable
        Assert.Equal(1.001, data.Value);
        Assert.Equal(new[] { nameof(DriverVariableData.Value) }, changed);
    }

    [Fact]
    public void KeysAndDevicesCompareByValueInDictionariesAndLists()
    {
        var values = new Dictionary<DriverVariableKey, int> { { new DriverVariableKey(DriverVariableType.x, 3), 7 } };
        // Keys of type x and CurrentInteger with the same index find the same entry, while type v
        // or another index does not.
        Assert.Equal(7, values[new DriverVariableKey(DriverVariableType.CurrentInteger, 3)]);
        Assert.False(values.ContainsKey(new DriverVariableKey(DriverVariableType.v, 3)));
        Assert.False(values.ContainsKey(new DriverVariableKey(DriverVariableType.x, 4)));

        var devices = new List<Device> { new Device("PLD #1", "/dev/ttyUSB0") };
        // Devices match on both name and port, so the same name on another port is a different
        // device.
        Assert.Contains(new Device("PLD #1", "/dev/ttyUSB0"), devices);
        Assert.DoesNotContain(new Device("PLD #1", "/dev/ttyUSB1"), devices);
        var byDevice = new Dictionary<Device, int> { { devices[0], 1 } };
        Assert.True(byDevice.ContainsKey(new Device("PLD #1", "/dev/ttyUSB0")));
        var unnamed = new Device("", "/dev/ttyUSB0");
        Assert.False(unnamed.Equals(unnamed));
    }
}
