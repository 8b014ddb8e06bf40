/*
 * Keeps the latest driver variable records and graph values in two dictionaries, each guarded by
 * its own reader-writer lock. Writers add or replace entries, and ResetControls empties both.
 * Readers get a copied key array, a DeepClone of a variable record (or null), or a graph value
 * that falls back to 0.0.
 */
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PldConfigurator.Core;

public sealed class PldControls
{
    private readonly Dictionary<DriverVariableKey, DriverVariableData> _driverVariableData;
    private readonly Dictionary<PLDGraphDataType, double> _graphDataValues;

    /// <summary>
    /// The locks are static and created in the static constructor, so every PldControls instance
    /// shares them and a write on one instance blocks reads on all the others.
    /// </summary>
    private static ReaderWriterLockSlim _driverVariableDataLocker;
    private static ReaderWriterLockSlim _graphDataValuesLocker;

    public DriverVariableKey[] GetVariableKeys
    {
        get
        {
            _driverVariableDataLocker.EnterReadLock();
            // ToArray copies the keys while the read lock is held, so the returned array stays
            // usable after the lock is released even if writers change the dictionary.
            try { return _driverVariableData.Keys.ToArray(); }
            finally { _driverVariableDataLocker.ExitReadLock(); }
        }
    }

    public PLDGraphDataType[] GetGraphDataKeys
    {
        get
        {
            _graphDataValuesLocker.EnterReadLock();
            try { return _graphDataValues.Keys.ToArray(); }
            finally { _graphDataValuesLocker.ExitReadLock(); }
        }
    }

    public Config.AppSettings AppSettings { get; } = new Config.AppSettings();

    public PldControls()
    {
        _driverVariableData = new Dictionary<DriverVariableKey, DriverVariableData>();
        _graphDataValues = new Dictionary<PLDGraphDataType, double>();
    }
    public void ResetControls()
    {
        // The two dictionaries are cleared one after the other under separate locks, so a reader
        // can briefly see the variables emptied while the graph values are still present.
        _driverVariableDataLocker.EnterWriteLock();
        _driverVariableData.Clear();
        _driverVariableDataLocker.ExitWriteLock();
        _graphDataValuesLocker.EnterWriteLock();
        _graphDataValues.Clear();
        _graphDataValuesLocker.ExitWriteLock();
    }
    public void AddOrUpdateGraphDataValue(PLDGraphDataType key, double value)
    {
        double data;

        _graphDataValuesLocker.EnterWriteLock();

        if (_graphDataValues.TryGetValue(key, out data))
        {
            _graphDataValues[key] = value;
        }
        else
        {
            _graphDataValues.Add(key, value);
        }
        _graphDataValuesLocker.ExitWriteLock();
    }
    public void AddOrUpdateVariableData(DriverVariableKey key, DriverVariableData value)
    {
        DriverVariableData d;
        // Both objects are cloned before the write lock is taken, so the lock is not held while
        // the cloning runs.
        DriverVariableKey k = (DriverVariableKey)key.DeepClone();
        DriverVariableData v = (DriverVariableData)value.DeepClone();

        _driverVariableDataLocker.EnterWriteLock();
        if (_driverVariableData.TryGetValue(k, out d))
        {
            // A reply without a name (values, set echo) keeps the name of the names reply.
            if (string.IsNullOrEmpty(v.OriginalName) && !string.IsNullOrEmpty(d.OriginalName))
                v = new DriverVariableData(d.OriginalName, v.IsReadonly, v.Value, v.MinValue, v.MaxValue, v.QSize) { StrValue = string.IsNullOrEmpty(v.StrValue) ? d.StrValue : v.StrValue };
            // For example, if the stored record has OriginalName "Gain" and the new reply has no
            // name, the entry becomes "Gain" with the new value and limits. It keeps the old
            // StrValue only when the new StrValue is empty.
            _driverVariableData[key] = v;
        }
        else
        {
            _driverVariableData.Add(k, v);
        }
        _driverVariableDataLocker.ExitWriteLock();
    }
    public void RemoveDriverVariable(DriverVariableKey key)
    {
        _driverVariableDataLocker.EnterWriteLock();
        if (_driverVariableData.ContainsKey(key))
            _driverVariableData.Remove(key);
        _driverVariableDataLocker.ExitWriteLock();
    }
    public DriverVariableData GetVariableData(DriverVariableKey key)
    {
        DriverVariableData data;


        _driverVariableDataLocker.EnterReadLock();
        if (!_driverVariableData.TryGetValue(key, out data))
        {
            _driverVariableDataLocker.ExitReadLock();
            return null;
        }

        _driverVariableDataLocker.ExitReadLock();


        // A missing key returns null. A found record is returned as a DeepClone made after the
        // read lock is released.
        return (DriverVariableData)data.DeepClone();
    }
    public double GetGraphDataValue(PLDGraphDataType key)
    {
        double result;

        _graphDataValuesLocker.EnterReadLock();

        // A missing key reads as 0.0, so callers cannot tell an absent value from a stored zero.
        if (!_graphDataValues.TryGetValue(key, out result))
        {
            result = 0.0;
        }

        _graphDataValuesLocker.ExitReadLock();

        return result;
    }

    static PldControls()
    {
        _driverVariableDataLocker = new ReaderWriterLockSlim();
        _graphDataValuesLocker = new ReaderWriterLockSlim();
    }
}
