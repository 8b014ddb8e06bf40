/*
 * Static helpers that each wrap a single framework or project call behind loosely typed
 * parameters. Each one casts its object arguments back to the concrete type, so passing the wrong
 * type throws InvalidCastException. NoInlining keeps every helper as its own call frame. Together
 * they cover expression building, timer control, logging, WPF resource lookup, colors, chart point
 * lists, lock release and string formatting.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.ComponentModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Timers;
using System.Windows.Media;
using OxyPlot;
using System.Threading;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Shared;
using System.Windows;
using PldConfigurator.Shared.Logging;
namespace PldConfigurator.ViewModels
{
    public partial class PiGraphDataViewModel: ViewModelBase, IGraphsUpdatedEventSubscriber, IControlUpdatedEventSubscriber
    {
        /// <summary>
        /// Builds a property-access node from an instance expression and an accessor MethodInfo.
        /// Expression.Property throws ArgumentException if the method is not a property get or set
        /// accessor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object MakePropertyExpression(
          object instanceExpression,
            object propertyAccessor)
        {
            return System.Linq.Expressions.Expression.Property(
              (System.Linq.Expressions.Expression)instanceExpression,
              (MethodInfo)propertyAccessor);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReturnTrue() => true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReturnFalse() => false;
        /// <summary>
        /// Color is a struct, so this compares color values rather than references.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ColorsDiffer(
          Color first,
            Color second)
        {
            return first != second;
        }
        /// <summary>
        /// LicenseManager.UsageMode reports Designtime inside a designer host and Runtime
        /// otherwise, which lets callers skip live work at design time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static LicenseUsageMode GetLicenseUsageMode()
        {
            return LicenseManager.UsageMode;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double GetDoubleA() => ConstantTable.Values.GetDoubleA();
        /// <summary>
        /// With false, Elapsed fires once per Start; with true, it repeats every interval until
        /// stopped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetTimerAutoReset(
          object timer,
            bool autoReset)
        {
            ((System.Timers.Timer)timer).AutoReset =
              autoReset;
        }
        /// <summary>
        /// Subscriptions accumulate, so adding the same delegate twice makes it run twice on each
        /// tick.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddTimerElapsedHandler(
          object timer,
            object handler)
        {
            ((System.Timers.Timer)timer).Elapsed +=
              (ElapsedEventHandler)handler;
        }
        /// <summary>
        /// Enabled is true between Start and Stop; with AutoReset off it also turns false after the
        /// single Elapsed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsTimerEnabled(
          object timer)
        {
            return ((System.Timers.Timer)timer).Enabled;
        }
        /// <summary>
        /// string.Concat treats a null argument as empty, so one null input returns the other
        /// string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object ConcatStrings(
          object first,
            object second)
        {
            return string.Concat((string)first, (string)second);
        }
        /// <summary>
        /// Only message and source are cast to string; the level passes straight through to the
        /// shared handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteLogMessage(
          object message,
            PldExceptionHandler.Level level,
            object source)
        {
            PldExceptionHandler.LogMessage(
              (string)message,
                level,
                (string)source);
        }
        /// <summary>
        /// Start sets Enabled to true, so IsTimerEnabled reflects it immediately.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StartTimer(
          object timer)
        {
            ((System.Timers.Timer)timer).Start();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void StopTimer(
          object timer)
        {
            ((System.Timers.Timer)timer).Stop();
        }
        /// <summary>
        /// The exception argument must be an Exception instance, or the cast fails before anything
        /// is logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void WriteLogException(
          object exception,
            PldExceptionHandler.Level level,
            object source)
        {
            PldExceptionHandler.LogException(
              (Exception)exception,
                level,
                (string)source);
        }
        /// <summary>
        /// Application.Current is null when no WPF Application object exists, so callers must check
        /// before using the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetCurrentApplication()
        {
            return Application.Current;
        }
        /// <summary>
        /// TryFindResource returns null for an unknown key instead of throwing, so a missing
        /// resource surfaces later as a null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object TryFindApplicationResource(
          object application,
            object resourceKey)
        {
            return ((Application)application).TryFindResource(
              resourceKey);
        }
        /// <summary>
        /// Reads one key straight from the given dictionary, without the application-wide search
        /// that TryFindApplicationResource performs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object GetDictionaryItem(
          object dictionary,
            object key)
        {
            return ((ResourceDictionary)dictionary)[key];
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double GetDoubleB() => ConstantTable.Values.GetDoubleB();
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double GetDoubleC() => ConstantTable.Values.GetDoubleC();
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double GetDoubleD() => ConstantTable.Values.GetDoubleD();
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double GetDoubleE() => ConstantTable.Values.GetDoubleE();
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double GetDoubleF() => ConstantTable.Values.GetDoubleF();
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double GetDoubleG() => ConstantTable.Values.GetDoubleG();
        /// <summary>
        /// Color.FromRgb sets alpha to 255, so the result is always fully opaque.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Color ColorFromRGB(
          byte red,
            byte green,
            byte blue)
        {
            return Color.FromRgb(red, green, blue);
        }
        /// <summary>
        /// Requires the points object to be a List&lt;DataPoint&gt;; other collection types fail
        /// the cast.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetPointCount(
          object points)
        {
            return ((List<DataPoint>)points).Count;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetMaxPointCount() => ConstantTable.Values.GetInt();
        /// <summary>
        /// Clear empties the list in place, so every holder of this same list sees zero points
        /// afterward.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResetSeriesPoints(
          object points)
        {
            ((List<DataPoint>)points).Clear();
        }
        /// <summary>
        /// Monitor.Exit throws SynchronizationLockException unless the calling thread currently
        /// holds this lock. It must pair with an earlier Monitor.Enter on the same thread and
        /// object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ExitMonitor(
          object lockObject)
        {
            Monitor.Exit(lockObject);
        }
        /// <summary>
        /// Null arguments format as empty text. A placeholder above {2} throws FormatException
        /// because only three arguments are supplied.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object FormatString(
          object format,
            object arg0,
            object arg1,
            object arg2)
        {
            return string.Format((string)format, arg0, arg1, arg2);
        }
    }
}
